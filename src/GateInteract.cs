/*
 * Hover and use handling for the return gate. The ZNetView found on this object or a parent
 * supplies the owner name through GateNames and the countdown text. A use by the local player
 * hands that same view to Net.RequestReturn.
 */
namespace TownPortal
{
    // The return gate's use capsule: names the gate and its time left, and sends the player back.
    public class GateInteract : UnityEngine.MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView _net;

        private void Awake()
        {
            _net = GetComponentInParent<ZNetView>();
        }

        public string GetHoverName()
        {
            string owner = _net != null && _net.IsValid() ? GateNames.FromDoor(_net.GetZDO()) : null;
            return owner != null ? owner + "'s return gate" : "Return gate";
        }

        public string GetHoverText()
        {
            return Localization.instance.Localize(GetHoverName() + " (" + PortalService.Countdown(_net) + ")"
                + "\n[<color=yellow><b>$KEY_Use</b></color>] Go back");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a plain press by the local player counts; holding the key, or a use by another
            // character, returns false and sends nothing.
            if (hold || user == null || user != Player.m_localPlayer)
            {
                return false;
            }
            Net.RequestReturn(_net);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
