/*
 * Scatters a fixed set of mine projectiles over a local grid of cells once the ship is finalized.
 * The server picks a random seed, places its mines and sends the seed by RPC, so that
 * PlaceMinesWithSeed can repeat the same draws from the same seed. Each mine takes a distinct cell
 * and a random offset inside that cell.
 */
using System;
using System.Linq;
using UnityEngine;

public class Minefield : MonoBehaviour
{
    [SerializeField] float cellSize = 5;
    [SerializeField] float edgePadding = 1;
    [SerializeField] projectile[] mines;
    [SerializeField] fixedCannon cannon;
    [SerializeField] shipPart sp;
    shipManager sm;

    [SerializeField] Vector3Int mineGridSize;
    [SerializeField] Vector3 gridOffset;

    Vector3 halfGrid;
    Vector3 halfCellDimensions;

    private void Awake()
    {
        sp.initialize += InitPart;

        Vector3 gridInUnits = ((Vector3)mineGridSize) * cellSize;
        halfGrid = gridInUnits/2;

        Vector3 oneCell = Vector3.one * cellSize;
        halfCellDimensions = oneCell / 2;
    }

    void InitPart()
    {
        sm = sp.sm;
        sm.SubscribeFinalize(PlaceMines);
    }

    void PlaceMines()
    {
        if (!sm.isServer) return;

        int seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
        PlaceMinesWithSeed(seed);
        
        commands.cmds.RpcActivateMinefield(sm.gameObject, sp.partNum, seed);
    }

    public void PlaceMinesWithSeed(int s)
    {
        // Saves the global random state and restores it at the end, so seeding here leaves other
        // users of UnityEngine.Random unaffected.
        UnityEngine.Random.State rep = UnityEngine.Random.state;
        UnityEngine.Random.InitState(s);

        int mineCount = mines.Length;
        int maxPositions = mineGridSize.x * mineGridSize.y * mineGridSize.z;

        // Cell choice and the jitter inside GetPositionCenter both draw from the seeded generator,
        // in loop order.
        int[] positions = GetUniquePositions(maxPositions, mineCount);
        projectile m;

        Matrix4x4 localToWorld = transform.localToWorldMatrix;
        for (int i = 0; i < mineCount; i++)
        {
            m = mines[i];

            if (sm.isServer) m.fire();
            else m.NetFire();

            m.transform.position = localToWorld.MultiplyPoint3x4(GetPositionCenter(positions[i]));
        }

        UnityEngine.Random.state = rep;
    }

    int[] GetUniquePositions(int max, int ct)
    {
        int[] a = new int[ct];

        // -1 marks empty slots so they never match cell index 0 in the Contains check.
        for (int i = 0; i < ct; i++) a[i] = -1;

        int attempt;
        for (int i = 0; i < ct; i++)
        {
            // Up to 100 random tries per mine; if every try hits a taken cell, the slot keeps -1.
            for (int j = 0; j < 100; j++)
            {
                attempt = UnityEngine.Random.Range(0, max);

                if (!a.Contains(attempt))
                {
                    a[i] = attempt;
                    break;
                }
            }
        }

        return a;
    }

    Vector3 GetPositionCenter(int position) //Get position of center of cell in local space
    {
        // The index decomposes as layer first, then row, then column: in a 4×3×2 grid, index 17
        // gives layer 1, remainder 5, x 1 and y 1.
        int heightLayer = position/ (mineGridSize.x * mineGridSize.y);

        position -= heightLayer * mineGridSize.x * mineGridSize.y;

        int x = position%mineGridSize.x;
        int y = position/mineGridSize.x;

        // Centres the grid on gridOffset and jitters each axis by up to half of cellSize minus
        // edgePadding: cellSize 5 with padding 1 gives ±2.
        Vector3 output = (new Vector3(x, y, heightLayer)) * cellSize - halfGrid + gridOffset + halfCellDimensions + new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), UnityEngine.Random.Range(-0.5f, 0.5f), UnityEngine.Random.Range(-0.5f, 0.5f)) * (cellSize - edgePadding);

        return output;
    }

    void OnDrawGizmos()
    {
        Gizmos.matrix = transform.localToWorldMatrix;

        Vector3 gridInUnits = ((Vector3)mineGridSize) * cellSize/2;

        Vector3 oneCell = Vector3.one * cellSize;

        Vector3 halfCellDimensions = oneCell / 2;

        // The drawn cubes are shrunk by edgePadding, matching the box within which a mine's centre
        // can land.
        oneCell -= Vector3.one * edgePadding;

        for (int x = 0; x < mineGridSize.x; x++){
            for (int y = 0; y < mineGridSize.y; y++){
                for (int z = 0; z < mineGridSize.z; z++){
                    Gizmos.DrawWireCube(new Vector3(x, y, z) * cellSize - gridInUnits + gridOffset + halfCellDimensions, oneCell);
                }
            }
        }

        
    }
}
