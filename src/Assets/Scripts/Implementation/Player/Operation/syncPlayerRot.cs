/*
 * Network behaviour with no members beyond its base class.
 */
using UnityEngine;
using UnityEngine.Networking;

public class syncPlayerRot : NetworkBehaviour {

}
