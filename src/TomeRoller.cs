using UnityEngine;

namespace TownPortal
{
    // Rolls the tome into a chest once, on whoever owns it, then removes itself.
    public class TomeRoller : MonoBehaviour
    {
        private int _waits;

        private void Update()
        {
            var container = GetComponent<Container>();
            var net = container ? container.m_nview : null;
            if (container == null || net == null || !net.IsValid() || net.GetZDO() == null) { return; }

            if (!net.IsOwner())
            {
                // A client that does not own the chest gives up at once; the server waits a while for an owner, then gives up too.
                if (ZNet.instance != null && !ZNet.instance.IsServer()) { Destroy(this); return; }
                // The wait is counted in Update calls, so it lasts 600 frames whatever the frame
                // rate.
                if (++_waits > 600) { Destroy(this); }
                return;
            }

            // Stays on and retries every frame until TryRoll reports success.
            if (Loot.TryRoll(container)) { Destroy(this); }
        }
    }
}
