/*
 * Represents an AI captain in the lobby. A networked ship index selects the AI's display name and
 * its ship file. Start places a cloned player block in the team manager's list, and SpawnInShip
 * builds the AI ship and then removes this object along with its block.
 */
using UnityEngine;
using UnityEngine.Networking;

public class AILobbyPlayer : NetworkBehaviour
{
    [SyncVar]
    private int _ship;
    public int ship
    {
        get { return _ship; }
        // Only assignment through this property refreshes the label; the backing field is what
        // gets synchronised.
        set 
        { 
            _ship = value;
            SetName(); 
        }
    }

    public int teamNum;
    public int captainNum;

    public GMData gmdPrefab;
    public PlayerBlock pb;

    void Start()
    {
        // Kept across scene loads; it goes away only when destroyed, for example by SpawnInShip.
        DontDestroyOnLoad(gameObject);

        // pb starts as a prefab reference and is replaced by its clone, which is appended last
        // under the list anchor.
        pb = Instantiate(pb.gameObject).GetComponent<PlayerBlock>();
        pb.rt.SetParent(DMTeamManager.DMTM.pbAnchor, false);
        pb.rt.SetAsLastSibling();

        SetName();

        DMTeamManager.DMTM.RedrawPlayerList();
    }

    public void SetName()
    {
        // Indices outside 0 to 8 leave the label unchanged.
        switch (ship)
        {
            default: break;
            case 0:
                {
                    pb.nameTag.text = "AI: Angler";
                    break;
                }
            case 1:
                {
                    pb.nameTag.text = "AI: Undertow";
                    break;
                }
            case 2:
                {
                    pb.nameTag.text = "AI: Needle";
                    break;
                }
            case 3:
                {
                    pb.nameTag.text = "AI: Short";
                    break;
                }
            case 4:
                {
                    pb.nameTag.text = "AI: Sunburst";
                    break;
                }
            case 5:
                {
                    pb.nameTag.text = "AI: Apollo";
                    break;
                }
            case 6:
                {
                    pb.nameTag.text = "AI: Maiden";
                    break;
                }
            case 7:
                {
                    pb.nameTag.text = "AI: Consulate";
                    break;
                }
            case 8:
                {
                    pb.nameTag.text = "AI: Slash";
                    break;
                }
        }
    }

    public void SpawnInShip()
    {
        AirshipGenerator.AsyncFileToShip(GetShipSave(), new Vector3(0, 100f, 0), Quaternion.identity, commands.cmds, 7, teamNum, ai: true);
        Destroy(gameObject);
    }

    public SaveData3 GetShipSave()
    {
        // The index wraps with modulo, so ship 11 with 9 files selects file 2.
        return AirshipGenerator.TextToSave(gmdPrefab.aiShips[ship % gmdPrefab.aiShips.Length].bytes);
    }

    private void OnDestroy()
    {
        if (pb != null)
        {
            Destroy(pb.gameObject);
        }
    }
}
