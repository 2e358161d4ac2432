/*
 * Fades a material's _Color1 from the previous team's color to the new one over two seconds after
 * SwapTeam, then disables itself, so Update runs only during a fade.
 */
using UnityEngine;
using UnityEngine.Networking;


public class TeamColoredPart : MonoBehaviour {

    public void Awake()
    {
        enabled = false;
    }

    string teamProp = "_Color1";

    float t;
    readonly float timer = 2f;
    [SerializeField] Color[] teamColors = new Color[] { new Color(0.203f, 0.2264412f, 1f), new Color(0.834f, 0f, 1f), new Color(.15f,.15f,.15f) };

    public Material m;

    int currentTeam;
    int lastTeam;

    /// <summary>
    /// team indexes teamColors, so it must be below its length, which is 3 by default.
    /// </summary>
    public void SwapTeam(int team) {
        lastTeam = currentTeam;
        currentTeam = team;
        enabled = true;
        t = 0;
    }
    void Update() {
        t += Time.deltaTime;
        if (!m) {
            enabled = false;
            return;
        }
        // Halfway through, with t at 1, the color is an even mix of both teams.
        m.SetColor(teamProp, Color.Lerp(teamColors[lastTeam], teamColors[currentTeam], t / timer));
        if (t > timer) {
            enabled = false;
        }
    }
    private void OnDestroy()
    {
        if (m != null)
            Destroy(m);
    }
}
