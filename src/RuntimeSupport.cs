using System;
using System.Collections.Generic;
using UnityEngine;

namespace ChunkLoader
{
    // ------------------------------------------------------------------
    //  The registry's and the patches' way into the game (server side)
    // ------------------------------------------------------------------

    internal static class RuntimeSupport
    {
        // Reused by CollectLoadedObjects, which runs every frame.
        private static readonly HashSet<ZDO> _listed = new HashSet<ZDO>();

        public static Vector2i GetZone(Vector3 point)
        {
            return ZoneSystem.GetZone(point);
        }

        public static void FindZoneObjects(ZDOMan man, Vector2i zone, List<ZDO> result)
        {
            man.FindObjects(zone, result);
        }

        public static bool OwnerIsNearby(Vector3 point, long owner)
        {
            // An owner who has left has no peer. A connected one is nearby while the point's zone
            // lies within the area that its own game simulates around its reference position.
            ZNetPeer peer = ZNet.instance.GetPeer(owner);
            if (peer == null)
                return false;
            Vector2i zone = GetZone(point);
            Vector2i peerZone = GetZone(peer.m_refPos);
            int area = ZoneSystem.instance.m_activeArea;
            return Math.Abs(zone.x - peerZone.x) <= area && Math.Abs(zone.y - peerZone.y) <= area;
        }

        public static void CollectLoadedObjects(List<ZDO> objects, IReadOnlyList<Vector2i> zones, List<ZDO> tmp)
        {
            // The objects already listed are skipped, so no ZDO is created or kept twice.
            _listed.Clear();
            _listed.UnionWith(objects);
            foreach (Vector2i zone in zones)
            {
                tmp.Clear();
                FindZoneObjects(ZDOMan.instance, zone, tmp);
                foreach (ZDO zdo in tmp)
                {
                    if (_listed.Add(zdo))
                        objects.Add(zdo);
                }
            }
            tmp.Clear();
            _listed.Clear();
        }
    }
}
