/*
 * Declares a networked component with no members of its own.
 */
using UnityEngine;
using UnityEngine.Networking;

public class DMMainMenu : NetworkBehaviour
{
}
