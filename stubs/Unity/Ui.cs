// Stand-in for the Unity engine's smaller namespaces: UnityEngine.Rendering (ShadowCastingMode),
// UnityEngine.UI (one placeholder type) and TextMesh Pro's text components (TMPro).
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off, On, TwoSided, ShadowsOnly
    }
}

namespace UnityEngine.UI
{
    // Only here so that `using UnityEngine.UI;` compiles.
    public class Image : MonoBehaviour
    {
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public virtual string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TextMeshPro : TMP_Text
    {
    }
}
