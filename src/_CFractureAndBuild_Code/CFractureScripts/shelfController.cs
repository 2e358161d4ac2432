using UnityEngine;

public class shelfController : MonoBehaviour
{
    public GameObject player;
    Vector3 playerPos;
    Vector3 pos;
    float targetY;
    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        this.playerPos = this.player.transform.position;
        // Target height is the player's y minus 5, clamped to 0 to 45.
        if ((playerPos.y - 5) < 0)
        {
            targetY = 0;
        }
        else if ((playerPos.y - 5) > 45)
        {
            targetY = 45;
        }
        else
        {
            targetY = playerPos.y - 5;
        }
        // Each frame closes 5·dt of the gap in local space, e.g. a gap of 10 at dt 0.02 moves 1
        // unit.
        gameObject.transform.Translate(new Vector3(0, 5  * Time.deltaTime *(targetY - gameObject.transform.position.y)));

    }
}
