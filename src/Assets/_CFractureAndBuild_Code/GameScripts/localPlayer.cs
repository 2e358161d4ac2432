using UnityEngine;

// The "bottle" made in the hangar that carries the ship file (and the siege request) through the lobby into battle.
public class localPlayer : MonoBehaviour
{
    public static localPlayer localBottle;

    public SaveData3 shipFile;
    public bool instantSiege;

    private void Awake()
    {
        if (localBottle && localBottle != this)
        {
            Destroy(localBottle.gameObject);
        }
        localBottle = this;
        DontDestroyOnLoad(gameObject);
        if (garage.garageObj)
        {
            shipFile = AirshipGenerator.GarageToFile();
        }
    }
}
