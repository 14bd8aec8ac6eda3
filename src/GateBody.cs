using UnityEngine;

namespace TownPortal
{
    // The return gate: kept and expired the way TownDoor keeps a door, and showing its owner's name
    // above it to a player close by.
    public class GateBody : MonoBehaviour
    {
        private const float NameRange = 10f;
        private ZNetView _net;
        private TMPro.TMP_Text _label;

        private void Awake()
        {
            _net = GetComponent<ZNetView>();
        }

        private void Start()
        {
            if (_net == null || !_net.IsValid())
            {
                return;
            }
            PortalService.Watch(_net);
            // Only the server removes a gate that had already expired when it loaded.
            if (ZNet.instance != null && ZNet.instance.IsServer() && PortalService.Expired(_net.GetZDO()))
            {
                ZNetScene.instance.Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            PortalService.Forget(_net);
        }

        private void Update()
        {
            string owner = _net != null && _net.IsValid() ? GateNames.FromDoor(_net.GetZDO()) : null;
            Player player = Player.m_localPlayer;
            bool show = owner != null && Plugin.ShowGateNames.Value && player != null
                && Vector3.Distance(player.transform.position, transform.position) < NameRange;
            if (_label == null)
            {
                if (!show)
                {
                    return;
                }
                GameObject holder = new GameObject("OwnerName");
                holder.transform.SetParent(transform, false);
                holder.transform.localPosition = new Vector3(0f, 2.1f, 0f);
                _label = holder.AddComponent<TMPro.TextMeshPro>();
            }
            _label.text = owner ?? "";
            _label.gameObject.SetActive(show);
        }
    }
}
