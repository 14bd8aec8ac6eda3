using UnityEngine;

namespace TownPortal
{
    // A town portal door: shows its name and the time it has left, and is taken down by the server once it has expired.
    public class TownDoor : MonoBehaviour
    {
        private ZNetView _net;

        private void Awake()
        {
            _net = GetComponent<ZNetView>();
        }

        private void Start()
        {
            if (_net == null || !_net.IsValid()) { return; }
            PortalService.Watch(_net);
            // Expiry is checked here only once, when the door starts, and only the server removes
            // the door.
            if (ZNet.instance != null && ZNet.instance.IsServer() && PortalService.Expired(_net.GetZDO()))
            {
                ZNetScene.instance.Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            PortalService.Forget(_net);
        }

        public string HoverText() { return HoverName() + "\n" + PortalService.Countdown(_net); }

        public string HoverName()
        {
            // An invalid view and an unnamed door both fall back to "Town Portal".
            return (_net != null && _net.IsValid() ? GateNames.PinName(_net.GetZDO()) : null) ?? "Town Portal";
        }
    }
}
