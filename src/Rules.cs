using UnityEngine;

namespace TownPortal
{
    // World rules for portal travel, and the ground heights a traveller is set down on.
    internal static class Rules
    {
        public static bool PortalsAllowed(out string deny)
        {
            deny = null;
            var zone = ZoneSystem.instance;
            // Without a zone system there are no world keys to read, so travel is allowed.
            if (zone == null) { return true; }

            if (zone.GetGlobalKey(GlobalKeys.NoPortals))
            {
                deny = "Portals are sealed in this world.";
                return false;
            }
            // Only characters loaded right now are checked for bosses.
            if (zone.GetGlobalKey(GlobalKeys.NoBossPortals) && BossIsLoaded())
            {
                deny = "Portals are sealed while a boss is near.";
                return false;
            }
            return true;
        }

        // Everything that has to agree before a player may travel.
        public static bool CanPass(Player player, out string deny)
        {
            if (!PortalsAllowed(out deny)) { return false; }

            var zone = ZoneSystem.instance;
            var teleportAll = zone != null && zone.GetGlobalKey(GlobalKeys.TeleportAll);

            // A null player skips the teleportable check; deny is still null here, as
            // PortalsAllowed left it.
            if (player != null && !player.IsTeleportable(teleportAll))
            {
                deny = "$msg_noteleport";
                return false;
            }
            return true;
        }

        // Where a player ends up: their custom spawn point, brought out of any dungeon, or else the world's start.
        public static Vector3 Destination(Player player, out bool worldStart)
        {
            worldStart = false;
            var game = Game.instance;
            var profile = game != null ? game.GetPlayerProfile() : null;
            if (profile != null && profile.HaveCustomSpawnPoint())
            {
                var spawn = profile.GetCustomSpawnPoint();
                // A zero spawn point is treated as unset and falls through to the world start.
                if (spawn != Vector3.zero) { return OutsideDungeon(spawn); }
            }
            worldStart = true;
            return WorldStart();
        }

        // The start temple, set on the ground, or a fixed point where the world has none.
        public static Vector3 WorldStart()
        {
            var zone = ZoneSystem.instance;
            if (zone != null && zone.FindClosestLocation("StartTemple", Vector3.zero, out var location))
            {
                var position = location.m_position;
                position.y = OverworldFloor(position);
                return position;
            }
            return new Vector3(0f, 40f, 0f);
        }

        public static bool Interior(Vector3 pos) { return pos.y > 3000f; }

        // A dungeon interior hangs high above its entrance: bring the point down and onto the overworld's ground.
        public static Vector3 OutsideDungeon(Vector3 pos)
        {
            if (!Interior(pos)) { return pos; }
            var outside = pos;
            // The shift matters only for OverworldFloor's last fallback, which keeps a height
            // under 3000: 5030 becomes 30.
            outside.y -= 5000f;
            outside.y = OverworldFloor(outside);
            return outside;
        }

        // A floor just below the given height: inside a dungeon only one close by, outside through StandHeight.
        public static float FloorNear(Vector3 pos, float hintY)
        {
            if (Interior(pos) || hintY > 3000f)
            {
                var mask = LayerMask.GetMask("static_solid", "piece", "Default");
                // The ray runs from 0.25 above the hint down to 3.75 below it; with no hit the
                // hint itself is kept.
                if (Physics.Raycast(new Vector3(pos.x, hintY + 0.25f, pos.z), Vector3.down, out var hit, 4f, mask, QueryTriggerInteraction.Ignore) && hit.point.y <= hintY + 0.35f)
                {
                    return hit.point.y + 0.15f;
                }
                return hintY;
            }
            return StandHeight(pos, hintY);
        }

        // The overworld's walkable surface under a point, falling back to the terrain height.
        public static float OverworldFloor(Vector3 pos)
        {
            var mask = LayerMask.GetMask("terrain", "Default", "piece", "static_solid");
            // Cast from 2500 down to -100; hits with normal.y at 0.35 or less, slopes steeper than
            // about 70 degrees, are passed over for the terrain height.
            if (Physics.Raycast(new Vector3(pos.x, 2500f, pos.z), Vector3.down, out var hit, 2600f, mask, QueryTriggerInteraction.Ignore) && hit.point.y < 3000f && hit.normal.y > 0.35f)
            {
                return hit.point.y;
            }
            if (ZoneSystem.instance != null)
            {
                var height = ZoneSystem.instance.GetGroundHeight(new Vector3(pos.x, 0f, pos.z));
                // Heights of 3000 or more would count as interior, so they are refused.
                if (height < 3000f) { return height; }
            }
            return pos.y < 3000f ? pos.y : 30f;
        }

        // A height to stand at, a little above whatever lies just under the given height.
        public static float StandHeight(Vector3 pos, float hintY)
        {
            var mask = LayerMask.GetMask("terrain", "Default", "piece", "static_solid");
            // Example: a hint of 10 casts from 10.6 down to 9.0, accepts ground up to 10.15 and
            // stands 0.4 above it.
            if (Physics.Raycast(new Vector3(pos.x, hintY + 0.6f, pos.z), Vector3.down, out var hit, 1.6f, mask, QueryTriggerInteraction.Ignore) && hit.point.y <= hintY + 0.15f)
            {
                return hit.point.y + 0.4f;
            }
            return hintY + 0.4f;
        }

        // Ground as terrain and default colliders give it, else the terrain height.
        public static float Ground(Vector3 pos)
        {
            var mask = LayerMask.GetMask("terrain", "Default");
            // Casts from 50 above pos down to 30 below it.
            if (Physics.Raycast(pos + Vector3.up * 50f, Vector3.down, out var hit, 80f, mask)) { return hit.point.y; }
            if (ZoneSystem.instance != null) { return ZoneSystem.instance.GetGroundHeight(pos); }

            return pos.y;
        }

        private static bool BossIsLoaded()
        {
            var all = Character.GetAllCharacters();
            for (var i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (c != null && c.IsBoss()) { return true; }
            }
            return false;
        }
    }
}
