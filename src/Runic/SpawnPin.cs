using UnityEngine;

namespace TownPortal.Runic
{
    /// <summary>
    ///     Shows the spawn point on the map: exactly while the totem is loaded, otherwise where it
    ///     was last known or where the server says it is. Removed when it is no longer wanted.
    /// </summary>
    internal static class SpawnPin
    {
        internal const string Label = "Your spawn point";

        /// <summary>
        /// Seconds between local checks; the big map asks the server at most every ServerEvery
        /// seconds, and never within MinServerGap of the last ask.
        /// </summary>
        private const float LocalEvery = 2f;
        private const float ServerEvery = 10f;
        private const float MinServerGap = 3f;

        private static Minimap.PinData _pin;
        private static float _nextLocal;
        private static float _nextServer;
        private static bool _asking;

        // Tracked across calls so opening the big map asks the server straight away instead of
        // waiting for the next periodic refresh.
        private static bool _wasLarge;

        // Remembers whether the totem had been loaded, so going out of range asks the server
        // one last time instead of leaving the last position guess on the map.
        private static bool _wasLoaded;

        // Ask once for each character as soon as possible.
        private static bool _askedThisSession;
        private static Player _player;

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // A character change resets per-character state, so the new character gets its own
            // first lookup.
            if (player != _player)
            {
                _player = player;
                _askedThisSession = false;
                _wasLoaded = false;
            }

            // Any missing game system, or the pin being unwanted, removes the pin; _wasLarge is
            // reset so the next map opening counts as fresh.
            if (player == null || Minimap.instance == null || ZNet.instance == null || !Wanted())
            {
                Remove();
                _wasLarge = false;
                return;
            }

            float now = Time.unscaledTime;
            bool large = Minimap.instance.m_mode == Minimap.MapMode.Large;
            bool justOpenedLarge = large && !_wasLarge;
            _wasLarge = large;

            if (now >= _nextLocal)
            {
                _nextLocal = now + LocalEvery;

                string key = SpawnRecord.CurrentKey;
                // The key is compared again and ownership checked, so a stale dictionary entry or
                // another player's totem with the same key is never shown.
                if (SpawnTotem.Loaded.TryGetValue(key, out SpawnTotem totem) &&
                    totem != null && totem.IsValid && totem.GetKey() == key && totem.IsMine())
                {
                    _wasLoaded = true;
                    Vector3 exact = totem.RawSpawnPoint;
                    // Keep the cached position current while the totem is loaded.
                    if (!SpawnRecord.HasLastKnownPosition ||
                        (SpawnRecord.LastKnownPosition - exact).sqrMagnitude > 1f)
                        SpawnRecord.UpdatePosition(exact);
                    Place(exact);
                }
                else
                {
                    if (_wasLoaded)
                    {
                        // The area was just unloaded. The totem may have moved a long way
                        // while out of range, so ask where it really is.
                        _wasLoaded = false;
                        // Forced, so MinServerGap cannot suppress this last ask; _asking can still
                        // block it.
                        Ask(now, true);
                    }

                    if (SpawnRecord.HasLastKnownPosition)
                        Place(SpawnRecord.LastKnownPosition);

                    if (!_askedThisSession)
                        Ask(now, false);

                    if (justOpenedLarge) Ask(now, false);
                    else if (large && now >= _nextServer) Ask(now, false);
                }
            }
            else if (justOpenedLarge && !_wasLoaded)
            {
                Ask(now, false);
            }

            // Re-check at the end of Tick(), after Ask() and Place(), so a disable made by a
            // callback never leaves a stale pin on the map.
            if (!Wanted()) Remove();
        }

        private static bool Wanted()
        {
            return RunicMod.Active && SpawnRecord.Has &&
                   (Plugin.ShowSpawnPointPin == null || Plugin.ShowSpawnPointPin.Value);
        }

        private static void Ask(float now, bool force)
        {
            // At most one lookup is in flight at a time; the callback always clears this, either
            // from the answer or from the timeout.
            if (_asking) return;
            if (!force && now - _lastServer < MinServerGap) return;
            if (ZRoutedRpc.instance == null) return;
            _asking = true;
            _askedThisSession = true;
            _lastServer = now;
            _nextServer = now + ServerEvery;
            RunicApi.RequestSpawnPointInfo((found, pos, key, id, onVehicle) =>
            {
                _asking = false;
                // A not-found answer while still wanted leaves the pin as it is; the record was
                // already cleared by RequestSpawnPointInfo, so the next Wanted() check removes it.
                if (found && Wanted()) Place(pos);
                else if (!Wanted()) Remove();
            });
        }

        /// <summary>
        /// Starts far in the past, so the very first Ask is not held back by MinServerGap.
        /// </summary>
        private static float _lastServer = -100f;

        private static void Place(Vector3 pos)
        {
            if (Minimap.instance == null) return;
            // The map can drop pins on its own, such as on a world reload, so a reference that is
            // no longer in its list is discarded.
            if (_pin != null && !Minimap.instance.m_pins.Contains(_pin)) _pin = null;
            if (_pin == null)
                _pin = Minimap.instance.AddPin(pos, Minimap.PinType.Bed, Label, false, false);
            else
                _pin.m_pos = pos;
        }

        private static void Remove()
        {
            if (_pin == null) return;
            if (Minimap.instance != null) Minimap.instance.RemovePin(_pin);
            _pin = null;
        }
    }
}
