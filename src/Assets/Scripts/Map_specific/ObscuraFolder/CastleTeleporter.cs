/*
 * Marks the ship at the root of this object's hierarchy as a player fortress for as long as this
 * component exists, and locks that ship's rigidbody against horizontal movement. Its arrival and
 * departure particle systems are unparented at start and destroyed along with it. A map marker is
 * kept pointing straight down, and extraction requests go through the local player's commands.
 */
using UnityEngine;

public class CastleTeleporter : MonoBehaviour
{
    [SerializeField] private Animator a;
    [SerializeField] private shipPart sp;
    shipManager sm;

    [SerializeField] ParticleSystem arrivingPS;
    [SerializeField] ParticleSystem departingPS;

    [SerializeField] AudioSource arrivingAS;
    [SerializeField] AudioSource departingAS;

    [SerializeField] private Transform mapMarker;

    Quaternion markerRotation = Quaternion.Euler(90f, 0f, 0f);

    private void Awake()
    {
        sm = transform.root.GetComponent<shipManager>();
        sm.playerFortress = true;
    }

    private void Start()
    {
        arrivingPS.transform.parent = null;
        departingPS.transform.parent = null;
        sm.rb.constraints |= RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
    }

    private void Update()
    {
        mapMarker.rotation = markerRotation;
    }

    private void GetPressureDraw(ref int draw)
    {
        return;
    }

    public static bool ShipIsBlocking(shipManager ship, Vector3 destination, float minDistanceSquared)
    {
       // Squared lengths avoid a square root: an offset of (3,0,4) gives 25, which blocks only
       // when minDistanceSquared is above 25.
       Vector3 difference = ship.transform.localPosition - destination;
       return difference.sqrMagnitude < minDistanceSquared;
    }

    public void RequestExtraction()
    {
        playercontrol.localPC.cmds.CmdRequestFortExtract(sm.gameObject);
    }

    private void OnDestroy()
    {
        if(arrivingPS)
        {
            Destroy(arrivingPS.gameObject);
        }
        if(departingPS)
        {
            Destroy(departingPS.gameObject);
        }
        if(sm)
        {
            sm.playerFortress = false;
        }
    }
}
