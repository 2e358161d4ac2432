/*
 * Collects four bits through SubmitBit into a number. On the server it turns that number into a
 * weather value, syncs it to clients and takes one HP from a linked tree.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

public class WeatherController : MonoBehaviour
{
    [SerializeField] private ParticleSystem ps;
    [SerializeField] private AudioSource aud;

    private int desiredState;
    private int submissions;
    private int submissionsRequired = 4;
    [SerializeField] private pseudoTree tree;

    public void SubmitBit(int b)
    {
        submissions++;
        // Each bit shifts the earlier ones left, so bits 1, 0, 1, 1 give 11.
        desiredState = desiredState << 1;
        desiredState += b;
        if (submissions >= submissionsRequired)
        {
            submissions = 0;
            ApplyNewWeather();
        }
    }

    private void ApplyNewWeather()
    {
        if (commands.cmds.isServer)
        {
            // Example: 11 + 2 = 13, which is above 8 and becomes -1, while 4 gives 6.
            int newValue = (desiredState + 2) % 16;
            if(newValue > 8)
            {
                newValue = -1;
            }
            GMData.GMDataScript.skipNextWeatherChange = true;
            GMData.GMDataScript.newWeather = newValue;
            commands.cmds.RpcSyncWeather(newValue);
            desiredState = 0;
            tree.treeHP--;
            CellData cd = transform.root.GetComponent<CellData>();
            commands.cmds.RpcDamageTree(tree.treeID, (short)cd.location.x, (short)cd.location.y);
        }
    }

    public void PlayEffects()
    {
        aud.Play();
        ps.Play();
    }
}
