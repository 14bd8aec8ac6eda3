using UnityEngine;

namespace TownPortal
{
    // Each tome rolls its own loot once the peer holding it owns its zdo.
    public class TomeRoller : MonoBehaviour
    {
        /// <summary>
        /// Frames the server has waited without owning the zdo.
        /// </summary>
        private int _waits;

        private void Update()
        {
            var container = GetComponent<Container>();
            var net = container != null ? container.m_nview : null;
            if (container == null || net == null || !net.IsValid() ||
                net.GetZDO() == null) return;

            if (!net.IsOwner())
            {
                // A client that does not own the tome leaves the roll to the
                // owner; the server waits a while for ownership.
                if (ZNet.instance != null && !ZNet.instance.IsServer())
                {
                    Destroy(this);
                    return;
                }
                // After 600 frames without ownership the server gives up, and this component no
                // longer rolls.
                if (++_waits > 600)
                {
                    Destroy(this);
                }
                return;
            }

            // Stays until Loot.TryRoll reports success, and retries every frame until then.
            if (Loot.TryRoll(container)) Destroy(this);
        }
    }
}
