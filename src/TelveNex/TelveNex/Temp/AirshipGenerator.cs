/*
 * Moves airship builds between hangar parts, compact SaveData3 records, binary .ship files and
 * spawned networked ships, and checks builds against game rules. Parts sit on a 49-cell integer
 * grid, and each orientation is stored as a byte index into cardinalQuaternions, which
 * GetCardinalRotation converts in both directions. ConnectionWeb files part connection points by
 * grid cell, and FindNeighbors looks one cell beyond each connection for an opposite,
 * type-compatible point. IndependentVerification floods that web from part 0 to prove a build is
 * one piece. AsyncFileToShip and BuildShipForClient use the same web to give each part its
 * neighbors, while AddPartsToShip adds the parts over several frames.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Holds static helpers only; shared data lives in the readonly lookup tables below and in
/// singletons such as buildPrefabs.bpf, garage.garageObj and DMTeamManager.DMTM.
/// </summary>
public static class AirshipGenerator
{

    /// <summary>
    /// Linear search over the 24 table entries, returning the index of the first whose angle to rot
    /// is under 0.07 degrees. Quaternion.Angle works in degrees, so the tolerance only absorbs
    /// float error from a rotation that is already snapped. With no match, the method logs the
    /// rotation and each candidate's angle and returns 24, one past the last valid index.
    /// </summary>
    public static byte GetCardinalRotation(Quaternion rot)
    {
        byte valueReturned = 0;  
        foreach (Quaternion quaternion in cardinalQuaternions)
        {
            if (Quaternion.Angle(quaternion, rot) < 0.07f)
            {
                return valueReturned;
            }

            valueReturned++;
        }

        // Only reached when the loop ran through all entries, so valueReturned now equals
        // cardinalQuaternions.Length.
        Debug.LogError("Could not find rotation for " + rot.ToString());

        foreach (Quaternion quaternion in cardinalQuaternions)
        {
            Debug.Log(quaternion.ToString() + " " + Quaternion.Angle(quaternion, rot).ToString());
        }

        return valueReturned;
    }

    /// <summary>
    /// Inverse of the overload above, with no bounds check: bytes 0 to 23 are valid, and any larger
    /// value throws IndexOutOfRangeException.
    /// </summary>
    public static Quaternion GetCardinalRotation(byte rot)
    {
        return cardinalQuaternions[rot];
    }

    /// <summary>
    /// Both arguments are connection type indices 0 to 8 from connectionMatrix. The matrix is
    /// symmetric, so argument order does not matter. For example, (4,5) and (5,4) are both true,
    /// while (4,4) is false.
    /// </summary>
    public static bool DoConnectionFacesMatch(int x, int y)
    {
        return connectionMatrix[x, y];
    }

    /// <summary>
    /// Clamps each axis separately to [-m, m], so the result lies in a cube rather than a sphere.
    /// For example, (3,-5,1) with m=2 gives (2,-2,1), whose length is 3.
    /// </summary>
    public static Vector3 QuickClampMagnitude(Vector3 v, float m)
    {
        v.x = Mathf.Clamp(v.x, -m, m);
        v.y = Mathf.Clamp(v.y, -m, m);
        v.z = Mathf.Clamp(v.z, -m, m);
        return v;
    }

    /// <summary>
    /// Moves x toward zero by maxShift and stops at zero instead of crossing it. For example, (5,
    /// 2) gives 3, (-5, 2) gives -3, and (1.5, 2) gives 0.
    /// </summary>
    public static float ShiftToZero(float x, float maxShift)
    {
        return Mathf.Max(Mathf.Abs(x) - maxShift, 0f) * Mathf.Sign(x);
    }

    /// <summary>
    /// Component-wise form of the float overload. For example, (4,-1,-3) with maxShift 2 gives
    /// (2,0,-1).
    /// </summary>
    public static Vector3 ShiftToZero(Vector3 v, float maxShift)
    {
        v.x = Mathf.Max(Mathf.Abs(v.x) - maxShift, 0f) * Mathf.Sign(v.x);
        v.y = Mathf.Max(Mathf.Abs(v.y) - maxShift, 0f) * Mathf.Sign(v.y);
        v.z = Mathf.Max(Mathf.Abs(v.z) - maxShift, 0f) * Mathf.Sign(v.z);
        return v;
    }

    /// <summary>
    /// The position in this array is the byte stored in saves, so the entry order is part of the
    /// save format: reordering or inserting entries changes what existing saves decode to. There
    /// are six groups of four, and each multiplies a FromToRotation from right to one of six axis
    /// directions by a 0, 90, 180 or 270 degree Euler turn, for indices 0 to 23.
    /// </summary>
    public static readonly Quaternion[] cardinalQuaternions = new Quaternion[]
    {
        Quaternion.FromToRotation(Vector3.right, Vector3.right) * Quaternion.Euler(0, 0, 0),
        Quaternion.FromToRotation(Vector3.right, Vector3.right) * Quaternion.Euler(90, 0, 0),
        Quaternion.FromToRotation(Vector3.right, Vector3.right) * Quaternion.Euler(180, 0, 0),
        Quaternion.FromToRotation(Vector3.right, Vector3.right) * Quaternion.Euler(270, 0, 0),

        Quaternion.FromToRotation(Vector3.right, -Vector3.right) * Quaternion.Euler(0, 0, 0),
        Quaternion.FromToRotation(Vector3.right, -Vector3.right) * Quaternion.Euler(90, 0, 0),
        Quaternion.FromToRotation(Vector3.right, -Vector3.right) * Quaternion.Euler(180, 0, 0),
        Quaternion.FromToRotation(Vector3.right, -Vector3.right) * Quaternion.Euler(270, 0, 0),

        Quaternion.FromToRotation(Vector3.right, Vector3.up) * Quaternion.Euler(0, 0, 0),
        Quaternion.FromToRotation(Vector3.right, Vector3.up) * Quaternion.Euler(0, 90, 0),
        Quaternion.FromToRotation(Vector3.right, Vector3.up) * Quaternion.Euler(0, 180, 0),
        Quaternion.FromToRotation(Vector3.right, Vector3.up) * Quaternion.Euler(0, 270, 0),

        Quaternion.FromToRotation(Vector3.right, -Vector3.up) * Quaternion.Euler(0, 0, 0),
        Quaternion.FromToRotation(Vector3.right, -Vector3.up) * Quaternion.Euler(0, 90, 0),
        Quaternion.FromToRotation(Vector3.right, -Vector3.up) * Quaternion.Euler(0, 180, 0),
        Quaternion.FromToRotation(Vector3.right, -Vector3.up) * Quaternion.Euler(0, 270, 0),

        Quaternion.FromToRotation(Vector3.right, Vector3.forward) * Quaternion.Euler(0, 0, 0),
        Quaternion.FromToRotation(Vector3.right, Vector3.forward) * Quaternion.Euler(0, 0, 90),
        Quaternion.FromToRotation(Vector3.right, Vector3.forward) * Quaternion.Euler(0, 0, 180),
        Quaternion.FromToRotation(Vector3.right, Vector3.forward) * Quaternion.Euler(0, 0, 270),

        Quaternion.FromToRotation(Vector3.right, -Vector3.forward) * Quaternion.Euler(0, 0, 0),
        Quaternion.FromToRotation(Vector3.right, -Vector3.forward) * Quaternion.Euler(0, 0, 90),
        Quaternion.FromToRotation(Vector3.right, -Vector3.forward) * Quaternion.Euler(0, 0, 180),
        Quaternion.FromToRotation(Vector3.right, -Vector3.forward) * Quaternion.Euler(0, 0, 270)
    };

    /// <summary>
    /// Row and column are connection type integers, and a true entry lets those two types join.
    /// Types 0 to 3 and 8 each pair only with themselves, 4 pairs only with 5, and 6 pairs only
    /// with 7. The matrix is read through DoConnectionFacesMatch by both neighbor searches.
    /// </summary>
    public readonly static bool[,] connectionMatrix = new bool[,] // edit as needed
    {
        // 0 - stub 
        // 1 - BuildPartConnectionType.cube
        // 2 - BuildPartConnectionType.wedge
        // 3 - BuildPartConnectionType.groove
        // 4 - BuildPartConnectionType.slope
        // 5 - BuildPartConnectionType.pyramid
        // 6 - BuildPartConnectionType.angledslope
        // 7 - BuildPartConnectionType.halfSlope
        // 8 - BuildPartConnectionType.stub2

        //   0     1     2     3     4     5     6     7     8
        { true, false, false, false, false, false, false, false, false}, // 0
        {false,  true, false, false, false, false, false, false, false}, // 1
        {false, false,  true, false, false, false, false, false, false}, // 2
        {false, false, false,  true, false, false, false, false, false}, // 3
        {false, false, false, false, false,  true, false, false, false}, // 4
        {false, false, false, false,  true, false, false, false, false}, // 5 
        {false, false, false, false, false, false, false,  true, false}, // 6
        {false, false, false, false, false, false,  true, false, false}, // 7
        {false, false, false, false, false, false, false, false,  true}  // 8
    };

    /// <summary>
    /// Lists, for each type index, the one type whose connectionMatrix row entry is true. For
    /// example, entry 4 holds 5 and entry 6 holds 7.
    /// </summary>
    public readonly static int[] matchedConnections = new int[] // edit as needed
    {
        0, 1, 2, 3, 5, 4, 7, 6, 8     
    };

    /// <summary>
    /// Chooses which rule set IndependentVerification applies: ships reject fort-only parts and
    /// foundations, while fortresses need a teleporter and feed the fort flags on
    /// lobbyPlayerManager.
    /// </summary>
    public enum BuildType
    {
        ship,
        fortress
    }

    /// <summary>
    /// A dense 49x49x49 grid of lists. Each cell collects the connection points that registered
    /// parts place in it, already rotated into grid space. It derives from UnityEngine.Object, and
    /// its users pass it to Object.Destroy when they are finished with it.
    /// </summary>
    public class ConnectionWeb : Object
    {
        /// <summary>
        /// partNumber is the part's index in the save arrays. direction is the rotated connection
        /// facing, rounded to whole units. rotation is the owning part's rotation, kept for the
        /// type-3 alignment test.
        /// </summary>
        public struct WebConnection
        {
            public int partNumber;
            public Vector3Int direction;
            public int cType;
            public Quaternion rotation;
        }

        public List<WebConnection>[,,] connectionWeb;

        /// <summary>
        /// Valid coordinates are 0 to 48 on each axis. This matches the literal 49 used by
        /// BuildConnectionMatrix and findSaveNeighbors and the literal 48 in IsPlacementSafe.
        /// </summary>
        private int webSize = 49;

        public ConnectionWeb()
        {
            // Every cell gets an empty list up front (117,649 lists), so Add and foreach never
            // meet null. BuildConnectionMatrix instead leaves unused cells null.
            connectionWeb = new List<WebConnection>[webSize, webSize, webSize];
            for (int x = 0; x < webSize; x++)
            {
                for (int y = 0; y < webSize; y++)
                {
                    for (int z = 0; z < webSize; z++)
                    {
                        connectionWeb[x, y, z] = new List<WebConnection>();
                    }
                }
            }
        }

        /// <summary>
        /// True only when each coordinate is between 0 and 48 inclusive. For example, (0,48,10) is
        /// inside, while (-1,5,5) and (5,49,5) are outside.
        /// </summary>
        public bool LocationInWeb(Vector3Int location)
        {
            return location.x > -1 && location.x < webSize
                && location.y > -1 && location.y < webSize
                && location.z > -1 && location.z < webSize;
        }

        /// <summary>
        /// For each connection on the prefab, rotates its local location, adds the rounded part
        /// position and files a WebConnection in that cell. Points that land outside the grid are
        /// silently dropped, so nothing can find them as neighbors later.
        /// </summary>
        public void RegisterPartIntoWeb(cubeProps cp, Vector3 position, Quaternion rotation, int partNumber)
        {
            Vector3Int roundedPosition = Vector3Int.RoundToInt(position);

            Vector3Int rotatedPosition;

            foreach (var connection in cp.connections)
            {
                // The rotation is applied before the offset, and the rounding comes after it,
                // which snaps float noise. For example, (1,0,0) turned 90 degrees about Z comes
                // out as roughly (0,1,0) with tiny residue, and RoundToInt cleans that up.
                rotatedPosition = Vector3Int.RoundToInt(rotation * (UnityEngine.Vector3)connection.location) + roundedPosition;

                if (LocationInWeb(rotatedPosition))
                {
                    connectionWeb[rotatedPosition.x, rotatedPosition.y, rotatedPosition.z].Add(new WebConnection()
                    {
                        rotation = rotation,
                        direction = Vector3Int.RoundToInt(rotation * connection.GetConnectionDirectionFloat()),
                        cType = connection.connectionType,
                        partNumber = partNumber
                    });
                }
            }
        }

        /// <summary>
        /// Appends the partNumber of each entry stored at location that passes three tests. The
        /// stored direction must be the exact opposite of cDirection, the types must match in
        /// connectionMatrix, and when both sides are type 3, the two parts' rotated right axes must
        /// be within about 25.8 degrees (dot above 0.9). The list is appended to, never cleared,
        /// and a part with several matching entries is added once per entry.
        /// </summary>
        public void GetConnectionsAtLocation(Vector3Int cDirection, int cType, Quaternion rotation, Vector3Int location, List<int> appendToList)
        {
            if (LocationInWeb(location))
            {
                foreach (var webConnection in connectionWeb[location.x, location.y, location.z])
                {
                    // Integer directions make "opposite" an exact test. For example, a query
                    // facing (0,1,0) matches a stored (0,-1,0) because the sum is zero.
                    if ((webConnection.direction + cDirection == Vector3Int.zero) &&
                        (cType != 3 || webConnection.cType != 3 || Vector3.Dot(rotation * Vector3.right, webConnection.rotation * Vector3.right) > 0.9f)
                        && AirshipGenerator.DoConnectionFacesMatch(webConnection.cType, cType)
                        )
                    {
                        appendToList.Add(webConnection.partNumber);
                    }
                }
            }
        }

        /// <summary>
        /// For each connection of cp at the given pose, finds the connection's grid point and
        /// checks the cell one unit along its rotated facing. A neighbor's own connection point
        /// must sit in that cell and face back. The result may contain duplicates and follows the
        /// order of cp.connections.
        /// </summary>
        public List<int> FindNeighbors(cubeProps cp, Vector3 position, Quaternion rotation, shipProps sProps = null)
        {
            List<int> neighborList = new List<int>();

            Vector3 rotatedPosition;
            Vector3Int roundedDirection;

            Vector3Int checkPosition;

            foreach (var connection in cp.connections)
            {
                rotatedPosition = rotation * (Vector3)connection.location + position;
                // Unity's bool conversion of an object is false for null, so the default argument
                // skips the extents update.
                if (sProps)
                {
                    sProps.checkExtents(rotatedPosition);
                }
                roundedDirection = Vector3Int.RoundToInt(rotation * connection.GetConnectionDirectionFloat());

                // The float position is added to the direction before rounding. For example, a
                // point at (10,5,3) facing (1,0,0) checks cell (11,5,3), where a neighbor facing
                // (-1,0,0) would have registered.
                checkPosition = Vector3Int.RoundToInt(rotatedPosition + roundedDirection);
                GetConnectionsAtLocation(roundedDirection, connection.connectionType, rotation, checkPosition, neighborList);
            }

            return neighborList;
        }
    }

    /// <summary>
    /// IndependentVerification calls this at the end with the overall result, the save it checked
    /// and the player manager; DefaultVerificationResponse has this shape.
    /// </summary>
    public delegate void VerficationCompleteCallback(bool success, SaveData3 save, lobbyPlayerManager lpm);
    /// <summary>
    /// Per-cell record for BuildConnectionMatrix and FindSaveNeighborsFast. The direction stays a
    /// float vector and is compared by dot product rather than by exact equality.
    /// </summary>
    private class ConnectionToPart
    {
        public Vector3 direction;
        public int connectionType;
        public int partNumber;

        public ConnectionToPart(Vector3 direction, int connectionType, int partNumber)
        {
            this.direction = direction;
            this.connectionType = connectionType;
            this.partNumber = partNumber;
        }
    }

    /// <summary>
    /// Same indexing idea as ConnectionWeb.RegisterPartIntoWeb, but lists are allocated only for
    /// occupied cells and partNumber is the array index i. allParts, positons and rotations are
    /// read in parallel, so they must be at least as long as allParts.
    /// </summary>
    private static List<ConnectionToPart>[,,] BuildConnectionMatrix(cubeProps[] allParts, Vector3[] positons, Quaternion[] rotations)
    {
        List<ConnectionToPart>[,,] connections = new List<ConnectionToPart>[49, 49, 49];
        bool[,,] connection_null = new bool[49, 49, 49];

        int sLength = allParts.Length;
        Vector3 rotatedPosition;
        Vector3 rotatedDirection;

        int x, y, z;

        for (int i = 0; i < sLength; i++)
        {
            cubeProps hangarlessPart = allParts[i];

            Vector3 partPosition = positons[i];

            Quaternion partRotation = rotations[i];

            foreach (cubeProps.PartConnection connection in hangarlessPart.connections)
            {
                rotatedPosition = partRotation * (Vector3)connection.location + partPosition;
                rotatedDirection = partRotation * connection.GetConnectionDirectionFloat();

                x = Mathf.RoundToInt(rotatedPosition.x);
                y = Mathf.RoundToInt(rotatedPosition.y);
                z = Mathf.RoundToInt(rotatedPosition.z);

                // Points whose rounded cell lies outside 0 to 48 on any axis are skipped.
                if (-1 < x && x < 49 && -1 < y && y < 49 && -1 < z && z < 49)
                {
                    // connection_null marks cells whose list exists, so each list is created once.
                    // Untouched cells stay null, which FindSaveNeighborsFast checks for.
                    if (!connection_null[x, y, z])
                    {
                        connection_null[x, y, z] = true;
                        connections[x, y, z] = new List<ConnectionToPart>();
                    }
                    connections[x, y, z].Add(new ConnectionToPart(rotatedDirection, connection.connectionType, i));
                }
            }
        }
        return connections;
    }

    /// <summary>
    /// Looks one cell past each connection of part pNum in the BuildConnectionMatrix grid. It
    /// accepts entries whose direction has a dot product of at most -0.8 with this connection's,
    /// which is within about 36.9 degrees of exactly opposite, and whose types match. Unlike
    /// GetConnectionsAtLocation, it applies no type-3 alignment test. The pose comes from the
    /// arguments, not from arrays.
    /// </summary>
    private static List<int> FindSaveNeighborsFast(cubeProps[] allParts, int pNum, List<ConnectionToPart>[,,] connections, Vector3 position, Quaternion rotation)
    {
        List<int> neigborlist = new List<int>();

        cubeProps part = allParts[pNum];

        Vector3 zeroVec = Vector3.right;
        cubeProps.PartConnection cPconnection;
        Vector3 rotatedPosition;
        Vector3 rotatedDirection;

        int x, y, z;

        for (int j = 0; j < part.connections.Length; j++)
        {
            cPconnection = part.connections[j];

            rotatedPosition = rotation * (Vector3)cPconnection.location + position;
            rotatedDirection = rotation * cPconnection.GetConnectionDirectionFloat();

            x = Mathf.RoundToInt(rotatedDirection.x + rotatedPosition.x);
            y = Mathf.RoundToInt(rotatedDirection.y + rotatedPosition.y);
            z = Mathf.RoundToInt(rotatedDirection.z + rotatedPosition.z);

            if (-1 < x && x < 49 && -1 < y && y < 49 && -1 < z && z < 49 && connections[x, y, z] != null)
            {
                foreach (ConnectionToPart connection in connections[x, y, z])
                {
                    if (Vector3.Dot(rotatedDirection, connection.direction) <= -0.80f && DoConnectionFacesMatch(cPconnection.connectionType, connection.connectionType))
                    {
                        neigborlist.Add(connection.partNumber);
                    }
                }
            }
        }

        return neigborlist;
    }

    /// <summary>
    /// Sums mass, buoyancy and balloon-only thrust over the save's parts. airship is thrust/10
    /// &gt;= mass, and watercraft is (thrust+buoyancy)/10 &gt; mass. landship is true when neither
    /// holds or when any part has landpropulsion. For example, mass 500 and thrust 6000 gives
    /// airship and watercraft and no landship. These are float sums, while IndependentVerification
    /// divides each part's value by 10 in integer arithmetic.
    /// </summary>
    public static void GetShipClass(SaveData3 s, out bool airship, out bool watercraft, out bool landship) 
    {
        float mass = 0;
        float thrust = 0;
        float buoyancy = 0;
        cubeProps cp;
        bool isLandShip = false;

        foreach (int i in s.objID)
        {
            // Each saved objID indexes buildPrefabs.bpf.prefabs, and that prefab must carry
            // cubeProps.
            cp = buildPrefabs.bpf.prefabs[i].GetComponent<cubeProps>();
            if (cp.isBalloon)
            {
                thrust += cp.thrust;
            }
            buoyancy += cp.buoyancy;
            mass += cp.mass;
            isLandShip |= cp.partType.Contains(BuildPart.partTypes.landpropulsion);
        }

        airship    = (thrust / 10)   >= mass;
        watercraft = (thrust + buoyancy) / 10 > mass;
        landship   = !watercraft && !airship || isLandShip;
        
    }

    /// <summary>
    /// Neighbor search against a hangar occupancy grid that holds a part index per cell, with -1
    /// meaning empty. For each connection, it reads the cell one step beyond, offset by shift, and
    /// then scans that occupant's connections for one whose point and facing meet this one. The
    /// first matching connection adds the occupant once. shift affects only the grid lookup, not
    /// the point comparisons.
    /// </summary>
    public static List<int> findSaveNeighbors(cubeProps[] allParts, int[,,] hangar, int pNum, Vector3[] positons, Quaternion[] rotations, Vector3 shift)
    {
        List<int> neigborlist = new List<int>();
        cubeProps part = allParts[pNum];

        Vector3 pPos = positons[pNum];
        Quaternion pRot = rotations[pNum];

        Vector3 zeroVec = Vector3.right;
        cubeProps.PartConnection pC1;
        Vector3 d1;
        Vector3 rotP1;
        int x, y, z;

        int cnum;
        for (int j = 0; j < part.connections.Length; j++)
        {
            pC1 = part.connections[j];

            rotP1 = pRot * (Vector3)pC1.location + pPos;
            d1 = pRot * pC1.GetConnectionDirectionFloat();

            x = Mathf.RoundToInt(d1.x + rotP1.x + shift.x);
            y = Mathf.RoundToInt(d1.y + rotP1.y + shift.y);
            z = Mathf.RoundToInt(d1.z + rotP1.z + shift.z);

            // Excludes empty cells and cells occupied by part pNum itself.
            if (-1 < x && x < 49 && -1 < y && y < 49 && -1 < z && z < 49 && (hangar[x, y, z] > -1 && hangar[x, y, z] != pNum))
            {
                cnum = hangar[x, y, z];

                // The Contains check skips the connection scan for parts already found through an
                // earlier connection.
                cubeProps small = allParts[cnum];
                if (!neigborlist.Contains(cnum))
                {
                    for (int i = 0; i < small.connections.Length; i++)
                    {
                        var connection = small.connections[i];

                        Vector3 d2 = rotations[cnum] * connection.GetConnectionDirectionFloat();
                        Vector3 rotP2 = rotations[cnum] * (Vector3)connection.location + positons[cnum];

                        // A two-way test. This point plus its direction must land within about
                        // 0.316 units (squared 0.1) of the other point, and the other point plus
                        // its direction must land back near this one, so the two points sit one
                        // unit apart facing each other.
                        if ((rotP1 + d1 - rotP2).sqrMagnitude < 0.1f && (rotP2 + d2 - rotP1).sqrMagnitude < 0.1f)
                        {
                            var a = pC1.connectionType;
                            var b = connection.connectionType;

                            // Two type-3 connections must come from parts whose right axes agree
                            // within 0.1 degrees; continue moves on to the other part's next
                            // connection, not to the next part.
                            if ((a == 3 && b == 3) && Vector3.Angle(pRot * zeroVec, rotations[cnum] * zeroVec) > 0.1f)
                            {
                                continue;
                            }

                            if (AirshipGenerator.DoConnectionFacesMatch(a, b))
                            {
                                neigborlist.Add(cnum);
                                break;
                            }
                        }
                    }
                }
            }
        }
        return neigborlist;
    }

    /// <summary>
    /// Instantiates every saved prefab at its grid pose and keeps a mass-weighted centre of mass
    /// that includes each rotated COMOffset. It places a new empty root at that centre and
    /// reparents the parts under it. For a null save or null objID, it returns an empty root at the
    /// origin.
    /// </summary>
    public static GameObject SaveToDisplay(SaveData3 s)
    {
        GameObject display = new GameObject();
        Transform displayTransform = display.transform;
        Vector3 centerOfMass = Vector3.zero;
        float totalMass = 0;
        List<Transform> partTransforms = new List<Transform>();

        if (s != null && s.objID != null)
        {
            for (int i = 0; i < s.objID.Length; i++)
            {
                GameObject newPart = Object.Instantiate(buildPrefabs.bpf.prefabs[s.objID[i]]);
                cubeProps cp = newPart.GetComponent<cubeProps>();

                newPart.transform.position = new Vector3(s.posx[i], s.posy[i], s.posz[i]);
                newPart.transform.rotation = GetCardinalRotation(s.rot[i]);
                partTransforms.Add(newPart.transform);

                totalMass += cp.mass;

                if (totalMass > 0)
                {
                    // Running weighted mean. For example, a mass-2 part at x=0 leaves the centre
                    // at 0, and a second mass-2 part at x=4 gives 0 + (4-0)*2/4 = 2. The guard
                    // skips the division while the total mass is still zero.
                    centerOfMass += (newPart.transform.position + newPart.transform.rotation * cp.COMOffset - centerOfMass) * cp.mass / totalMass;
                }
            }

            displayTransform.position = centerOfMass;

            foreach (Transform partTransform in partTransforms)
            {
                // worldPositionStays keeps every part where it is, so each part's local position
                // becomes its offset from the centre of mass.
                partTransform.SetParent(displayTransform, true);
            }
        }

        return display;
    }

    /// <summary>
    /// Only saveData is filled in; shipName keeps its default.
    /// </summary>
    public static SaveDataWrapper GarageToFile()
    {
        return new SaveDataWrapper() { saveData = GarageToRawSave() };
    }

    /// <summary>
    /// Encodes each part of garage.garageObj.partsThatExist as an objID, a rotation index, byte
    /// grid coordinates and an sbyte weapon group. The same list feeds both the array sizes and the
    /// fill loop, so indices line up.
    /// </summary>
    public static SaveData3 GarageToRawSave()
    {
        SaveData3 saveFile = new SaveData3();
        List<cubeProps> savedParts = new List<cubeProps>();
        foreach (var part in garage.garageObj.partsThatExist)
        {
            savedParts.Add(part);
        }

        saveFile.version = garage.garageObj.currentSaveVersion;

        int numObjs = savedParts.Count();
        saveFile.objID = new int[numObjs];
        saveFile.rot = new byte[numObjs];
        saveFile.posx = new byte[numObjs];
        saveFile.posy = new byte[numObjs];
        saveFile.posz = new byte[numObjs];
        saveFile.savedWeaponGroups = new sbyte[numObjs];

        int i = 0;
        foreach (var part in savedParts)
        {
            saveFile.objID[i] = part.objID;
            // A transform rotation that matches none of the 24 entries within 0.07 degrees is
            // stored as 24, and an error is logged.
            saveFile.rot[i] = GetCardinalRotation(part.transform.rotation);

            Vector3 pos = part.transform.position;
            // Rounded to the nearest cell before the byte cast; hangar coordinates 0 to 48 fit in
            // a byte.
            saveFile.posx[i] = (byte)Mathf.RoundToInt(pos.x);
            saveFile.posy[i] = (byte)Mathf.RoundToInt(pos.y);
            saveFile.posz[i] = (byte)Mathf.RoundToInt(pos.z);
            saveFile.savedWeaponGroups[i] = (sbyte)part.groupNum;
            i++;
        }
        return saveFile;
    }

    /// <summary>
    /// The older format stored float positions and four quaternion components per part. Here
    /// positions are rounded to byte cells and rotations are snapped to a cardinal index. version
    /// is copied unchanged, so the version logic in PlacePartFromSave and FileToHangar still sees
    /// the old number. For example, posx 12.4 becomes 12.
    /// </summary>
    public static SaveData3 ConvertSD2toSD3(saveData2 oldSD)
    {
        SaveData3 newSD = new SaveData3();

        int length = oldSD.objID.Length;
        newSD.objID = new int[length];
        newSD.rot   = new byte[length];
        newSD.posx  = new byte[length];
        newSD.posy  = new byte[length];
        newSD.posz  = new byte[length];
        newSD.savedWeaponGroups = new sbyte[length];

        newSD.version = oldSD.version;

        for (int i = 0; i < length; i++)
        {
            newSD.objID[i] = oldSD.objID[i];
            newSD.rot[i] = AirshipGenerator.GetCardinalRotation(new Quaternion(oldSD.rotx[i], oldSD.roty[i], oldSD.rotz[i], oldSD.rotw[i]));
            newSD.posx[i] = (byte)Mathf.RoundToInt(oldSD.posx[i]);
            newSD.posy[i] = (byte)Mathf.RoundToInt(oldSD.posy[i]);
            newSD.posz[i] = (byte)Mathf.RoundToInt(oldSD.posz[i]);
            newSD.savedWeaponGroups[i] = (sbyte)oldSD.savedWeaponGroups[i];
        }

        return newSD;
    }

    // takes both SaveData versions and gives SaveData3 back (saveData2 conversion + SaveDataWrapper to SaveData3)
    public static SaveData3 TextToSave(byte[] arrBytes)
    {
        using (MemoryStream fromBytes = new MemoryStream())
        {
            BinaryFormatter formatter = new BinaryFormatter();
            // The bytes are written first and the stream is rewound, because Deserialize reads
            // from the current position.
            fromBytes.Write(arrBytes, 0, arrBytes.Length);
            fromBytes.Seek(0, SeekOrigin.Begin);
            var temp = formatter.Deserialize(fromBytes);

            SaveData3 newSD;
            
            // check if file is saveData2
            if (temp is saveData2 sold)
            {
                newSD = ConvertSD2toSD3(sold);
            }
            else if (temp is SaveData3 sd3)
            {
                newSD = sd3;
            }
            else
            {              
                // Anything that is neither saveData2 nor SaveData3 is cast to SaveDataWrapper, so
                // any other type throws InvalidCastException.
                newSD = ((SaveDataWrapper)temp).saveData;
            }

            return newSD;
        }
    }

    /// <summary>
    /// Reads persistentDataPath/shipName.ship. It returns null when the file is missing or holds
    /// none of the three known types. Legacy records are wrapped with the requested shipName, while
    /// a stored wrapper is returned as is, with its own name.
    /// </summary>
    public static SaveDataWrapper GetSaveFromFile(string shipName)
    {
        string filePath = Application.persistentDataPath + '/' + shipName + ".ship";
        if (File.Exists(filePath))
        {
            BinaryFormatter formatter = new BinaryFormatter();
            SaveDataWrapper returnVal = null;
            FileStream shipFile = File.Open(filePath, FileMode.Open);

            var temp = formatter.Deserialize(shipFile);
            SaveData3 newSD;

            // check if file is saveData2
            if (temp is saveData2 sold)
            {
                newSD = ConvertSD2toSD3(sold);
                returnVal = new SaveDataWrapper() { saveData = newSD, shipName = shipName };
            }
            else if (temp is SaveData3 sd3)
            {                
                returnVal = new SaveDataWrapper() { saveData = sd3, shipName = shipName };
            }
            else if (temp is SaveDataWrapper sdw)
            {
                returnVal = sdw;
            }

            shipFile.Close();
            return returnVal;
        }

        return null;
    }

    public static void SaveShipAsFile(SaveDataWrapper sdw)
    {
        BinaryFormatter formatter = new BinaryFormatter();
        // File.Create replaces an existing file of the same name. The wrapper itself is written,
        // so reloading takes the SaveDataWrapper branch of GetSaveFromFile.
        FileStream shipFile = File.Create(Application.persistentDataPath + '/' + sdw.shipName + ".ship");
        formatter.Serialize(shipFile, sdw);
        shipFile.Close();
    }

    /// <summary>
    /// Places every saved part first. Only after that, when the save's version differs from the
    /// garage's current version, it stores the hangar again under the load name and shows
    /// warnings[6].
    /// </summary>
    public static void FileToHangar(SaveData3 save2, garage g)
    {
        for (int i = 0; i < save2.objID.Length; i++)
        {
            PlacePartFromSave(save2, g, i);
        }

        if (save2.version != g.currentSaveVersion)
        {
            g.saveName = g.loadName;
            g.hardSave(false);
            g.StartCoroutine(g.warningFade(g.warnings[6]));
        }
    }

    /// <summary>
    /// Version 0 saves apply stored weapon groups only to groupable weapons and reset every other
    /// part to -1; other versions pass the stored group straight to setWeaponGroup. Version 1
    /// rewrites objIDs 26 and 27 into a turned part plus two extra parts (ids 3 and 7). For 26, it
    /// also overwrites objID in the caller's save array with 60.
    /// </summary>
    public static void PlacePartFromSave(SaveData3 save2, garage g, int i)
    {
        bool finalSavePart = save2.version == 0;      

        focus f = g.fc;

        Quaternion rotToSetTo = GetCardinalRotation(save2.rot[i]);
        Vector3 posToSetTo = new Vector3(save2.posx[i], save2.posy[i], save2.posz[i]);

        if (save2.version == 1)
        {
            if (save2.objID[i] == 26)
            {
                save2.objID[i] = 60;

                // The rotation is changed first, and the position offset and both extra parts are
                // then computed from the new rotation, so these lines depend on their order.
                rotToSetTo *= Quaternion.Euler(0, 0, -90);
                posToSetTo += rotToSetTo * Vector3.up;
                PlacePart(g, 3, posToSetTo + rotToSetTo * Vector3.down, rotToSetTo * Quaternion.Euler(0, 0, 90));
                PlacePart(g, 7, posToSetTo + rotToSetTo * new Vector3(1f, 6f, 0f), rotToSetTo * Quaternion.Euler(0, 0, 90));
            }

            if (save2.objID[i] == 27)
            {
                rotToSetTo *= Quaternion.Euler(0, 0, -90);
                posToSetTo += rotToSetTo * Vector3.up;
                PlacePart(g, 3, posToSetTo + rotToSetTo * Vector3.down, rotToSetTo * Quaternion.Euler(0, 0, 90));
                PlacePart(g, 7, posToSetTo + rotToSetTo * new Vector3(1f, 4f, 0f), rotToSetTo * Quaternion.Euler(0, 0, 90));
            }
        }

        // A part whose footprint leaves the grid is skipped with no message, and nothing else
        // happens for it.
        if (IsPlacementSafe(posToSetTo, rotToSetTo, buildPrefabs.bpf.prefabs[save2.objID[i]].GetComponent<cubeProps>()))
        {
            GameObject newPart = GameObject.Instantiate(buildPrefabs.bpf.prefabs[save2.objID[i]]);
            cubeProps cp = newPart.GetComponent<cubeProps>();

            newPart.transform.position = posToSetTo;
            newPart.transform.rotation = rotToSetTo;

            // With no savedWeaponGroups array, no group is assigned at all.
            if (save2.savedWeaponGroups != null)
            {
                if (finalSavePart)
                {
                    if (cp.partType.Contains(BuildPart.partTypes.weapon) && cp.groupable)
                    {
                        f.setWeaponGroup(newPart, save2.savedWeaponGroups[i]);
                    }
                    else
                    {
                        cp.groupNum = -1;
                        f.setWeaponGroup(newPart, -1);
                    }
                }
                else
                {
                    f.setWeaponGroup(cp, save2.savedWeaponGroups[i]);
                }
            }

            g.updateAnalytics(1, cp);
            g.fc.updateOrphansAdd(cp);
            
            newPart = null;
        }
    }

    /// <summary>
    /// Places one prefab by id with weapon group -1 and performs the same analytics and orphan
    /// registration as PlacePartFromSave, but only when the footprint fits the grid.
    /// </summary>
    public static void PlacePart(garage g, int id, Vector3 position, Quaternion rotation)
    {
        if (IsPlacementSafe(position, rotation, buildPrefabs.bpf.prefabs[id].GetComponent<cubeProps>()))
        {
            focus f = g.fc;

            GameObject newPart = GameObject.Instantiate(buildPrefabs.bpf.prefabs[id]);
            cubeProps cp = newPart.GetComponent<cubeProps>();

            newPart.transform.position = position;
            newPart.transform.rotation = rotation;
            f.setWeaponGroup(cp, -1);

            g.updateAnalytics(1, cp);
            g.fc.updateOrphansAdd(cp);
        }
    }

    /// <summary>
    /// Rounds the part's origin and each brother offset, after rotating it and adding position, to
    /// cells, and checks that every axis lies in 0 to 48. It tests bounds only, not overlap with
    /// other parts. For example, origin (48,0,0) with an unrotated brother (1,0,0) gives cell 49
    /// and returns false.
    /// </summary>
    public static bool IsPlacementSafe(Vector3 position, Quaternion rotation, cubeProps part)
    {
        List<Vector3Int> rotatedBrothers = new List<Vector3Int>();
        rotatedBrothers.Add(new Vector3Int(Mathf.RoundToInt(position.x), Mathf.RoundToInt(position.y), Mathf.RoundToInt(position.z)));

        foreach (var brother in part.brothers)
        {
            Vector3 rb = (rotation * brother) + position;
            rotatedBrothers.Add(new Vector3Int(Mathf.RoundToInt(rb.x), Mathf.RoundToInt(rb.y), Mathf.RoundToInt(rb.z)));
        }

        foreach (var rb in rotatedBrothers)
        {
            for (int i = 0; i < 3; ++i)
            {
                // The Vector3Int indexer reads x, y and z for i = 0, 1 and 2.
                if (rb[i] < 0 || rb[i] > 48)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Verifies the hangar build in place by moving the ghost cube onto each part and reading
    /// focus.isGhostcubeColliding, alongside unlock and upright checks. Physics timing, mirror
    /// mode, menu mode and ghost control are changed at the start and put back only near the end.
    /// Stopping the coroutine early therefore leaves them changed.
    /// </summary>
    public static IEnumerator HangarVerification(garage g, migrateToBattle mgb, string scene)
    {
        var fdt = Time.fixedDeltaTime;
        var mdt = Time.maximumDeltaTime;

        Time.fixedDeltaTime = 0.001f;
        Time.maximumDeltaTime = 10.0f;

        focus f = g.fc;
        f.mm = focus.MenuMode.verif;

        bool mirrorActive = f.mirrorMode;
        f.mirrorMode = false;

        ghostcube gcScript = f.ghostCube.GetComponent<ghostcube>();
        gcScript.controlled = true;
        focus.isGhostcubeColliding = false;

        g.verificationMeter.SetActive(true);
        g.verifProg.sizeDelta = new Vector2(g.verifProg.sizeDelta.x, 0);

        // One frame passes before the loop, after the meter and ghost settings take effect.
        yield return new WaitForEndOfFrame();

        int sLength = g.partsThatExist.Count;
        float tempCount = 0;

        if (focus.menuTog)
        {
            f.togMenus(true);
        }

        bool verificationFailed = false;

        // Each part takes two fixed updates, so the run takes at least twice as many physics steps
        // as there are parts.
        foreach (cubeProps cp in g.partsThatExist)
        {
            bool worked = true;

            if (!QuestManager.qm.IsChallengeComplete(cp.unlocksWithChallenge))
            {
                ChatManager.chatManager.AddMessage("You have not unlocked " + cp.name, null, Color.red, TMPro.FontStyles.Normal, false, false, null);
                verificationFailed = true;
                cp.failedVerification = true;
            }
            else
            {
                foreach (var challenge in cp.extraUnlockChallenges)
                {
                    if (!QuestManager.qm.IsChallengeComplete(challenge))
                    {
                        ChatManager.chatManager.AddMessage("You have not unlocked " + cp.name, null, Color.red, TMPro.FontStyles.Normal, false, false, null);
                        verificationFailed = true;
                        cp.failedVerification = true;
                        break;
                    }
                }
            }

            // The ghost is placed, one physics step runs, and it is placed again. The flag is then
            // cleared, so only collisions that set it during the second step count against this
            // part.
            gcScript.transform.position = cp.transform.position;
            gcScript.transform.rotation = cp.transform.rotation;
            f.pInd = cp.objID;

            yield return new WaitForFixedUpdate();

            gcScript.transform.position = cp.transform.position;
            gcScript.transform.rotation = cp.transform.rotation;

            focus.isGhostcubeColliding = false;

            yield return new WaitForFixedUpdate();

            // The bar grows linearly to a height of 411.75 after the last part. For example, with
            // 10 parts the height after the third is 0.3 * 411.75 = 123.525. The counter is a
            // float, so there is no integer division.
            g.verifProg.sizeDelta = new Vector2(g.verifProg.sizeDelta.x, (++tempCount / sLength) * 411.75f);

            // The part's local up, rotated into the world, must be within about 25.8 degrees of
            // world up.
            if (cp.mustBeUpright)
            {
                worked = Vector3.Dot(Vector3.up, cp.transform.rotation * cp.localUp) > 0.9f;
            }

            // For wheels, this replaces the result above. It adds the test that local right lies
            // along world X, in either direction.
            if (cp.partType.Contains(BuildPart.partTypes.wheel))
            {
                worked = Vector3.Dot(Vector3.up, cp.transform.rotation * cp.localUp) > 0.9f && Mathf.Abs(Vector3.Dot(Vector3.right, cp.transform.rotation * cp.localRight)) > 0.9f;
            }

            if (focus.isGhostcubeColliding)
            {
                verificationFailed = true;
                cp.failedVerification = true;
                ChatManager.chatManager.AddMessage(cp.name + " intersects another part.", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
            }

            if (!worked)
            {
                verificationFailed = true;
                cp.failedVerification = true;
                ChatManager.chatManager.AddMessage(cp.name + " is not upright.", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
            }

            cp.gameObject.SetActive(true);
        }

        // Mass tiers: a total mass above 10000 and up to 20000 needs rsMediumShips, above 20000
        // needs rsHeavyShips, and 10000 or less needs neither.
        if (garage.garageObj.totalMass > 10000 && garage.garageObj.totalMass <= 20000 && !QuestManager.qm.IsChallengeComplete(QuestManager.Challenge.rsMediumShips))
        {
            ChatManager.chatManager.AddMessage("Verification Failed: You have not researched Medium Airships!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
            verificationFailed = true;
        }

        if (garage.garageObj.totalMass > 20000 && !QuestManager.qm.IsChallengeComplete(QuestManager.Challenge.rsHeavyShips))
        {
            ChatManager.chatManager.AddMessage("Verification Failed: You have not researched Heavy Airships!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
            verificationFailed = true;
        }

        if (verificationFailed)
        {
            ChatManager.chatManager.AddMessage("Verification Failed", null, null, TMPro.FontStyles.Normal, false, false, null);
        }

        f.mm = focus.MenuMode.hud;

        f.mirrorMode = mirrorActive;
        if (mirrorActive)
        {
            f.ShowMirrorGhost();
        }

        gcScript.controlled = false;
        g.verificationMeter.SetActive(false);

        Time.fixedDeltaTime = fdt;
        Time.maximumDeltaTime = mdt;

        // On success, battle is entered only when mgb exists. On failure, failed parts are tinted
        // invalidMaterial and the rest ghostOn, and every failedVerification flag is cleared for
        // the next run.
        if (!verificationFailed)
        {
            if (mgb)
            {
                mgb.EnterBattle(scene);

                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }
        }
        else
        {
            if (mgb)
                mgb.VerificationFailed();

            foreach (var p in g.partsThatExist)
            {
                if (p.failedVerification)
                {
                    f.setMats(p.gameObject, f.invalidMaterial);
                }
                else
                {
                    f.setMats(p.gameObject, f.ghostOn);
                }

                p.failedVerification = false;
            }
        }
    }

    /// <summary>
    /// Checks a SaveData3 against server limits, unlocks, placement, connectivity and balance
    /// rules. It optionally tests overlap with real colliders, and sets the craft flags on lpm.
    /// Each failed rule posts a chat line and clears pass without stopping the remaining checks.
    /// vcc is called only when the coroutine reaches its end.
    /// </summary>
    public static IEnumerator IndependentVerification(SaveData3 save, lobbyPlayerManager lpm, bool allowBoats, bool allowLandships, BuildType buildType, VerficationCompleteCallback vcc)
    {
        bool pass = true;

        // These exits run before verifyingAirship is set, so they leave that flag alone and never
        // call vcc.
        if (save == null || save.objID == null || save.objID.Length == 0 || (!DMTeamManager.DMTM.GetMapData().captainInProgress && GMData.GMDataScript)) { yield break; }

        if (DMTeamManager.DMTM.verifyingAirship)
        {
            yield return new WaitWhile(() => DMTeamManager.DMTM.verifyingAirship);
        }

        // Over the part limit, the run stops with a message only, without calling vcc or taking
        // the flag.
        if (save.objID.Length > DMTeamManager.DMTM.serverInfo.maxPartCount)
        {
            ChatManager.chatManager.AddMessage(string.Format("Verification Failed: Ship has more than {0} parts.", DMTeamManager.DMTM.serverInfo.maxPartCount.ToString()), null, Color.red, TMPro.FontStyles.Normal, false, false, null);
            yield break;
        }
        // No yield falls between the wait ending and this assignment, so no other coroutine can
        // run in between.
        DMTeamManager.DMTM.verifyingAirship = true;

        buildPrefabs bpf = buildPrefabs.bpf;

        int sLen = save.objID.Length;
        Vector3[] saveRealPositions = new Vector3[sLen];
        Quaternion[] saveRealRotations = new Quaternion[sLen];

        GameObject[] buildParts = new GameObject[sLen];
        cubeProps[] allParts = new cubeProps[sLen];

        // Each ConnectionWeb allocates its full grid, and this one is destroyed at the end.
        ConnectionWeb connections = new ConnectionWeb();

        int totalFirepower = 0;
        float totalMass = 0;
        bool hasRespawnChamber = false;
        int totalLift = 0;
        int totalBuoyancy = 0;
        int controlStations = 0;
        int spotlights = 0;
        int flags = 0;
        int vehicles = 0;
        int wheels = 0;
        int landPropulsion = 0;
        int foundations = 0;

        bool hasBannedPart = false;

        bool overlapDetected = false;
        // && binds tighter than ||, so overlap runs on a server without GMData or on a client that
        // is not also the server.
        bool verifyOverlap = NetworkServer.active && !GMData.GMDataScript || NetworkClient.active && !NetworkServer.active;

        int instFrameCounter = 0;

        int fastTravelParts = 0;
        bool hasFortParts = false;
        bool hasNonFortParts = false;
        int teleporters = 0;

        Vector3 shift = Vector3.zero;

        var fdt = Time.fixedDeltaTime;
        var mdt = Time.maximumDeltaTime;

        // Only maximumDeltaTime is changed here; fixedDeltaTime is saved but left as it is.
        if (verifyOverlap)
        {
            Time.maximumDeltaTime = 10.0f; 
        }

        // Unlock checks apply only to the local player's own manager, and only in game mode 0.
        bool checkIfUnlocked = lpm.wasLocalPlayer && DMTeamManager.DMTM.serverInfo.gameMode == 0;

        int freeFP = 0;
        List<FPIncentive> incentives = new List<FPIncentive>();

        for (int i = 0; i < save.objID.Length; ++i)
        {
            // Without the overlap test, buildParts holds the prefab assets themselves, and their
            // transforms are left untouched because positioning happens only in the overlap
            // branch.
            var prefab = buildParts[i] = (!verifyOverlap) ? bpf.prefabs[save.objID[i]] : Object.Instantiate(bpf.prefabs[save.objID[i]]);
            // cubeProps is read from the same object as hitpoints, so every part prefab needs both
            // components.
            hitpoints p = prefab.GetComponent<hitpoints>();
            var cp = allParts[i] = p.GetComponent<cubeProps>();

            hasBannedPart |= cp.hideFromSelection;
            
            if (cp.controlStation)
            {
                controlStations++;
            }

            if (cp.isFastTravelPart)
            {
                fastTravelParts++;
            }

            // A part counts as a respawn chamber when its battlePF has a reconPod component.
            hasRespawnChamber |= allParts[i].battlePF.GetComponent<reconPod>();

            totalFirepower += cp.firepower;
            totalMass += cp.mass;
            // Integer division happens per part, so a balloon with thrust 25 adds 2 lift. Lift and
            // buoyancy are later compared directly with mass.
            totalLift += cp.isBalloon ? cp.thrust / 10 : 0;
            totalBuoyancy += cp.buoyancy / 10;
            spotlights += cp.partType.Contains(BuildPart.partTypes.light) ? 1 : 0;
            flags += cp.partType.Contains(BuildPart.partTypes.flag) ? 1 : 0;
            // Counts each occurrence of wheel in partType, so a part that lists it twice counts as
            // two wheels.
            wheels += cp.partType.Count(x => x == BuildPart.partTypes.wheel);
            landPropulsion += cp.partType.Contains(BuildPart.partTypes.landpropulsion) ? 1 : 0;
            hasFortParts |= cp.fortsOnly;
            hasNonFortParts |= !cp.allowedOnForts;
            teleporters += cp.teleporter ? 1 : 0;
            vehicles += cp.vehicle ? 1 : 0;

            // Each provider builds its incentive from the part's saved cardinal rotation.
            foreach (FPIProvider provider in cp.firepowerIncentives)
            {
                incentives.Add(provider.GetIncentive(GetCardinalRotation(save.rot[i])));
            }

            if (cp.partType.Contains(BuildPart.partTypes.foundation))
            {
                foundations++;

                // A misplaced foundation breaks out of the whole part loop. Later parts are then
                // never tallied, registered in the web or instantiated, so the connectivity check
                // also fails for them.
                if (save.posy[i] != 0)
                {
                    ChatManager.chatManager.AddMessage("Verification Failed: Foundation must be placed on the bottom of the hangar", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
                    pass = false;
                    break;
                }

            }

            if (checkIfUnlocked)
            {
                if (!QuestManager.qm.IsChallengeComplete(cp.unlocksWithChallenge))
                {
                    ChatManager.chatManager.AddMessage("Verification Failed: You have not unlocked " + cp.cubeName, null, Color.red, TMPro.FontStyles.Normal, false, false, null);
                    pass = false;
                }
                else
                {
                    foreach (var challenge in cp.extraUnlockChallenges)
                    {
                        if (!QuestManager.qm.IsChallengeComplete(challenge))
                        {
                            ChatManager.chatManager.AddMessage("You have not unlocked " + cp.name, null, Color.red, TMPro.FontStyles.Normal, false, false, null);
                            pass = false;
                            break;
                        }
                    }
                }
            }

            if (verifyOverlap)
            {
                prefab.transform.position = new Vector3(save.posx[i], save.posy[i], save.posz[i]) + shift;
                prefab.transform.rotation = GetCardinalRotation(save.rot[i]);
                // The lambda captures the local overlapDetected, so any collision reported on any
                // copy marks the whole build.
                cp.partCollidedCallback = (cubeProps c, Collider cc) =>
                {
                    overlapDetected = true;
                };

                instFrameCounter++;

                Collider[] cs = prefab.GetComponentsInChildren<Collider>();
                foreach (Collider c in cs)
                {
                    // Only trigger colliders stay enabled on each copy, moved to layer 13; every
                    // non-trigger collider is disabled.
                    if (c.isTrigger)
                    {
                        c.gameObject.layer = 13;
                    }
                    else
                    {
                        c.enabled = false;
                    }
                }

                // Instantiation yields once per 20 copies. For example, 50 parts yield after the
                // 20th and the 40th.
                if (instFrameCounter >= 20)
                {
                    yield return new WaitForFixedUpdate();
                    instFrameCounter = 0;
                }
            }

            saveRealRotations[i] = GetCardinalRotation(save.rot[i]);
            saveRealPositions[i] = new Vector3(save.posx[i], save.posy[i], save.posz[i]);

            // Every part that reaches this line is registered at its unshifted grid pose, which
            // the flood fill below queries.
            connections.RegisterPartIntoWeb(cp, saveRealPositions[i], saveRealRotations[i], i);

            if (cp.mustBeUpright)
            {
                if (!(Vector3.Dot(saveRealRotations[i] * cp.localUp, Vector3.up) > 0.9f))
                {
                    ChatManager.chatManager.AddMessage("Verification Failed: " + cp.cubeName + " is not upright.", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
                    pass = false;
                }
            }

            if (cp.partType.Contains(BuildPart.partTypes.wheel) && !(Mathf.Abs(Vector3.Dot(saveRealRotations[i] * cp.localRight, Vector3.right)) > 0.9f && Vector3.Dot(saveRealRotations[i] * cp.localUp, Vector3.up) > 0.9f))
            {
                ChatManager.chatManager.AddMessage("Verification Failed: " + cp.cubeName + " is not upright.", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
                pass = false;
            }
        }

        // Each incentive is valued against the full list, and the total is subtracted from
        // firepower before the firepower-against-mass rule.
        FPIncentive.IncentiveData incentiveData = new FPIncentive.IncentiveData() { incentives = incentives };
        foreach (FPIncentive incentive in incentives)
        {
            freeFP += incentive.GetIncentiveValue(incentiveData);
        }
        totalFirepower -= freeFP;

        if (verifyOverlap)
        {
            Time.fixedDeltaTime = fdt;
            Time.maximumDeltaTime = mdt;
        }

        // One fixed update passes while the copies exist, so their trigger contacts can fire the
        // callbacks before the copies are destroyed.
        yield return new WaitForFixedUpdate();

        if (verifyOverlap)
        {
            for (int i = 0; i < save.objID.Length; ++i)
            {
                Object.Destroy(buildParts[i]);
            }
        }

        // Flood fill from part 0. Each round queries neighbors of parts not yet expanded, and the
        // fill stops when a round adds nothing. It passes only when every part was reached. For
        // example, in a chain 0-1-2, round one adds 1, round two adds 2 and round three adds
        // nothing, so 3 equals 3 and the check passes.
        bool verificationPassed = false;

        HashSet<int> addedParts = new HashSet<int>();
        HashSet<int> neighborListedParts = new HashSet<int>();
        List<int> cpnl = new List<int>();

        addedParts.Add(0);
        int addcount = 1;
        int prevCount = 1;
        for (int i = 0; i < save.objID.Length; ++i)
        {

            // New neighbors are buffered in cpnl because a HashSet cannot be changed while foreach
            // is iterating it.
            foreach (int j in addedParts)
            {
                if (!neighborListedParts.Contains(j))
                {
                    // find all neighbors and add them to the added parts
                    foreach (int neighbor in connections.FindNeighbors(allParts[j], saveRealPositions[j], saveRealRotations[j]))
                    {
                        cpnl.Add(neighbor);
                    }
                    neighborListedParts.Add(j);
                }
            }

            foreach (int i2 in cpnl)
            {
                if (addedParts.Add(i2))
                {
                    addcount++;
                }
            }

            cpnl.Clear();

            // Each round that does not break adds at least one part, so n parts need at most n
            // rounds, which the outer loop allows. A single-part build passes with 1 equal to 1.
            if (addcount == prevCount)
            {
                verificationPassed = (addcount == save.objID.Length);
                break;
            }
            else
            {
                prevCount = addcount;
            }
        }

        // Ships reject fort-only parts, and fortresses need at least one teleporter; the upper
        // teleporter limit below applies to both build types.
        switch (buildType)
        {
            case BuildType.ship:
            {
                if (hasFortParts)
                {
                    ChatManager.chatManager.AddMessage("Verification Failed: A ship cannot use fort parts!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
                    pass = false;
                }

                break;
            } 
            case BuildType.fortress:
            {
                if (teleporters < 1)
                {
                    ChatManager.chatManager.AddMessage("Verification Failed: A fortress must have a single teleportation node!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
                    pass = false;
                }
                break;
            }
        }

        // Any fort-only part combined with any part not allowed on forts fails, whatever the build
        // type.
        if (hasFortParts && hasNonFortParts)
        {
            ChatManager.chatManager.AddMessage("Verification Failed: Forts cannot use non-fort parts!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
            pass = false;
        }

        if (vehicles > 6)
        {
            ChatManager.chatManager.AddMessage("Verification Failed: A ship can only carry 6 vehicles!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
            pass = false;
        }

        if (teleporters > 1)
        {
            ChatManager.chatManager.AddMessage("Verification Failed: A fortress can only have a single teleporter!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
            pass = false;
        }

        if (fastTravelParts > 6)
        {
            ChatManager.chatManager.AddMessage("Verification Failed: Too many fast travel parts!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
            pass = false;
        }

        if (!verificationPassed)
        {
            ChatManager.chatManager.AddMessage("Verification Failed: Ship is not in one piece!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
            pass = false;
        }

        if (overlapDetected)
        {
            ChatManager.chatManager.AddMessage("Verification Failed: Part overlap detected!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
            pass = false;
        }

        if (!hasRespawnChamber)
        {
            ChatManager.chatManager.AddMessage("Verification Failed: Ship has no respawn chambers!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
            pass = false;
        }

        if (flags > 1)
        {
            ChatManager.chatManager.AddMessage("Verification Failed: Ship has too many flags!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
            pass = false;
        }

        if (controlStations > 3)
        {
            ChatManager.chatManager.AddMessage("Verification Failed: Ship has too many control stations!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
            pass = false;
        }

        if (foundations > 0 && buildType == BuildType.ship)
        {
            ChatManager.chatManager.AddMessage("Verification Failed: A ship cannot have foundations!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
            pass = false;
        }

        if (hasBannedPart)
        {
            ChatManager.chatManager.AddMessage("Verification Failed: Ship has banned parts!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
            pass = false;
        }

        // Firepower is divided by 10 in integers before the comparison. For example, 5009
        // firepower against mass 500 gives 500 > 500, which passes.
        if (totalFirepower / 10 > totalMass)
        {
            ChatManager.chatManager.AddMessage("Verification Failed: Ship has more firepower than mass!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
            pass = false;
        }

        if (spotlights > 1)
        {
            ChatManager.chatManager.AddMessage("Verification Failed: Ship has more than 1 light!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
            pass = false;
        }

        if (wheels > 20)
        {
            ChatManager.chatManager.AddMessage("Verification Failed: Ship has more than 20 wheels!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
            pass = false;
        }

        // Lift and buoyancy are not checked at all when landships are allowed. With boats allowed,
        // the build fails only when both buoyancy and lift fall below mass, and then both messages
        // print. Without boats, lift alone must reach mass. Equality passes every one of these
        // tests.
        if (!allowLandships)
        {
            if (allowBoats)
            {
                if (totalBuoyancy < totalMass && totalLift < totalMass)
                {
                    if (totalBuoyancy < totalMass)
                    {
                        ChatManager.chatManager.AddMessage("Verification Failed: Ship has insufficient buoyancy!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
                    }
                    if (totalLift < totalMass)
                    {
                        ChatManager.chatManager.AddMessage("Verification Failed: Ship has insufficient lift!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
                    }
                    pass = false;
                }
            }
            else
            {
                if (totalLift < totalMass)
                {
                    ChatManager.chatManager.AddMessage("Verification Failed: Ship has insufficient lift!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
                    pass = false;
                }
            }
        }

        // The same mass tiers as the hangar check, using this save's own total mass.
        if (checkIfUnlocked)
        {
            if (totalMass > 10000 && totalMass <= 20000 && !QuestManager.qm.IsChallengeComplete(QuestManager.Challenge.rsMediumShips))
            {
                ChatManager.chatManager.AddMessage("Verification Failed: You have not researched Medium Airships!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
                pass = false;
            }

            if (totalMass > 20000 && !QuestManager.qm.IsChallengeComplete(QuestManager.Challenge.rsHeavyShips))
            {
                ChatManager.chatManager.AddMessage("Verification Failed: You have not researched Heavy Airships!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
                pass = false;
            }
        }

        // Ship runs set airship, waterCraft and landship. Fortress runs set the fort flags and
        // compare them with whatever ship flags an earlier ship run left on lpm.
        if (lpm)
        {
            switch (buildType)
            {
                case BuildType.ship:
                    // Strict > is used here, so a ship with lift exactly equal to mass passes the
                    // lift rule above yet gets airship false.
                    lpm.airship = totalLift > totalMass;
                    lpm.waterCraft = totalBuoyancy + totalLift > totalMass;
                    lpm.landship = landPropulsion > 0 || (!lpm.airship && !lpm.waterCraft);
                    break;
                case BuildType.fortress:
                    lpm.airfort = totalLift > totalMass;
                    lpm.landfort = foundations > 0;
                    lpm.waterfort = totalBuoyancy + totalLift > totalMass;

                    if (!lpm.airfort && !lpm.waterfort && foundations < 1)
                    {
                        ChatManager.chatManager.AddMessage("Verification Failed: A landfort must have at least one foundation.", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
                        pass = false;
                    }

                    if (lpm.waterfort && lpm.landship && !lpm.airship && !lpm.waterCraft)
                    {
                        ChatManager.chatManager.AddMessage("Verification Failed: A seafort cannot be used with a landship!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
                        pass = false;
                    }

                    if (lpm.landfort && !lpm.landship && !lpm.airship && lpm.waterCraft)
                    {
                        ChatManager.chatManager.AddMessage("Verification Failed: A landfort cannot be used with a watercraft!", null, Color.red, TMPro.FontStyles.Normal, false, false, null);
                        pass = false;
                    }

                    break;
            }
        }

        // The callback runs before the flag is released. verifyingAirship is cleared only on this
        // line, so later runs wait until a run that took the flag gets here.
        vcc?.Invoke(pass, save, lpm);
        Object.Destroy(connections);
        DMTeamManager.DMTM.verifyingAirship = false;
    }

    /// <summary>
    /// Does nothing on failure. On the server, a captain's ship is applied only when
    /// UpdateCaptainShip accepts it, and game mode 1 also marks selectedSiegeShip; a non-captain's
    /// ship is applied directly. A client sends the ship by command instead, and then hides the
    /// main menu when GMData exists.
    /// </summary>
    public static void DefaultVerificationResponse(bool success, SaveData3 save, lobbyPlayerManager lpm)
    {
        if (success)
        {
            if (lpm)
            {
                if (lpm.isServer)
                {
                    if (lpm.playerCaptainNum > -1 && lpm.IsCaptain())
                    {
                        if (DMTeamManager.DMTM.UpdateCaptainShip(lpm.playerTeamNum, lpm.playerCaptainNum, save))
                        {
                            lpm.SetShip(save);
                            lpm.RpcSendShip(save);

                            if (lpm.GetGameMode() == 1)
                            {
                                lpm.selectedSiegeShip = true;
                            }
                        }
                    }
                    else
                    {
                        lpm.SetShip(save);
                        lpm.RpcSendShip(save);
                    }
                }
                else
                {
                    // Uses the local playercontrol's command path when one exists; otherwise it
                    // falls back to the lobby manager's own command.
                    if (playercontrol.localPC)
                        playercontrol.localPC.cmds.CmdSendShip(save);
                    else
                        lpm.CmdSendShip(save);
                }

                if (lpm.isClient && GMData.GMDataScript)
                {
                    DMManager.mainMenu.allUIObjects.SetActive(false);
                    DMManager.mainMenu.gameObject.SetActive(false);
                }
            }
        }
    }

    // from file, no client interaction, built for general use
    public static GameObject AsyncFileToShip(SaveData3 save, Vector3 pos, Quaternion rot, commands cmds, int buildSpeed, int team = -1, bool ai = false)
    {
        // Server-side spawn. It totals mass, finds the centre of mass in grid space, registers the
        // web, shifts positions so the centre becomes the origin and builds a diagonal inertia
        // tensor. It then spawns the networked node and starts AddPartsToShip. The ship object is
        // returned at once, and its parts arrive over later frames.
        float totalMass = 0;
        Vector3 fromBuildCOM = Vector3.zero;
        // Starting at (1,1,1) adds a small constant to each inertia axis before the clamp.
        Vector3 moi = Vector3.one;

        int sLen = save.objID.Length;
        Vector3[] saveRealPositions = new Vector3[sLen];
        Quaternion[] saveRealRotations = new Quaternion[sLen];
        cubeProps[] allParts = new cubeProps[sLen];

        ConnectionWeb connections = new ConnectionWeb();

        int totalParts = 0;

        cubeProps cP;

        for (int i = 0; i < sLen; i++)
        {
            cP = allParts[i] = buildPrefabs.bpf.prefabs[save.objID[i]].GetComponent<cubeProps>();
            totalParts += cP.numberOfParts;

            totalMass += cP.mass;

            saveRealPositions[i] = new Vector3(save.posx[i], save.posy[i], save.posz[i]);
            saveRealRotations[i] = GetCardinalRotation(save.rot[i]);

            if (totalMass > 0)
            {
                // Same running weighted mean as SaveToDisplay, including each part's rotated
                // COMOffset.
                fromBuildCOM += (saveRealPositions[i] + saveRealRotations[i] * cP.COMOffset - fromBuildCOM) * (cP.mass / totalMass);
            }

            // The web is filled at the unshifted grid positions, so AddPartsToShip adds the centre
            // of mass back before querying it.
            connections.RegisterPartIntoWeb(cP, saveRealPositions[i], saveRealRotations[i], i);
        }

        // From here on, positions are relative to the centre of mass and become each part's local
        // position on the ship.
        for (int i = 0; i < sLen; i++)
        {
            saveRealPositions[i] -= fromBuildCOM;
        }


        for (int i = 0; i < sLen; i++)
        {
            cP = allParts[i];

            // crit acc
            Vector3 rotatedOffset = saveRealPositions[i] + saveRealRotations[i] * cP.COMOffset;
            // Point-mass diagonal terms only, such as Ixx = y*y + z*z, scaled by mass below. For
            // example, mass 10 at offset (2,0,1) contributes (10,50,40).
            Vector3 tempMOI = new Vector3(
                rotatedOffset.y * rotatedOffset.y + rotatedOffset.z * rotatedOffset.z,
                rotatedOffset.x * rotatedOffset.x + rotatedOffset.z * rotatedOffset.z,
                rotatedOffset.x * rotatedOffset.x + rotatedOffset.y * rotatedOffset.y);

            tempMOI *= cP.mass;

            moi += tempMOI;
        }

        // Each axis is raised to at least 200. For example, a single light part near the centre
        // ends up at (200,200,200).
        float minMoi = 200.0f;
        moi.x = Mathf.Clamp(moi.x, minMoi, float.PositiveInfinity);
        moi.y = Mathf.Clamp(moi.y, minMoi, float.PositiveInfinity);
        moi.z = Mathf.Clamp(moi.z, minMoi, float.PositiveInfinity);

        // The centre of mass is passed as zero because positions were already shifted onto it.
        GameObject newShip = createNodeDM(pos, rot, totalMass, Vector3.zero, moi, sLen, save, cmds, ai, team);
        shipManager ship = newShip.GetComponent<shipManager>();

        shipProps sProps = ship.sProps;

        sProps.buildInstructions.ai = ai;
        sProps.buildInstructions.save = save;

        ship.partCount = save.objID.Length;
        ship.sProps.parts = new shipPart[totalParts];
        ship.isAI = ai;
        ship.team = team;
        ship.spawnedOnTeam = team;
        // team indexes teamData here, so it must be a valid team index for this call.
        ship.spawnedInFaction = GMData.GMDataScript.teamData[team].clanID;
        ship.sProps.comOffsetFromBuild = fromBuildCOM;

        if (ai)
        {
            GameObject ap = Object.Instantiate(ship.autoCaptainModule, ship.transform);
            ship.aiBrain = ap.GetComponent<AutoPilot>();

            ap.transform.localPosition = Vector3.zero;
            ap.transform.localRotation = Quaternion.identity;
        }

        // The parts coroutine runs on the ship itself. If the ship is inactive, no parts are added
        // and only the web is destroyed.
        if (ship.gameObject.activeSelf)
            ship.StartCoroutine(AddPartsToShip(sLen, ship, allParts, saveRealPositions, saveRealRotations, save.savedWeaponGroups, cmds, team, ai, connections, fromBuildCOM, buildSpeed));
        else
        {
            Object.Destroy(connections);
            Debug.Log("Destroyed ship instantly");
        }

        return newShip;
    }

    /// <summary>
    /// Instantiates the battle prefab as a child at a local pose and fills in the part number,
    /// owner, registry slot, group and neighbors before invoking initialize, so initialize
    /// listeners see them set. partNum must be below the length of sProps.parts.
    /// </summary>
    public static shipPart AddPartToNodeDM(shipManager newShip, GameObject prefab, Vector3 pos, Quaternion rot, int[] neighbors, ushort partNum, int groupNum)
    {
        GameObject newPart = Object.Instantiate(prefab, newShip.transform);

        newPart.transform.localRotation = rot;
        newPart.transform.localPosition = pos;

        var newPartScript = newPart.GetComponent<shipPart>();

        newPartScript.partNum = partNum;
        newPartScript.sm = newShip;

        newShip.sProps.parts[partNum] = newPartScript;

        newPartScript.groupNum = groupNum;
        newPartScript.syncProps(newShip);

        newPartScript.props.neighbors = neighbors;

        newPartScript.initialize.Invoke();

        return newPartScript;
    }

    /// <summary>
    /// Registers a slave that already exists in the hierarchy, without instantiating anything. Its
    /// local centre of mass is zeroed after initialize runs.
    /// </summary>
    public static void AddSlavePartToNode(shipPart sp, shipManager newShip, ushort partNum, int groupNum)
    {
        sp.partNum = partNum;
        sp.sm = newShip;

        newShip.sProps.parts[partNum] = sp;

        sp.groupNum = groupNum;
        sp.syncProps(newShip);

        sp.initialize.Invoke();

        sp.localCenterOfMass = Vector3.zero;
    }

    public static GameObject createNodeDM(Vector3 pos, Quaternion rot, float mass, Vector3 com, Vector3 moi, int partCount, SaveData3 save, commands cmds, bool isAI, int team)
    {
        // The first spawn prefab is the ship node. It is spawned on the network before the client
        // RPC carrying the save is sent.
        GameObject newShip = Object.Instantiate(NetworkManager.singleton.spawnPrefabs[0], pos, rot);
        NetworkServer.Spawn(newShip);
        cmds.RpcBuildAirship(newShip, rot, pos, save, isAI, team);
        Rigidbody newRB = newShip.GetComponent<Rigidbody>();
        newRB.mass = mass;
        newRB.centerOfMass = com;
        newRB.inertiaTensor = moi;
        // The body stays kinematic through the build.
        newRB.isKinematic = true;

        return newShip;
    }

    /// <summary>
    /// Numbers slaves depth first from partsAdded, so each slave's own slaves follow it directly.
    /// newSlavesAdded counts all descendants. For example, slaves A (with child A1) and B, starting
    /// at 10, get A=10, A1=11, B=12 and a count of 3. partsAdded is a value parameter, so the
    /// caller's counter does not change.
    /// </summary>
    public static void AddSlaves(shipManager ship, shipPart sp, ushort partsAdded, int weaponGroup, out ushort newSlavesAdded)
    {
        newSlavesAdded = 0;

        if (sp.hasSlaves)
        {
            List<ushort> extraParts = new List<ushort>();

            int tempCount = 0;

            foreach (var slave in sp.slaves)
            {
                AddSlavePartToNode(slave, ship, partsAdded, slave.groupNum);

                // A non-standalone slave gets its parent as its only neighbor, and the parent's
                // list gains the slave below.
                if (!slave.standalone)
                {
                    extraParts.Add(partsAdded);
                    slave.props.neighbors = new int[] { sp.partNum };
                    tempCount++;
                }

                partsAdded++;
                newSlavesAdded++;

                ushort rr = 0;

                AddSlaves(ship, slave, partsAdded, weaponGroup, out rr);
                newSlavesAdded += rr;

                partsAdded += rr;
            }

            // Builds a new neighbor array: the old neighbors first, then the linked slaves in
            // slave order.
            if (tempCount > 0)
            {
                int neighborPos = sp.props.neighbors.Length;

                int[] finalNeighbors = new int[neighborPos + tempCount];

                for (int i = 0; i < neighborPos; i++)
                {
                    finalNeighbors[i] = sp.props.neighbors[i];
                }

                foreach (var p in extraParts)
                {
                    finalNeighbors[neighborPos] = p;
                    neighborPos++;
                }

                sp.props.neighbors = finalNeighbors;
            }

        }
    }

    /// <summary>
    /// Save parts take part numbers 0 to saveLength-1, and slaves are numbered from saveLength
    /// upward, so sProps.parts must hold the sum of numberOfParts. partsAdded counts slaves as well
    /// and drives frame throttling.
    /// </summary>
    public static IEnumerator AddPartsToShip(int saveLength, shipManager ship, cubeProps[] cps, Vector3[] partPositions, Quaternion[] partRotations, sbyte[] weaponGroups, commands cmds, int team, bool ai, ConnectionWeb web, Vector3 centerOfMass, int buildSpeed)
    {
        shipProps sProps = ship.sProps;

        ushort partsAdded = 0;
        ushort slaveIndex = (ushort)saveLength;
        // Starting at -buildSpeed makes the first iteration yield before any part. For example,
        // with buildSpeed 10 there is a yield at the start and then one each time 10 more parts,
        // slaves included, have been added.
        int lastBreak = -buildSpeed;

        int[] cost = new int[CargoParcel.allCargoDatas.acquireableCargoCount];

        for (ushort saveIndex = 0; saveIndex < saveLength; saveIndex++)
        {
            if (partsAdded - lastBreak >= buildSpeed)
            {
                lastBreak = partsAdded;
                yield return null;
            }

            // The centre of mass is added back to match the web's grid coordinates. checkExtents
            // therefore receives grid-space connection points.
            List<int> neighborList = web.FindNeighbors(cps[saveIndex], partPositions[saveIndex] + centerOfMass, partRotations[saveIndex], sProps);

            shipPart child = AddPartToNodeDM(ship, cps[saveIndex].battlePF, partPositions[saveIndex], partRotations[saveIndex], neighborList.ToArray(), saveIndex, weaponGroups[saveIndex]);
            // Cost is accumulated once per save part; slaves add nothing.
            cps[saveIndex].partCost.AddToTotal(cost, 1);

            ushort rr;

            // slaveIndex moves past this part's slaves so that the next part's slaves continue the
            // numbering.
            AddSlaves(ship, child, slaveIndex, weaponGroups[saveIndex], out rr);

            slaveIndex += rr;
            partsAdded += rr;

            partsAdded++;
        }

        // shipBaseCost and shipCost refer to this same array, so the deduction below appears in
        // both.
        ship.sProps.shipBaseCost = cost;

        // Deductions are applied per cargo index and floored at zero, for player ships that are
        // not fortresses.
        if (!ship.playerFortress && !ship.isAI)
        {
            // clamp cost
            for (int i = 0; i < cost.Length; i++)
            {
                cost[i] = Mathf.Clamp(cost[i] - buildPrefabs.bpf.GetCostDeduction((int)CargoItemExtensions.TransformIndexToCargo(i)), 0, int.MaxValue);
            }
        }

        // Only the server grants authority and searches for a pilot. A failed search has already
        // destroyed a non-fortress ship inside FindNewAirshipOwner.
        if (ship.isServer)
        {
            ship.GetComponent<NetworkIdentity>().localPlayerAuthority = true;
            if (!ship.pilot)
            {
                if (!FindNewAirshipOwner(ship, null))
                {
                    Debug.Log("Spawned ship and could not find pilot");
                }
            }
        }

        // FinalizeBuild runs after every part and cost is in place, and the web is released last.
        ship.sProps.shipCost = cost;

        ship.FinalizeBuild();
        Object.Destroy(web);
    }

    /// <summary>
    /// Picks the nearest player by squared distance among those whose connection observes the ship.
    /// Candidates come from the ship's cell, or from every player when there is no cell data. A
    /// player within 4250 units, or at any distance for a fortress, becomes pilot. Otherwise a
    /// non-fortress ship is destroyed and false returned, and a fortress without a player returns
    /// true with no pilot.
    /// </summary>
    public static bool FindNewAirshipOwner(shipManager sm, GameObject exceptThisPlayer)
    {
        playercontrol nearestPlayer = null;
        float distanceToNearestPlayer = float.MaxValue;
        float distance = 0;

        Vector2Int cellCoord = CellManager.cellManager.GetCellOfPosition(sm.transform.position);

        CellData cell = CellManager.cellManager.GetCellData(cellCoord);

        if (cell)
        {
            foreach (playercontrol player in cell.nearbyPlayers)
            {
                if (player && player.gameObject != exceptThisPlayer)
                {
                    distance = (player.transform.position - sm.transform.position).sqrMagnitude;

                    if (distance < distanceToNearestPlayer && sm.networkIdentity.observers.Contains(player.connectionToClient))
                    {
                        distanceToNearestPlayer = distance;
                        nearestPlayer = player;
                    }
                }
            }
        }
        else
        {
            foreach (playerHP player in GMData.GMDataScript.allPlayers)
            {
                if (player && player.gameObject != exceptThisPlayer)
                {
                    distance = (player.transform.position - sm.transform.position).sqrMagnitude;

                    if (distance < distanceToNearestPlayer && sm.networkIdentity.observers.Contains(player.connectionToClient))
                    {
                        distanceToNearestPlayer = distance;
                        nearestPlayer = player.pc;
                    }
                }
            }
        }

        // The distance is compared after the square root. For example, a squared distance of
        // 16,000,000 is 4000 units, which is within range.
        if (nearestPlayer && (Mathf.Sqrt(distanceToNearestPlayer) < 4250 | sm.playerFortress))
        {
            nearestPlayer.cmds.SetShipPilot(sm.gameObject, false);
            return true;
        }

        if (!sm.playerFortress) 
        {
            damageManager.DestroyShip(sm, true);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Client-side rebuild on an already spawned ship object. It repeats the mass, centre of mass
    /// and inertia steps of AsyncFileToShip, but writes the Rigidbody directly and turns off
    /// collision detection. It also passes null commands and team -1 to AddPartsToShip, while the
    /// team argument still picks the faction.
    /// </summary>
    public static GameObject BuildShipForClient(GameObject ship, Quaternion rot, Vector3 pos, SaveData3 save, bool ai, int buildSpeed, int team)
    {
        shipManager sm = ship.GetComponent<shipManager>();

        ship.transform.rotation = rot;
        ship.transform.position = pos;
        ship.GetComponent<syncPos>().netPosition = pos;

        float totalMass = 0;
        Vector3 fromBuildCOM = Vector3.zero;
        Vector3 moi = Vector3.one;

        int sLen = save.objID.Length;
        Vector3[] saveRealPositions = new Vector3[sLen];
        Quaternion[] saveRealRotations = new Quaternion[sLen];

        cubeProps[] allParts = new cubeProps[sLen];

        ConnectionWeb connections = new ConnectionWeb();

        int totalParts = 0;

        cubeProps cP;

        for (int i = 0; i < sLen; i++)
        {
            cP = allParts[i] = buildPrefabs.bpf.prefabs[save.objID[i]].GetComponent<cubeProps>();
            totalParts += cP.numberOfParts;

            Vector3 buildPosition = new Vector3(save.posx[i], save.posy[i], save.posz[i]);
            Quaternion buildRotation = GetCardinalRotation(save.rot[i]);

            totalMass += cP.mass;

            saveRealPositions[i] = buildPosition;
            saveRealRotations[i] = buildRotation;

            if (totalMass > 0)
            {
                fromBuildCOM += (buildPosition + buildRotation * cP.COMOffset - fromBuildCOM) * (cP.mass / totalMass);
            }

            // create neighbor structure 
            connections.RegisterPartIntoWeb(cP, saveRealPositions[i], saveRealRotations[i], i);
        }

        for (int i = 0; i < sLen; i++)
        {
            saveRealPositions[i] -= fromBuildCOM;
        }

        // All three components are overwritten before scaling on each pass, so nothing carries
        // over between parts.
        Vector3 tempMOI = Vector3.zero;

        for (int i = 0; i < sLen; i++)
        {
            cP = allParts[i];

            // crit acc
            Vector3 rotatedOffset = saveRealPositions[i] + saveRealRotations[i] * cP.COMOffset;
            tempMOI.x = rotatedOffset.y * rotatedOffset.y + rotatedOffset.z * rotatedOffset.z;
            tempMOI.y = rotatedOffset.x * rotatedOffset.x + rotatedOffset.z * rotatedOffset.z;
            tempMOI.z = rotatedOffset.x * rotatedOffset.x + rotatedOffset.y * rotatedOffset.y;
            tempMOI *= cP.mass;

            moi += tempMOI;

            allParts[i] = cP;
        }

        sm.sProps.comOffsetFromBuild = fromBuildCOM;

        float minMoi = 200.0f;
        moi.x = Mathf.Clamp(moi.x, minMoi, float.PositiveInfinity);
        moi.y = Mathf.Clamp(moi.y, minMoi, float.PositiveInfinity);
        moi.z = Mathf.Clamp(moi.z, minMoi, float.PositiveInfinity);

        Rigidbody rb = ship.GetComponent<Rigidbody>();

        rb.detectCollisions = false;
        rb.mass = totalMass;
        rb.centerOfMass = Vector3.zero;
        rb.inertiaTensor = moi;

        sm.partCount = save.objID.Length;

        shipProps sProps = sm.sProps;

        sProps.parts = new shipPart[totalParts];

        rb.isKinematic = true;

        sm.isAI = ai;
        sm.team = team;
        sm.spawnedOnTeam = team;
        sm.spawnedInFaction = GMData.GMDataScript.teamData[team].clanID;

        sProps.buildInstructions.ai = ai;
        sProps.buildInstructions.save = save;

        if (ai)
        {
            // add AI to pilot seat
            GameObject ap = Object.Instantiate(sm.autoCaptainModule, sm.transform);
            sm.aiBrain = ap.GetComponent<AutoPilot>();

            ap.transform.localPosition = Vector3.zero;
            ap.transform.localRotation = Quaternion.identity;
        }

        if (ship.gameObject.activeSelf)
            sm.StartCoroutine(AddPartsToShip(sLen, sm, allParts, saveRealPositions, saveRealRotations, save.savedWeaponGroups, null, -1, ai, connections, fromBuildCOM, buildSpeed));
        else
            Object.Destroy(connections);

        return ship;
    }

    /// <summary>
    /// Advances each alive part's challenge by one; null parts and parts with none are skipped.
    /// </summary>
    public static void AwardResearchShortcuts(shipPart[] parts)
    {
        foreach (var p in parts)
        {
            if (p && p.alive && p.reverseEngineeringChallenge != QuestManager.Challenge.none)
            {
                QuestManager.qm.AdvanceChallenge(p.reverseEngineeringChallenge, 1);
            }
        }
    }

    // Hangar Destruction

    public static int[] DismantleShip(shipManager sm, bool partialRefundDestroyedParts = true)
    {
        // Alive parts refund their full cost times the multiplier (3 for fortresses). Destroyed
        // parts, when partial refunds are on, add half of their summed cost, rounded down per
        // cargo index. For example, two destroyed parts costing 5 each add 10/2 = 5. Non-fortress
        // refunds then lose the per-index deduction, floored at zero.
        int[] cargo = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
        int[] funds = new int[CargoParcel.allCargoDatas.acquireableCargoCount];

        shipPart[] parts = sm.sProps.parts;

        int refundMultiplier = sm.playerFortress ? 3 : 1;

        foreach (var part in parts)
        {
            if (part && part.buildGO)
            {
                if (part.alive)
                {
                    part.buildGO.GetComponent<cubeProps>().partCost.AddToTotal(cargo, refundMultiplier);
                }
                else if (partialRefundDestroyedParts)
                {
                    part.buildGO.GetComponent<cubeProps>().partCost.AddToTotal(funds, refundMultiplier);
                }
            }
        }


        for (int i = 0; i < cargo.Length; i++)
        {
            cargo[i] += funds[i] / 2;
        }

        if (!sm.playerFortress)
        {
            for (int i = 0; i < cargo.Length; i++)
            {
                cargo[i] = Mathf.Clamp(cargo[i] - buildPrefabs.bpf.GetCostDeduction((int)CargoItemExtensions.TransformIndexToCargo(i)), 0, int.MaxValue);
            }
        }

        return cargo;
    }

    /// <summary>
    /// For every occupied slot on each cargo pad, unboxes the parcel into an item and a value
    /// through buildPrefabs and adds the value at that item's index. It also sums each parcel
    /// type's bonusInfluence.
    /// </summary>
    public static int[] CollectCargo(shipManager sm, out int bonusInfluence)
    {
        int[] collectVal = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
        bonusInfluence = 0;

        CargoParcel.CargoData cpd;

        foreach (CargoPad pad in sm.sProps.cargoPads)
        {
            for (int i = 0; i < pad.GetCapacity(); i++)
            {
                if (pad.SlotOccupied(i))
                {
                    CargoParcel cp = pad.GetCargoInSlot(i);
                    int unboxedItem;
                    int unboxedValue = buildPrefabs.bpf.UnboxParcel(cp.cargoType, out unboxedItem);
                    cpd = CargoParcel.allCargoDatas.cargoDatas[(int)cp.cargoType];
                    bonusInfluence += cpd.bonusInfluence;
                    collectVal[CargoItemExtensions.CargoToIndex((CargoParcel.CargoItem)unboxedItem)] += unboxedValue;
                }
            }
        }

        return collectVal;
    }
}
