using System;
using System.Collections.Generic;
using UnityEngine;

public class ExpeditionMapData : MapData
{
    [Serializable]
    public class ShipSpawnLocation
    {
        public Vector2Int cell;
        public Vector3 subLocation;
        public bool safeForAir;
        public bool safeForBoats;
        public bool safeForLand;
        public DeployPointRandomizer linkedDeployPoint;
        [NonSerialized] public commands user;

        // World position of the spawn now: the cell's offset from the current cell (1024 m cells) plus the spot within it.
        public Vector3 GetGlobalPosition()
        {
            Vector2Int offset = CellManager.cellManager ? cell - CellManager.cellManager.currentCell : cell;
            return new Vector3(offset.x * 1024f, 0f, offset.y * 1024f) + subLocation;
        }
    }

    [Serializable]
    public class SpawnRegion
    {
        public string regionName;
        public string regionDescription;
        public List<ShipSpawnLocation> redployLocations = new List<ShipSpawnLocation>();

        // True when a location is free, takes one of the crew's craft, is not the installation's cell and has no unallied ship nearby.
        public bool SafeToSpawn(bool airship, bool landship, bool waterCraft, int team)
        {
            foreach (ShipSpawnLocation location in redployLocations)
            {
                if (location.user)
                {
                    continue;
                }
                if (!((airship & (location.safeForAir | location.safeForBoats | location.safeForLand)) || (landship & location.safeForLand) || (waterCraft & location.safeForBoats)))
                {
                    continue;
                }
                CellData cd = CellManager.cellManager ? CellManager.cellManager.GetCellData(location.cell) : null;
                if (cd && (cd.IsShipNearby(team) || (GMData.GMDataScript && GMData.GMDataScript.installationCell == cd)))
                {
                    continue;
                }
                return true;
            }
            return false;
        }
    }

    public List<ShipSpawnLocation> fortSpawnLocations = new List<ShipSpawnLocation>();
}
