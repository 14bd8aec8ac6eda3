using UnityEngine;

namespace TownPortal
{
    // Shows the target-found effect while a player is near, plays the
    // connected effect once, and fades the model's glow from dim to blue.
    public class PortalLook : MonoBehaviour
    {
        public EffectFade TargetFound;
        public EffectList Connected;
        public MeshRenderer Model;
        public Transform Proximity;
        public float Range = 5f;

        // Range keeps its value unless the portal supplies a positive one.
        public void Capture(TeleportWorld portal)
        {
            if (portal == null) return;
            TargetFound = portal.m_target_found;
            Connected = portal.m_connected;
            Model = portal.m_model;
            Proximity = portal.m_proximityRoot;
            if (portal.m_activationRange > 0f) Range = portal.m_activationRange;
        }

        private readonly Color _dim = new Color(0.05f, 0.14f, 0.32f);
        /// <summary>
        /// The factor 1.8 lifts the channels above 1, so the blue glows as HDR emission; for
        /// example 0.55 becomes 0.99 and 1 becomes 1.8.
        /// </summary>
        private readonly Color _blue = new Color(0.55f, 0.82f, 1f) * 1.8f;
        private float _alpha;
        private bool _burst;
        private GameObject[] _mist;

        private void Start()
        {
            // The flag stops the connected effect from playing more than once, even if Start is
            // called again.
            if (_burst || Connected == null) return;
            _burst = true;
            _mist = Connected.Create(transform.position, transform.rotation, transform, 1f);
            if (_mist == null) return;
            for (int i = 0; i < _mist.Length; i++)
            {
                GameObject child = _mist[i];
                if (child == null) continue;
                // Keeping world position while parenting lets the effects move with the portal and
                // be cleaned up along with it.
                child.transform.SetParent(transform, true);
                child.AddComponent<TintedMaterials>().Materials = PortalTint.Apply(child);
            }
        }

        private void OnDestroy()
        {
            // Effect objects that carry a ZNetView are removed through ZNetScene so that network
            // copies are destroyed too; the rest go through Unity's Destroy.
            if (_mist != null) for (int i = 0; i < _mist.Length; i++) { GameObject child = _mist[i]; if (child != null) { if (child.GetComponent<ZNetView>() != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(child); else Destroy(child); } }
        }

        private void Update()
        {
            // The glow reaches full brightness over one second.
            _alpha = Mathf.MoveTowards(_alpha, 1f, Time.deltaTime);
            if (Model != null)
                Model.material.SetColor("_EmissionColor", Color.Lerp(_dim, _blue, _alpha));

            if (TargetFound == null) return;
            // Distance is measured from the proximity root when one is set, and from the portal's
            // position otherwise.
            Player nearby = Player.GetClosestPlayer(Proximity != null ? Proximity.position : transform.position, Range);
            TargetFound.SetActive(nearby != null);
        }
    }
}
