/*
 * Grid node holding its integer net indices plus per-search A* state (cost, fCost, predecessor),
 * which resetNode returns to infinity and null.
 */
using UnityEngine;
public class NavNetNode : MonoBehaviour {
    public int netX;
    public int netY;
    public int netZ;

    public GameObject nodeToSeek;
    public NavNetNode predecessor;
    public float cost = Mathf.Infinity;
    public float fCost = Mathf.Infinity;
    public float DistanceFromGoal(NavNetNode goal){
        return (transform.position - goal.transform.position).magnitude;
    }
    public void resetNode(){
        cost = Mathf.Infinity;
        fCost = Mathf.Infinity;
        predecessor = null;
    }

}
