using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Holds one navigation grid. The static navNetManager is the instance whose pathQueue the
/// PathFinder coroutine drains; nodes is the serialized list and nodeNetwork the lookup rebuilt
/// from it.
/// </summary>
public class NavNetManager : MonoBehaviour
{

    //dimensions of total net
    public int netSizeX;
    public int netSizeY;
    public int netSizeZ;
    public int arraySizeX;
    public int arraySizeY;
    public int arraySizeZ;
    //spacing of nodes
    public int resolution = 10;
    //position of origin relative of that of the manager
    public Vector3 navNetOrigin;
    //generates a new nav net instead of deserializing
    public bool generateNewNet;
    public GameObject node;
    [SerializeField]
    public bool working = false;
    public NavNetNode[,,] nodeNetwork;

    public NavNetNode[] nodes;
    public static NavNetManager navNetManager;
    public List<AutoPilot> pathQueue;
    public void AddToQueue(AutoPilot ap){
        // With a CellManager present and no local player, the request is logged and dropped
        // instead of queued.
        if(CellManager.cellManager && !playercontrol.localPC){
            //if we are on the server, and the local player is not on the server,ite is a misscast
            Debug.Log("Ship asked for path on server");
            return;
        }
        pathQueue.Add(ap);
    }
    public void RemoveFromQueue(AutoPilot ap){
        pathQueue.Remove(ap);
    }
    
    void Awake()
    {
        if (!navNetManager)
        {
            if (CellManager.cellManager)
            {
                // Master, we must make a copy to share with the rest of the world

                navNetManager = this;
                // The static is set to this before cloning, so the clone's own Awake skips this
                // branch; the clone then becomes the static instance and has its nodes cleared.
                NavNetManager temp = navNetManager = Instantiate(gameObject).GetComponent<NavNetManager>();
                temp.LiveClear();
                temp.transform.parent = null;
                temp.gameObject.name = "Nav Net Master";

                //we are server, or we are in GM Sand, we do calculations
                if (NetworkClient.active || (GMData.GMDataScript && GMData.GMDataScript.GameMode == GameModesData.GameModes.sand))
                {
                    temp.StartCoroutine(NavNet.PathFinder());
                }
            }
            else
            {
                // We are the master as no master has been cloned, no instance on this client will be master
                navNetManager = this;

                StartCoroutine(NavNet.PathFinder());
            }
        }

        // Indexed by each node's netX/netY/netZ, so arraySize must exceed every stored index. Grid
        // points without a node stay null, and the lookups in NavNet treat null as blocked.
        nodeNetwork = new NavNetNode[arraySizeX,arraySizeY,arraySizeZ];
        foreach(NavNetNode node in nodes){
            nodeNetwork[node.netX,node.netY,node.netZ] = node;
            // Outside the editor, node meshes are stripped so the grid is invisible in builds.
            if(!Application.isEditor){
                MeshRenderer r = node.GetComponent<MeshRenderer>();
                if(r){
                    Destroy(r);
                    Destroy(node.GetComponent<MeshFilter>());
                }
            }
        }
    }

    /// <summary>
    /// Uses Destroy, which is deferred to the end of the frame, for play mode. Clear below uses
    /// DestroyImmediate for editor use.
    /// </summary>
    public void LiveClear()
    {
        if(nodes != null)
        {
            for (int i = 0; i < nodes.Length; i++)
            {
                Destroy(nodes[i].gameObject);
            }
            nodes = new NavNetNode[0];
        }
    }

    //public so we can clear and serialize in the editor
    public void Clear(){
        if(nodes != null){
            for(int i = 0; i < nodes.Length; i++){
                if(nodes[i]){
                //Remove all children
                    DestroyImmediate(nodes[i].gameObject);
                }
            }
            nodes = new NavNetNode[0];
        }
    }
    //public so we can Remove and serialize in the editor
    public void CreateNet(){
        this.nodes = NavNet.GenerateNetwork(this);
    }

    //if this was the fallback nav net, set to null again
    private void OnDestroy()
    {
        // Only clears the static when it points here, so destroying some other instance leaves the
        // active one in place.
        if (navNetManager == this)
        {
            navNetManager = null;
        }
    }


}
