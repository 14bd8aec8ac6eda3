using UnityEngine;
using TownPortal.Runic;

namespace TownPortal
{
    /// <summary>
    /// Stops arriving through a portal from punishing you. Two phases:
    ///
    /// 1. ANCHOR. Hold the player where they landed while the zone streams in, so a delayed
    ///    terrain-height read cannot catapult them upward.
    ///
    /// 2. SETTLE (totem only). Once the totem has loaded, the player is placed on its deck point,
    ///    and for a short while afterwards drift is corrected only when the character is in water
    ///    or clearly below the deck, so walking off the edge lets you fall normally.
    /// </summary>
    public class ArrivalGuard : MonoBehaviour
    {
        /// <summary>
        /// Arrival point and facing restored by the generic anchor; the y below 3000 decides
        /// whether an upward jump counts as a fault.
        /// </summary>
        Vector3 _pos;
        Quaternion _rot;
        float _correctAfter, _until;

        string _totemKey;
        bool _snapped;
        float _totemSeen = -1f;
        float _resnapUntil;
        int _resnaps;

        public void Arm(Vector3 pos, float yaw) { Arm(pos, yaw, null); }

        /// <summary>
        /// Re-arming resets all totem state, so one component can be reused for a new arrival. A
        /// null or empty key selects the generic anchor.
        /// </summary>
        public void Arm(Vector3 pos, float yaw, string totemKey)
        {
            _pos     = pos;
            _rot     = Quaternion.Euler(0f, yaw, 0f);
            // Example: armed at t=100, the anchor acts from 102.2 until 112, or until 130 with a
            // totem key.
            _correctAfter = Time.time + 2.2f;
            _until        = Time.time + 12f;
            _totemKey     = string.IsNullOrEmpty(totemKey) ? null : totemKey;
            _snapped      = false;
            _totemSeen    = -1f;
            _resnaps      = 0;

            if (_totemKey != null) _until = Time.time + 30f; // the totem may take a while to arrive
        }

        // ------------------------------------------------------------------ totem

        /// <summary>
        /// Waits for the totem to load, places the player on its deck once, then corrects
        /// falls below the deck for a short settle window.
        /// </summary>
        void TotemStep()
        {
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                Destroy(this);
                return;
            }

            // Never move a character that is teleporting.
            if (player.IsTeleporting()) return;

            if (!RunicApi.TryGetLoadedTotem(_totemKey, out var totem, out bool attached))
            {
                // Resetting here restarts the settle delay whenever the totem unloads again before
                // the snap.
                _totemSeen = -1f;
                return;
            }

            if (_totemSeen < 0f) _totemSeen = Time.time;
            float totemAge = Time.time - _totemSeen;

            if (!_snapped)
            {
                // Give the totem a beat to come online (shorter when it rides a vehicle), then
                // put the character on the deck point.
                if (totemAge < (attached ? 0.5f : 1.5f)) return;

                if (RunicApi.TryGetDeckPoint(_totemKey, out var deck))
                    Place(player, deck);

                // Marked snapped even when no deck point was returned, so the wait is never
                // repeated.
                _snapped      = true;
                _resnapUntil  = Time.time + 6f;
                return;
            }

            // Settle window is over, or we have corrected too many times: stop, so the player
            // keeps full control.
            if (Time.time > _resnapUntil || _resnaps >= 3) { Destroy(this); return; }

            var p = player.transform.position;
            var d = totem.position;

            // Horizontally we must still be near the totem; otherwise leave the player alone.
            float r2 = new Vector2(p.x - d.x, p.z - d.z).sqrMagnitude;
            // 20 m radius, compared squared to avoid a square root.
            if (r2 >= 20f * 20f) return;

            // Only correct when in water or genuinely below the arrival surface.
            if (player.InWater() || p.y < d.y - 1.5f)
            {
                if (RunicApi.TryGetDeckPoint(_totemKey, out var target))
                {
                    Place(player, target);
                    _resnaps++;
                }
            }
        }

        /// <summary>
        /// Both the transform and the rigidbody are moved and velocity cleared; moving only the
        /// transform lets physics carry the old position or momentum forward.
        /// </summary>
        static void Place(Player player, Vector3 point)
        {
            player.transform.position = point;
            if (player.m_body != null)
            {
                player.m_body.position       = point;
                player.m_body.linearVelocity = Vector3.zero;
            }
        }

        // ------------------------------------------------------------------ anchor

        void LateUpdate()
        {
            // The deadline applies to both the totem and the generic paths.
            if (Time.time > _until) { Destroy(this); return; }

            // Arrivals at a totem are handled separately instead of by the generic anchor below.
            if (_totemKey != null)
            {
                TotemStep();
                return;
            }

            // The first 2.2 s are left alone so the arrival itself settles before any drift
            // counts.
            if (Time.time < _correctAfter) return;

            var player = Player.m_localPlayer;
            if (player == null) return;

            var now = player.transform.position;
            // Moved from below y=3000 to above it.
            bool followedOntoIsland = now.y > 3000f && _pos.y < 3000f;
            // Launched upward well above the arrival point.
            bool blastedUpward = _pos.y < 3000f && now.y > _pos.y + 8f;

            // Only upward faults are corrected; falling or walking away is left to the player.
            if (followedOntoIsland || blastedUpward)
            {
                Place(player, _pos);
                player.transform.rotation = _rot;
            }
        }
    }
}
