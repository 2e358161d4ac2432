/*
 * Quits the application through Application.Quit when close is called.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class quit : MonoBehaviour
{
    public void close()
    {
        Application.Quit();
    }
}
