using System.Collections.Generic;
using UnityEngine;

namespace TownPortal
{
    public static class PortalTint
    {
        /// <summary>
        /// Deep and Pale are the two ends of the blue range; how grey the source colour is picks
        /// the point between them.
        /// </summary>
        private static readonly Color Deep = new Color(0.30f, 0.62f, 1.00f);
        private static readonly Color Pale = new Color(0.75f, 0.90f, 1.00f);

        /// <summary>
        /// Tints lights, particle colour modules and particle renderer materials under root,
        /// inactive children included. Reading renderer.materials creates per-renderer material
        /// instances. Those instances are returned so the caller can destroy them, for example
        /// through TintedMaterials.
        /// </summary>
        public static List<Material> Apply(GameObject root)
        {
            var made = new List<Material>();
            // A null root gives an empty list, never null.
            if (root == null) return made;

            foreach (var light in root.GetComponentsInChildren<Light>(true))
                light.color = Blue(light.color);

            foreach (var particles in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Particle modules are proxy structs, so assigning through the local copy changes
                // the live system.
                var main = particles.main;
                main.startColor = Blue(main.startColor);

                var life = particles.colorOverLifetime;
                life.color = Blue(life.color);

                var speed = particles.colorBySpeed;
                speed.color = Blue(speed.color);

                var trails = particles.trails;
                trails.colorOverLifetime = Blue(trails.colorOverLifetime);
                trails.colorOverTrail = Blue(trails.colorOverTrail);

                var data = particles.customData;
                if (data.enabled)
                {
                    TintCustomData(data, ParticleSystemCustomData.Custom1);
                    TintCustomData(data, ParticleSystemCustomData.Custom2);
                }
            }

            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer)
                {
                    var mats = renderer.materials;
                    for (var i = 0; i < mats.Length; i++)
                    {
                        var mat = mats[i];
                        if (mat == null) continue;
                        made.Add(mat);
                        TintProperty(mat, "_Color");
                        TintProperty(mat, "_TintColor");
                        TintProperty(mat, "_EmissionColor");
                        TintProperty(mat, "_EmisColor");
                        TintProperty(mat, "_EmissiveColor");
                    }
                    // The tinted array has to be assigned back for the renderer to use it.
                    renderer.materials = mats;
                }
            }
            return made;
        }

        private static void TintCustomData(ParticleSystem.CustomDataModule data,
            ParticleSystemCustomData stream)
        {
            if (data.GetMode(stream) == ParticleSystemCustomDataMode.Color)
                data.SetColor(stream, Blue(data.GetColor(stream)));
        }

        private static void TintProperty(Material m, string name)
        {
            if (m.HasProperty(name))
                m.SetColor(name, Blue(m.GetColor(name)));
        }

        public static Color Blue(Color c)
        {
            // Bright, saturated hues only. Whites, pale neutrals, dark flecks
            // and colours that are already blue stay as they are.
            var max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            var min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
            // The max < 0.15 test runs first, so the division never sees max == 0. Example: (0.5,
            // 0.48, 0.47) has saturation 0.06 and is left alone.
            if (max < 0.15f || (max - min) / max < 0.1f) return c;
            if (c.b >= c.r && c.b >= c.g) return c;

            // Keep the source brightness and alpha.
            var brightness = max;
            var grey = min / max;
            // Example: (0.9, 0.45, 0.1) gives max 0.9 and grey 0.111. The lerp gives about (0.35,
            // 0.65, 1.0), which scales to (0.32, 0.59, 0.9). The multiply also scales alpha, so
            // alpha is restored below.
            var blue = Color.Lerp(Deep, Pale, grey) * brightness;
            blue.a = c.a;
            return blue;
        }

        private static Gradient Blue(Gradient g)
        {
            if (g == null) return null;
            // Only the colour keys are tinted; the alpha keys are copied as they are. The result
            // is a new Gradient, and g keeps its keys.
            var alphas = g.colorKeys;
            for (var i = 0; i < alphas.Length; i++) alphas[i].color = Blue(alphas[i].color);
            var copy = new Gradient { mode = g.mode };
            copy.SetKeys(alphas, g.alphaKeys);
            return copy;
        }

        private static ParticleSystem.MinMaxGradient Blue(ParticleSystem.MinMaxGradient m)
        {
            switch (m.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Blue(m.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Blue(m.colorMin), Blue(m.colorMax));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Blue(m.gradient));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Blue(m.gradientMin), Blue(m.gradientMax));
                case ParticleSystemGradientMode.RandomColor:
                    // Building from a gradient sets Gradient mode, so RandomColor has to be put
                    // back afterwards.
                    var rc = new ParticleSystem.MinMaxGradient(Blue(m.gradient));
                    rc.mode = ParticleSystemGradientMode.RandomColor;
                    return rc;
                // Any other mode is returned unchanged.
                default:
                    return m;
            }
        }
    }

    // Throwaway copies made only to be blue.
    public class TintedMaterials : UnityEngine.MonoBehaviour
    {
        public List<Material> Materials;

        /// <summary>
        /// Destroys the listed materials together with this component; null entries are skipped.
        /// </summary>
        private void OnDestroy()
        {
            if (Materials == null) return;
            for (var i = 0; i < Materials.Count; i++)
            {
                if (Materials[i] != null) Destroy(Materials[i]);
            }
        }
    }
}
