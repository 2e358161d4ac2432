/*
 * Simulates shallow water on a square grid of height columns. In each frame water flows from every
 * column to its lower neighbours, and momentum pushes water along its direction. Update sweeps
 * every cell but writes only into each pillar's delta and deltaMomentum, then ApplyDeltas adds
 * them all together, so the whole sweep reads the previous frame's heights and momenta. CreateWave
 * and RandomWave add momentum along a line of cells, and the makeWave flag fires one random wave.
 * In play mode, gizmos draw the surface, the momenta and the last wave line.
 */
using UnityEngine;


public class WaterGrid : MonoBehaviour
{
    //water particle grid

    struct WaterPillar
    {
        public float height; //height in meters
        public float delta; // height delta
        /// <summary>
        /// Written for each neighbour while one cell is processed and read back in that same cell's
        /// apply step; it carries nothing between cells.
        /// </summary>
        public float w; //temp calc var

        public Vector2 momentum; //force per second
        public Vector2 deltaMomentum; //momentum this frame

        /// <summary>
        /// Changes from every neighbour over one sweep are folded in together, then zeroed for the
        /// next frame.
        /// </summary>
        public void ApplyDelta()
        {
            height += delta;
            delta = 0;

            momentum += deltaMomentum;
            deltaMomentum = Vector2.zero;
        }
    }
    /// <summary>
    /// The grid is gridSize × gridSize pillars; with pillarSpacing it gives the world extent, for
    /// example 16 × 0.25 = 4 m.
    /// </summary>
    [SerializeField]
    private int gridSize = 16;
    [SerializeField]
    private float startHeight = 1.0f;
    [SerializeField]
    private float pillarSpacing = 0.25f;
    [SerializeField]
    private float floodSpeed = 1.0f;

    /// <summary>
    /// Fraction of pushed momentum that the receiving neighbour keeps; 0.9 keeps 90%.
    /// </summary>
    [SerializeField]
    private float momentumDecayRate = 0.9f;
    [SerializeField]
    private float momentumPower = 10;

    WaterPillar[,] pillars;
    int pillarcount;

    [SerializeField]
    bool makeWave = false;
    Vector2 lastStart;
    Vector2 lastRight;

    private void Awake()
    {
        pillars = new WaterPillar[gridSize,gridSize];
        pillarcount = gridSize * gridSize;

        for (int x = 0; x < gridSize; x++)
        {
            for (int y = 0; y < gridSize; y++)
            {
                pillars[x, y].height = startHeight;
            }
        }
        for (int x = 0; x < gridSize; x++)
        {
            // Vector3.up converts to the Vector2 (0, 1), so the y = 0 row starts with momentum 0.5
            // toward +y.
            pillars[x, 0].momentum = Vector3.up * 0.5f;

        }
    }
    private void Update()
    {
        float total = 0;
        float w;
        float momentumVal;
        Vector2 normal;
        for (int x = 0; x < gridSize; x++)
        {
            for (int y = 0; y < gridSize; y++)
            {
                //WATER

                total = 0;
                for (int xN = -1; xN <= 1; xN++)
                {
                    for (int yN = -1; yN <= 1; yN++)
                    {
                        if (OnGrid(x + xN, y + yN))
                        {
                            if (xN == 0 && yN == 0)
                                continue;
                            // Only downhill neighbours count, because the height difference is
                            // clamped at zero.
                            w = Mathf.Max(pillars[x, y].height - pillars[x + xN, y + yN].height,0.0f);

                            // The neighbour's scratch share is scaled by frame time and
                            // floodSpeed, while total keeps the unscaled sum used to split the
                            // outflow.
                            pillars[x + xN, y + yN].w = w * Time.deltaTime * floodSpeed;
                            total += w;
                            
                        }
                    }
                }
                //MOMENTUM
                for (int xN= -1; xN <=1; xN++)
                {
                    for (int yN = -1; yN <= 1; yN++)
                    {
                        if (xN == 0 && yN == 0)
                            continue;
                        normal = new Vector2(xN, yN).normalized;
                        // Only the positive projection counts: momentum (1, 0) gives 1 toward
                        // east, about 0.707 toward the two east diagonals and 0 elsewhere.
                        momentumVal = Mathf.Max(Vector2.Dot(pillars[x, y].momentum, normal),0.0f);
                        // With dt 0.02 and power 10, that example moves 0.2 east and about 0.141
                        // to each diagonal.
                        momentumVal *= Time.deltaTime * momentumPower;

                        // Momentum is removed even when the neighbour is off the grid, so momentum
                        // pointing out at an edge drains away without moving water.
                        pillars[x, y].deltaMomentum -= normal * momentumVal;

                        if (OnGrid(x + xN, y + yN))
                        {
                            pillars[x, y].delta -= momentumVal;
                            // The neighbour gains the same push reduced by the decay rate and the
                            // same amount of water the cell loses.
                            pillars[x + xN, y + yN].deltaMomentum += normal * momentumVal * momentumDecayRate;
                            pillars[x + xN, y + yN].delta += momentumVal;
                        }
                    }
                }

                //Apply water
                if (total != 0)
                {
                    // Skipped when no neighbour is lower, which also keeps total out of a division
                    // by zero.
                    for (int xN = -1; xN <= 1; xN++)
                    {
                        for (int yN = -1; yN <= 1; yN++)
                        {
                            if (OnGrid(x + xN, y + yN))
                            {
                                if (xN == 0 && yN == 0)
                                    continue;
                                // The scale caps outflow by the cell's height: height 0.5 with
                                // total 0.8 gives 0.625, and a height at or above total gives 1.
                                w = pillars[x + xN, y + yN].w * (Mathf.Min(pillars[x,y].height,total) / total);

                                pillars[x, y].delta -= w;
                                pillars[x + xN, y + yN].delta += w;
                            }

                        }
                    }
                }


            }
        }
        // Applied only after every cell is processed, so sweep order does not bias the result.
        ApplyDeltas();
        // A one-shot Inspector toggle: it is cleared and then fires one wave, which takes effect
        // in the next frame.
        if (makeWave)
        {
            makeWave = false;
            RandomWave();
        }
    }

    private bool OnGrid(int x, int y)
    {
        return (x > -1 && x < gridSize && y > -1 && y < gridSize);
    }


    private void ApplyDeltas()
    {
        float totalHeight = 0;

        for (int x = 0; x < gridSize; x++)
        {
            for (int y = 0; y < gridSize; y++)
            {
                pillars[x, y].ApplyDelta();

                totalHeight += pillars[x, y].height;
            }
        }
    }

    public void RandomWave()
    {
        // Power is 2–3 along a random unit direction; the start lies anywhere within the grid's
        // world extent, and the width is 10–100% of that extent.
        CreateWave(
            Random.Range(2.0f,3.0f), Random.insideUnitCircle.normalized,
            new Vector2(Random.Range(0.0f, 1.0f) * gridSize * pillarSpacing, Random.Range(0.0f, 1.0f) * gridSize * pillarSpacing),Random.Range(0.1f, 1.0f) * gridSize * pillarSpacing);
    }
    public void CreateWave(float power, Vector2 direction, Vector2 start, float width)
    {
        // right is the direction turned a quarter turn clockwise; (0, 1) gives (1, 0).
        Vector2 right = new Vector2()
        {
            x = direction.y,
            y = -direction.x
        };
        direction *= power;

        // The start is shifted by half the width so the wave line is centred on the given point.
        start -= right * (width / 2.0f);

        lastStart = start;
        lastRight = right;

        Vector2Int pos = new Vector2Int(-1,-1);
        Vector2Int newPos;
        // The step is pillarSpacing / width / 2; width 2 with spacing 0.25 steps by 0.0625, giving
        // 33 samples.
        for (float i = 0; i <= width; i += (pillarSpacing) / width / 2.0f)
        {
            // World position becomes a grid index by dividing by the spacing and rounding.
            newPos = Vector2Int.RoundToInt((start + (right * i))/pillarSpacing);
            // Consecutive samples in the same cell push it only once, and samples off the grid are
            // ignored.
            if (newPos != pos)
            {
                pos = newPos;
                if (OnGrid(newPos.x,newPos.y))
                {
                    pillars[newPos.x, newPos.y].momentum += direction;
                }
            }

        }

    }



    private void OnDrawGizmos()
    {
        // Pillars exist only after Awake, so nothing is drawn outside play mode.
        if (!Application.isPlaying)
            return;
        Vector3 left = Vector3.zero;
        Vector3 right = Vector3.zero;

        for (int x = 0; x < gridSize; x++)
        {
            // These loops stop one short so the neighbour index stays in range; the second pair
            // does the same along x.
            for (int y = 0; y < gridSize - 1; y++)
            {
                left.x = x * pillarSpacing;
                left.z = y * pillarSpacing;
                left.y = pillars[x, y].height;

                right.x = x * pillarSpacing;
                right.z = (y+1) * pillarSpacing;
                right.y = pillars[x, y + 1].height;

                Gizmos.color = Color.red;

                Gizmos.DrawLine(left, right);
            }
        }
        for (int x = 0; x < gridSize - 1; x++)
        {
            for (int y = 0; y < gridSize; y++)
            {
                left.x = x * pillarSpacing;
                left.z = y * pillarSpacing;
                left.y = pillars[x, y].height;

                right.x = (x+1) * pillarSpacing;
                right.z = y * pillarSpacing;
                right.y = pillars[x+1, y].height;

                Gizmos.color = Color.red;

                Gizmos.DrawLine(left, right);
            }
        }

        Gizmos.color = Color.white;
        // White rays show each pillar's momentum from its base at y = 0.
        for (int x = 0; x < gridSize; x++)
        {
            for (int y = 0; y < gridSize; y++)
            {
                left.x = x * pillarSpacing;
                left.z = y * pillarSpacing;
                left.y = 0.0f;
                right.x = pillars[x, y].momentum.x;
                right.z = pillars[x, y].momentum.y;
                right.y = 0.0f;
                Gizmos.DrawRay(left,right);

            }
        }

        // Blue uses lastStart and lastRight from the latest CreateWave, both laid on the y = 0
        // plane.
        Gizmos.color = Color.blue;
        left.x = lastStart.x;
        left.z = lastStart.y;
        left.y = 0.0f;
        right.x = lastRight.x;
        right.z = lastRight.y;
        right.y = 0.0f;
        Gizmos.DrawLine(left,right);
    }
}
