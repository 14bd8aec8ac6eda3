using BepInEx.Configuration;
using UnityEngine;

namespace TownPortal
{
    // Everywhere the mod asks "are portals allowed here, and if not, why".
    internal static class Rules
    {
        /// <summary>
        /// deny stays null whenever this returns true. Without a ZoneSystem, portals count as
        /// allowed.
        /// </summary>
        public static bool PortalsAllowed(out string deny)
        {
            deny = null;
            var zs = ZoneSystem.instance;
            if (zs == null) return true;

            if (zs.GetGlobalKey(GlobalKeys.NoPortals))
            {
                deny = "Portals are sealed in this world.";
                return false;
            }

            // The boss rule only blocks while some loaded character is a boss.
            if (zs.GetGlobalKey(GlobalKeys.NoBossPortals) && BossIsLoaded())
            {
                deny = "Portals are sealed while a boss is near.";
                return false;
            }
            return true;
        }

        public static bool CanPass(Player player, out string deny)
        {
            // A world-rule refusal keeps the deny text that PortalsAllowed set.
            if (!PortalsAllowed(out deny)) return false;

            var teleportAll = ZoneSystem.instance != null &&
                          ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);
            // The teleport-all world key is passed to the player's own check; a null player skips
            // that check.
            if (player != null && !player.IsTeleportable(teleportAll))
            {
                deny = "$msg_noteleport";
                return false;
            }
            return true;
        }

        // Where to arrive: the bed, or the world start.
        public static Vector3 Destination(Player player, out bool worldStart)
        {
            worldStart = false;
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile != null && profile.HaveCustomSpawnPoint())
            {
                var bed = profile.GetCustomSpawnPoint();
                // A zero spawn point counts as no bed. A bed inside a dungeon is moved out to the
                // overworld below it.
                if (bed != Vector3.zero) return OutsideDungeon(bed);
            }

            worldStart = true;
            return WorldStart();
        }

        public static Vector3 WorldStart()
        {
            ZoneSystem.LocationInstance start;
            if (ZoneSystem.instance != null &&
                ZoneSystem.instance.FindClosestLocation("StartTemple",
                    Vector3.zero, out start))
            {
                var at = start.m_position;
                at.y = OverworldFloor(at);
                return at;
            }
            // Used only when the start temple location cannot be found.
            return new Vector3(0f, 40f, 0f);
        }

        // Dungeon interiors sit 5000 units above the overworld at the same
        // spot, so coming back out is mostly a subtraction.
        public static bool Interior(Vector3 pos) => pos.y > 3000f;

        public static Vector3 OutsideDungeon(Vector3 pos)
        {
            if (!Interior(pos)) return pos;
            var out_ = pos;
            // Example: an interior spot at y 5032 becomes 32, then snaps to the real ground there.
            out_.y -= 5000f;
            out_.y = OverworldFloor(out_);
            return out_;
        }

        // A floor for places that have none, which is indoors. Only hits close
        // to hintY count.
        public static float FloorNear(Vector3 pos, float hintY)
        {
            // Indoors, a short ray runs from 0.25 above hintY down 4 units, and a hit gives a
            // floor 0.15 higher. With no hit, hintY stands.
            if (Interior(pos) || hintY > 3000f)
            {
                var mask = LayerMask.GetMask("static_solid", "piece", "Default");
                if (Physics.Raycast(
                        new Vector3(pos.x, hintY + 0.25f, pos.z),
                        Vector3.down, out var hit, 4f, mask,
                        QueryTriggerInteraction.Ignore) &&
                    hit.point.y <= hintY + 0.35f)
                {
                    return hit.point.y + 0.15f;
                }
                return hintY;
            }
            return StandHeight(pos, hintY);
        }

        // Top of the ground at pos, from above the world.
        public static float OverworldFloor(Vector3 pos)
        {
            var mask = LayerMask.GetMask("terrain", "Default", "piece", "static_solid");
            // The ray runs from 2500 down to -100. Hits at interior height, and faces with
            // normal.y at or below 0.35 (steeper than about 70°), are rejected.
            if (Physics.Raycast(new Vector3(pos.x, 2500f, pos.z), Vector3.down,
                out var hit, 2600f, mask, QueryTriggerInteraction.Ignore) &&
                hit.point.y < 3000f && hit.normal.y > 0.35f)
            {
                return hit.point.y;
            }

            if (ZoneSystem.instance != null)
            {
                var ground = ZoneSystem.instance.GetGroundHeight(
                    new Vector3(pos.x, 0f, pos.z));
                if (ground < 3000f) return ground;
            }
            // Last resort: keep an overworld y, otherwise use 30.
            return pos.y < 3000f ? pos.y : 30f;
        }

        // Top of the walking surface at pos, roofs included. Only what is
        // close below hintY counts.
        public static float StandHeight(Vector3 pos, float hintY)
        {
            var mask = LayerMask.GetMask("terrain", "Default", "piece", "static_solid");
            // Example: hintY 10 casts from 10.6 down to 9.0. A floor at 9.8 gives 10.2, and a hit
            // above 10.15 is ignored.
            if (Physics.Raycast(new Vector3(pos.x, hintY + 0.6f, pos.z), Vector3.down,
                out var hit, 1.6f, mask, QueryTriggerInteraction.Ignore) &&
                hit.point.y <= hintY + 0.15f)
            {
                return hit.point.y + 0.4f;
            }
            return hintY + 0.4f;
        }

        public static float Ground(Vector3 pos)
        {
            var mask = LayerMask.GetMask("terrain", "Default");
            // Only terrain and Default layers count, so building pieces are looked through. The
            // ray reaches 30 below pos.
            if (Physics.Raycast(pos + Vector3.up * 50f, Vector3.down, out var hit, 80f,
                mask)) return hit.point.y;
            if (ZoneSystem.instance != null)
                return ZoneSystem.instance.GetGroundHeight(pos);
            return pos.y;
        }

        private static bool BossIsLoaded()
        {
            var all = Character.GetAllCharacters();
            for (var i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (c != null && c.IsBoss()) return true;
            }
            return false;
        }
    }
}
