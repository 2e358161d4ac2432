/*
 * Builds a grid of navigation nodes and answers AutoPilot path requests over it. GenerateNetwork
 * places a node at each empty grid point and records the array sizes that the manager uses to
 * index nodeNetwork, through which the lookup helpers map positions and indices back to nodes.
 * PathFinder is a never-ending coroutine that takes the head of the manager's pathQueue, runs an
 * A* search spread over frames, and hands waypoints back to the AutoPilot. Search state lives on
 * the shared NavNetNode objects, so each search resets the nodes it touched before the next one.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.Linq;
public class NavNet{//generator
    /// <summary>
    /// Integer division drops any remainder: netSizeX 105 with resolution 10 gives xnum 10 and
    /// arraySizeX 11. The array sizes are written onto the manager as a side effect, and only
    /// positions passing isPositionEmpty get a node, so the result can be shorter than the grid.
    /// </summary>
    public static NavNetNode[] GenerateNetwork(NavNetManager navNetManager){
        Debug.Log("Generating Net");
        //number of resolution steps along each axis
        int xnum = navNetManager.netSizeX / navNetManager.resolution;
        int ynum = navNetManager.netSizeY / navNetManager.resolution;
        int znum = navNetManager.netSizeZ / navNetManager.resolution;
        navNetManager.arraySizeX = xnum + 1; //one node for each intersect
        navNetManager.arraySizeY = ynum + 1;
        navNetManager.arraySizeZ = znum + 1;

        List<NavNetNode> nodes = new List<NavNetNode>();
        //generate a node for each position in the grid
        for(int i = 0; i <= xnum; i++){
            for(int j = 0; j <= ynum; j++){
                for(int k = 0; k <= znum; k++){
                    // Grid index times resolution plus origin; (2,0,3) with resolution 10 and
                    // origin zero gives (20,0,30).
                    Vector3 pos = new Vector3(i,j,k) * navNetManager.resolution + navNetManager.navNetOrigin;
                    if(isPositionEmpty(pos)){
                        GameObject node = Object.Instantiate(navNetManager.node);
                        NavNetNode nodeScript = node.GetComponent<NavNetNode>();
                        setNodeTransform(node,pos,navNetManager);
                        nodeScript.netX = i;
                        nodeScript.netY = j;
                        nodeScript.netZ = k;
                        //add to node list
                        nodes.Add(nodeScript);
                    }
                }
            }
        }
        return nodes.ToArray();
    }

    public static void setNodeTransform(GameObject node, Vector3 pos, NavNetManager navNetManager){
        node.transform.parent = navNetManager.transform;
        node.transform.position = pos;
    }

    /// <summary>
    /// A point counts as blocked if anything on layer mask 1 lies within 15 units of it, or if a
    /// line cast from 300 units straight above down to it hits that mask.
    /// </summary>
    public static bool isPositionEmpty(Vector3 pos){
        //checks what objects intersect this point, if anything is there, then return false. else return true.
        //checks distance in Y direction to see if there are any cliffs.
        if(Physics.CheckSphere(pos, 15, 1)||Physics.Linecast(pos+(Vector3.up*300), pos,1) == true){
            return false;   
        }else{
            return true;
        }
    }

    public static NavNetNode findNearestNodeToPoint(Vector3 point,NavNetManager n){
        // Reverses the placement in GenerateNetwork: subtract the origin, divide by resolution,
        // round, then clamp into the array; with origin zero and resolution 10, (37,4,-20) maps to
        // cell (4,0,0).
        point -= n.navNetOrigin;
        NavNetNode nearestNode = null;
        int[] xyz = {Mathf.Clamp(Mathf.RoundToInt(point.x / n.resolution),0,n.nodeNetwork.GetLength(0)-1),
                    Mathf.Clamp(Mathf.RoundToInt(point.y / n.resolution),0,n.nodeNetwork.GetLength(1)-1),
                    Mathf.Clamp(Mathf.RoundToInt(point.z / n.resolution),0,n.nodeNetwork.GetLength(2)-1)};
        if(n.nodeNetwork[xyz[0],xyz[1],xyz[2]]){
            nearestNode = n.nodeNetwork[xyz[0],xyz[1],xyz[2]];
        }else{
            // When that cell is empty, cubes of radius 1 to 9 are tried in turn and the first hit
            // wins; null means nothing was found in that range.
            for(int r = 1; r <10; r++){
                nearestNode = GetNodeOnShell(xyz,r,n);
                if(nearestNode !=null){
                    break;
                }
            }
            if(nearestNode == null){
                //give up
                Debug.Log("no node within 10 units");
            }
        }
        return nearestNode;
    }

    /// <summary>
    /// Scans every cell of the cube of half-width radius around center, interior included, skipping
    /// only the eight cells where all three offsets equal ±radius, and returns the first stored
    /// node in loop order rather than the closest.
    /// </summary>
    public static NavNetNode GetNodeOnShell(int[] center, int radius, NavNetManager n){
        for(int i = -radius; i <= radius; i ++){
            for(int j = -radius; j <= radius; j++){
                for(int k = -radius; k <= radius; k++){
                    if(Mathf.Abs(i) == radius && Mathf.Abs(k) == radius && Mathf.Abs(j) == radius){
                        continue;
                    }
                    // The j and k offsets go to z and y respectively; both run over the same
                    // range, so only the scan order is affected.
                    int xsearch = center[0]+i;
                    int ysearch = center[1]+k;
                    int zsearch = center[2]+j;
                    if(xsearch >= n.arraySizeX || xsearch < 0 || ysearch >= n.arraySizeY || ysearch < 0 || zsearch >= n.arraySizeZ || zsearch < 0){
                        //this search is outside the array
                        continue;
                    }
                    if(n.nodeNetwork[xsearch,ysearch,zsearch] != null){
                        return n.nodeNetwork[xsearch, ysearch, zsearch];
                    }
                }
            }
        }
        return null;
    }

    public static bool isAdjacent(NavNetNode node1, NavNetNode node2,NavNetManager nn){
        // With resolution 10 the limit is 11, so face neighbours (10 apart) qualify but diagonal
        // ones (about 14.1 apart) do not.
        if((node1.transform.position-node2.transform.position).magnitude < nn.resolution*1.1){
            return true;
        }else{
            return false;
        }
    }
    /// <summary>
    /// Collects up to 26 nodes from the 3x3x3 block around startNode, skipping indices outside the
    /// array, the node itself and empty cells, so diagonal moves are allowed.
    /// </summary>
    public static List<NavNetNode> findNeighbors(NavNetNode startNode, NavNetManager nn){
        List<NavNetNode> neighbors = new List<NavNetNode>();
        
        for(int i = -1; i <2; i ++){
            for(int j = -1; j <2; j++){
                for(int k = -1; k <2; k++){
                    int xsearch = startNode.netX+i;
                    int ysearch = startNode.netY+j;
                    int zsearch = startNode.netZ+k;
                    if(xsearch >= nn.arraySizeX || xsearch < 0 || ysearch >= nn.arraySizeY || ysearch < 0 || zsearch >= nn.arraySizeZ || zsearch < 0){
                        //this search is outside the array
                        continue;
                    }
                    if(i == 0 && j == 0 && k == 0){
                        //this is the same node
                        continue;
                    }
                    NavNetNode candidate = nn.nodeNetwork[xsearch,ysearch,zsearch];
                    if(candidate !=null){
                        neighbors.Add(candidate);
                    }
                }
            }
        }
        return neighbors;
       
    }

    public static IEnumerator PathFinder(){
        while(true){
            if(NavNetManager.navNetManager.pathQueue.Count <=0){
                yield return new WaitForFixedUpdate();
                continue;
            }
            NavNetManager.navNetManager.working = true;
            // The request stays at the head of the queue until a result is delivered, so requests
            // added during a multi-frame search wait behind it.
            AutoPilot ap = NavNetManager.navNetManager.pathQueue.First();
            List<Vector3> path = new List<Vector3>();
            
            // Unity's bool conversion treats a destroyed AutoPilot as false; its request is
            // dropped without a path.
            if(!ap){
                //this ap has been destroyed
                NavNetManager.navNetManager.working = false;
                NavNetManager.navNetManager.pathQueue.RemoveAt(0);
                continue;
            }
            
            NavNetManager n;
            if (CellManager.cellManager){
                CellManager cm = CellManager.cellManager;
                Vector3 direction = ap.endPos - ap.startPos;
                // The cell is sampled at most 100 units from startPos toward endPos, e.g. 100
                // units along a 400-unit trip or at endPos for a 60-unit one, and that cell's nav
                // net is searched.
                Vector2Int cellone = cm.GetCellOfPosition(ap.startPos + (direction.normalized * Mathf.Min(100, Vector3.Distance(ap.startPos, ap.endPos))));
                if (CellManager.CellOnMap(cellone))
                {
                    if (CellManager.cellManager.cellPropsGrid[cellone.x, cellone.y].navNet)
                    {
                        n = CellManager.cellManager.cellPropsGrid[cellone.x, cellone.y].navNet;
                    }
                    else
                    {
                        // Straight-line fallback: waypoints are stored goal first, start last, the
                        // same order as a traced A* path. queuePos starts at the array length, and
                        // the two CycleQueue calls must bring it back inside the array because
                        // subDest is read at that index.
                        path.Add(ap.endPos);
                        path.Add(ap.startPos);
                        if(NavNetManager.navNetManager.pathQueue.Count >0){
                            NavNetManager.navNetManager.pathQueue.RemoveAt(0);
                        }
                        ap.waitingForPath = false;
                        ap.positionQueue = path.ToArray();
                        ap.desiredPosition = ap.endPos;
                        //pretty jank way to have it go through everything.
                        ap.queuePos = ap.positionQueue.Length;
                        ap.CycleQueue();
                        ap.CycleQueue();
                        ap.subDest = ap.positionQueue[ap.queuePos];
                        NavNetManager.navNetManager.working =false;
                        continue;
                    }
                }
                else
                {
                    path.Add(ap.endPos);
                    path.Add(ap.startPos);
                    if (NavNetManager.navNetManager.pathQueue.Count > 0)
                    {
                        NavNetManager.navNetManager.pathQueue.RemoveAt(0);
                    }
                    ap.waitingForPath = false;
                    ap.positionQueue = path.ToArray();
                    ap.desiredPosition = ap.endPos;
                    //pretty jank way to have it go through everything.
                    ap.queuePos = ap.positionQueue.Length;
                    ap.CycleQueue();
                    ap.CycleQueue();
                    ap.subDest = ap.positionQueue[ap.queuePos];
                    NavNetManager.navNetManager.working = false;
                    continue;
                }
                
            }
            else {
                n = NavNetManager.navNetManager;
            
            }
            
            // Lookups work in the chosen net's local space; each end coordinate is clamped to ±520
            // and ap.endPos is overwritten with the clamped point back in world space.
            Vector3 startPos = n.transform.InverseTransformPoint(ap.startPos);
            Vector3 endPos = n.transform.InverseTransformPoint(ap.endPos);
            endPos.x = Mathf.Clamp(endPos.x, -520, 520);
            endPos.y = Mathf.Clamp(endPos.y, -520, 520);
            endPos.z = Mathf.Clamp(endPos.z, -520, 520);
            ap.endPos = n.transform.TransformPoint(endPos);
            NavNetNode endNode = findNearestNodeToPoint(endPos,n);
            HashSet<NavNetNode> closedSet = new HashSet<NavNetNode>();
            HashSet<NavNetNode> openSet = new HashSet<NavNetNode>();
            NavNetNode activeNode = findNearestNodeToPoint(startPos,n);
            if(endNode == null || activeNode == null){
                path.Add(ap.endPos);
                path.Add(ap.startPos);
                if(NavNetManager.navNetManager.pathQueue.Count >0){
                    NavNetManager.navNetManager.pathQueue.RemoveAt(0);
                }
                ap.waitingForPath = false;
                ap.positionQueue = path.ToArray();
                ap.desiredPosition = ap.endPos;
                //pretty jank way to have it go through everything.
                ap.queuePos = ap.positionQueue.Length;
                ap.CycleQueue();
                ap.CycleQueue();
                ap.subDest = ap.positionQueue[ap.queuePos];
                NavNetManager.navNetManager.working =false;
                continue;
            }
            //f = heuristic
            activeNode.fCost = activeNode.DistanceFromGoal(endNode);
            //g = travelCost
            activeNode.cost = 0;
            // Each iteration expands one node and then yields to end of frame; if 1500 iterations
            // pass without reaching endNode, noPath stays false and the path is traced from the
            // current node.
            int loopCt = 0;
            bool noPath = false;
            while(loopCt < 1500){
                //for each neighbor
                foreach(NavNetNode newNode in NavNet.findNeighbors(activeNode,n)){
                    // DistanceFromGoal serves as plain Euclidean distance here, so a face step
                    // costs resolution and diagonals about 1.41 or 1.73 times that.
                    float newCost = activeNode.cost + newNode.DistanceFromGoal(activeNode);
                    if(closedSet.Contains(newNode)){
                        //this node has been evaluated
                        continue;
                    }
                    // A newly opened node has cost Infinity, so it always takes the update below;
                    // an already open node is updated only if the new cost is not higher.
                    if(!openSet.Contains(newNode)){
                        //add newNode to open set
                        openSet.Add(newNode);
                    }else if(newCost > newNode.cost){
                        //not a better path to the node
                        continue;
                    }
                    newNode.predecessor = activeNode;
                    newNode.cost = newCost;
                    newNode.fCost = newCost + newNode.DistanceFromGoal(endNode);

                }

                //select lowest Fcost node in open set
                float lowestFcost = float.PositiveInfinity;
                NavNetNode candidateNode = null;
                foreach(NavNetNode maybe in openSet){
                    if(maybe.fCost < lowestFcost){
                        lowestFcost = maybe.fCost;
                        candidateNode = maybe;
                    }
                }
                if(candidateNode != null){
                    // activeNode is closed only when a successor exists, so on the no-path branch
                    // it is reset separately below.
                    closedSet.Add(activeNode);
                    openSet.Remove(candidateNode);
                    activeNode = candidateNode;
                    if(activeNode == endNode){
                        break;
                    }
                }else{
                    // Open set exhausted: deliver the straight-line fallback and flag noPath so
                    // touched nodes get reset.
                    path.Add(ap.endPos);
                    path.Add(ap.startPos);
                    if(NavNetManager.navNetManager.pathQueue.Count >0){
                            NavNetManager.navNetManager.pathQueue.RemoveAt(0);
                        }
                        ap.waitingForPath = false;
                        ap.positionQueue = path.ToArray();
                        ap.desiredPosition = ap.endPos;
                        //pretty jank way to have it go through everything.
                        ap.queuePos = ap.positionQueue.Length;
                        ap.CycleQueue();
                        ap.CycleQueue();
                        ap.subDest = ap.positionQueue[ap.queuePos];
                        Debug.Log("did not find a better node "+NavNet.findNeighbors(activeNode,n).Count() + " + " + activeNode.transform.position);

                        NavNetManager.navNetManager.working =false;
                    noPath = true;
                    break;
                }
                loopCt ++;
                yield return new WaitForEndOfFrame();
            }
            if(noPath){
                foreach(NavNetNode c in closedSet){
                    c.resetNode();
                }
                foreach(NavNetNode o in openSet){
                    o.resetNode();
                }
                activeNode.resetNode();
                endNode.resetNode();
                continue;
            }
            // Tracing walks predecessors from the reached node back to the start, so the path is
            // goal first. A node is kept only where the direction to its predecessor turns over 5
            // degrees from the last kept direction, plus the start node, which has no predecessor.
            // Reading predecessor on the next line requires the reached node to differ from the
            // start.
            path.Add(activeNode.transform.position);
            Vector3 direc = activeNode.predecessor.transform.position - activeNode.transform.position;
            loopCt = 0;
            
            while(activeNode != null & loopCt < 1500){
                loopCt ++;
                if(activeNode.predecessor != null){
                    if(Vector3.Angle(direc, activeNode.predecessor.transform.position - activeNode.transform.position) > 5f){
                        path.Add(activeNode.transform.position);
                        direc = activeNode.predecessor.transform.position - activeNode.transform.position;
                    }
                }else{
                    path.Add(activeNode.transform.position);
                }
                activeNode = activeNode.predecessor;
            }

            //reset the nodes
            foreach(NavNetNode c in closedSet){
                c.resetNode();
            }
            foreach(NavNetNode o in openSet){
                o.resetNode();
            }
            // Costs and predecessors persist on the shared nodes, so touched nodes must be reset
            // or the next search starts from stale values; endNode needs its own reset because
            // once selected it leaves the open set without joining the closed set.
            endNode.resetNode();
            // The AutoPilot may be destroyed during the frames the search yielded, so it is
            // checked again before delivery.
            if(!ap){
                //this ap has been destroyed
                NavNetManager.navNetManager.working = false;
                NavNetManager.navNetManager.pathQueue.RemoveAt(0);
                continue;
            }
            if(NavNetManager.navNetManager.pathQueue.Count >0){
                NavNetManager.navNetManager.pathQueue.RemoveAt(0);
            }
            ap.waitingForPath = false;
            ap.positionQueue = path.ToArray();
            ap.desiredPosition = ap.endPos;
            //pretty jank way to have it go through everything.
            ap.queuePos = ap.positionQueue.Length;
            ap.CycleQueue();
            ap.CycleQueue();
            ap.subDest = ap.positionQueue[ap.queuePos];
            NavNetManager.navNetManager.working =false;
        }
    }

}
