using UnityEngine;

namespace TownPortal
{
    /// <summary>
    /// Picks a ground spot near the player for the door, facing back toward them.
    /// </summary>
    internal static class Placement
    {
        /// <summary>
        /// Ground near the player with clearance for the door.
        /// </summary>
        public static bool TryFind(Player player, float radius, float yawOffset, out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero;
            rot = Quaternion.identity;
            Vector3 origin = player.transform.position;
            Vector3 fwd = player.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();

            float bestScore = float.MaxValue;
            bool have = false;
            Vector3 bestPos = origin;
            Quaternion bestRot = Quaternion.identity;

            // The nearest ground sample regardless of clearance, as a fallback below.
            bool haveAny = false;
            Vector3 anyPos = origin;
            Quaternion anyRot = Quaternion.identity;
            float bestAnyScore = float.MaxValue;

            // Rings from 1.6 units out to the clamped radius (2 to 16) in 0.8 steps, with 8
            // directions at 45 degrees each.
            float maxDist = Mathf.Clamp(radius, 2f, 16f);
            for (float d = 1.6f; d <= maxDist; d += 0.8f)
            {
                for (int k = 0; k < 8; k++)
                {
                    Vector3 dir = Quaternion.Euler(0f, k * 45f, 0f) * fwd;
                    Vector3 probe = origin + dir * d;
                    if (!TryGround(probe, origin.y, out var candidate)) continue;

                    var candidateRot = Facing(candidate, origin, yawOffset);
                    // The score prefers nearer rings first. Within a ring, the small per-direction
                    // step favours straight ahead: d 2.4 at k 2 scores 2.5.
                    float composite = d + k * 0.05f;
                    if (composite < bestAnyScore)
                    {
                        bestAnyScore = composite;
                        anyPos = candidate;
                        anyRot = candidateRot;
                        haveAny = true;
                    }
                    // A spot without clearance can still serve as the fallback, which is why it
                    // was recorded above before this check.
                    if (SolidOverlap(candidate, candidateRot)) continue;
                    if (composite < bestScore)
                    {
                        bestScore = composite;
                        bestPos = candidate;
                        bestRot = candidateRot;
                        have = true;
                    }
                }
            }
            if (have) { pos = bestPos; rot = bestRot; return true; }

            // Where there was ground anywhere around, the door takes it even without full clearance.
            if (haveAny) { pos = anyPos; rot = anyRot; return true; }

            // Nothing to stand on high up: the door goes in front of the caster at their own height.
            if (origin.y > 3000f)
            {
                pos = origin + fwd * 1.8f;
                pos.y = Rules.FloorNear(pos, origin.y);
                rot = Facing(pos, origin, yawOffset);
                return true;
            }

            // Otherwise take the terrain height in front of the caster when it is above the water.
            Vector3 front = origin + fwd * 2f;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs != null)
            {
                float gh = zs.GetGroundHeight(front);
                if (gh >= zs.m_waterLevel + 0.2f)
                {
                    pos = new Vector3(front.x, gh, front.z);
                    rot = Facing(pos, origin, yawOffset);
                    return true;
                }
            }

            // A caster at or below the water line gets no door; above it, the door goes in at their height.
            float water = zs != null ? zs.m_waterLevel : 30f;
            if (origin.y < water + 0.2f) return false;
            pos = front;
            pos.y = origin.y;
            rot = Facing(pos, origin, yawOffset);
            return true;
        }

        private static Quaternion Facing(Vector3 pos, Vector3 playerPos, float yawOffset)
        {
            Vector3 toPlayer = playerPos - pos;
            toPlayer.y = 0f;
            // Under 0.2 units horizontally the direction is undefined, so the door uses a fixed
            // facing.
            if (toPlayer.sqrMagnitude < 0.04f) toPlayer = Vector3.forward;
            return Quaternion.LookRotation(toPlayer.normalized, Vector3.up) * Quaternion.Euler(0f, yawOffset, 0f);
        }

        private static bool TryGround(Vector3 candidate, float playerY, out Vector3 pos)
        {
            pos = Vector3.zero;
            int mask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
            // High up, the probe starts just above the caster's feet and only looks a short way down.
            float up = playerY > 3000f ? 0.35f : 4f;
            float down = playerY > 3000f ? 3.5f : 16f;
            // The hit must be walkable (normal.y at least 0.45) and no more than 0.4 above the
            // caster's feet, so roofs and ledges overhead are rejected.
            if (Physics.Raycast(new Vector3(candidate.x, playerY + up, candidate.z), Vector3.down, out var hit, down, mask,
                    QueryTriggerInteraction.Ignore)
                && hit.normal.y >= 0.45f && hit.point.y <= playerY + 0.4f)
            {
                pos = hit.point;
            }
            else if (playerY > 3000f)
            {
                return false;
            }
            else
            {
                // No surface hit: fall back to the terrain's own ground height.
                if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(candidate, out float gh) || gh >= 3000f)
                    return false;
                pos = new Vector3(candidate.x, gh, candidate.z);
            }
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Every accepted spot must be at least 0.2 above the water level; 30 is used when no
            // zone system exists.
            return pos.y >= water + 0.2f;
        }

        private static bool SolidOverlap(Vector3 pos, Quaternion rot)
        {
            int mask = LayerMask.GetMask("static_solid", "piece");
            if (mask == 0) return false;
            // The box spans about 1.3 wide, 1.8 tall and 0.7 deep, centred 1.45 up, and turns with
            // the door.
            var center = pos + Vector3.up * 1.45f;
            return Physics.CheckBox(center, new Vector3(0.65f, 0.9f, 0.35f), rot, mask, QueryTriggerInteraction.Ignore);
        }
    }
}
