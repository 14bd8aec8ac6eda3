using System.Collections.Generic;
using UnityEngine;

namespace TownPortal
{
    // Turns every light, particle system and particle material under an object blue. Colours that are near black, near grey or already blue are left alone.
    public static class PortalTint
    {
        private static readonly Color Deep = new Color(0.30f, 0.62f, 1.00f);
        private static readonly Color Pale = new Color(0.75f, 0.90f, 1.00f);

        // Returns the material copies it made, so the caller can destroy them.
        public static List<Material> Apply(GameObject root)
        {
            var made = new List<Material>();
            // A null root yields an empty list, never null, so callers can always iterate the
            // result.
            if (root == null) { return made; }

            foreach (var light in root.GetComponentsInChildren<Light>(true))
            {
                light.color = Blue(light.color);
            }

            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startColor = Blue(main.startColor);

                var colourLifetime = ps.colorOverLifetime;
                colourLifetime.color = Blue(colourLifetime.color);

                var colourSpeed = ps.colorBySpeed;
                colourSpeed.color = Blue(colourSpeed.color);

                var trails = ps.trails; // a copy of a struct, whose modules hold the system
                trails.colorOverLifetime = Blue(trails.colorOverLifetime);
                trails.colorOverTrail = Blue(trails.colorOverTrail);

                var custom = ps.customData;
                if (custom.enabled)
                {
                    TintCustomData(custom, ParticleSystemCustomData.Custom1);
                    TintCustomData(custom, ParticleSystemCustomData.Custom2);
                }
            }

            foreach (var rend in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!(rend is ParticleSystemRenderer)) { continue; }
                var mats = rend.materials; // shared ones otherwise, which would blue the glow
                for (var i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) { continue; }
                    // Every copy goes on the list, tinted or not, because reading materials
                    // instanced each slot and all of them need destroying.
                    made.Add(m);
                    TintProperty(m, "_Color");
                    TintProperty(m, "_TintColor");
                    TintProperty(m, "_EmissionColor");
                    TintProperty(m, "_EmisColor");
                    TintProperty(m, "_EmissiveColor");
                }
                rend.materials = mats; // so the renderer holds the copies with everything tinted
            }

            return made;
        }

        private static void TintCustomData(ParticleSystem.CustomDataModule data, ParticleSystemCustomData stream)
        {
            // Only streams in Color mode hold a colour; vector streams are left as they are.
            if (data.GetMode(stream) != ParticleSystemCustomDataMode.Color) { return; }
            data.SetColor(stream, Blue(data.GetColor(stream)));
        }

        private static void TintProperty(Material m, string name)
        {
            if (m.HasProperty(name)) { m.SetColor(name, Blue(m.GetColor(name))); }
        }

        // Maps a colour onto blue at the same brightness; the paler the colour, the paler the blue.
        public static Color Blue(Color c)
        {
            float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            float min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));

            // Near black, near grey and already blue colours are kept.
            if (max < 0.15f || (max - min) / max < 0.1f) { return c; }
            if (c.b >= c.r && c.b >= c.g) { return c; }

            // Example: (0.8, 0.4, 0.4) has max 0.8 and min 0.4, so it takes the midpoint of Deep
            // and Pale, (0.525, 0.76, 1.0), scaled by 0.8 to (0.42, 0.608, 0.8).
            Color blue = Color.Lerp(Deep, Pale, min / max) * max;
            blue.a = c.a;
            return blue;
        }

        private static Gradient Blue(Gradient g)
        {
            if (g == null) { return null; }
            // colorKeys hands back a copy, so the tinted keys only take hold through SetKeys on
            // the new gradient; alpha keys and blend mode are carried over unchanged.
            var keys = g.colorKeys;
            for (var i = 0; i < keys.Length; i++) { keys[i].color = Blue(keys[i].color); }

            var result = new Gradient { mode = g.mode };
            result.SetKeys(keys, g.alphaKeys);
            return result;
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
                    // The gradient constructor sets Gradient mode, so RandomColor has to be put
                    // back afterwards to keep picking random points on it.
                    var random = new ParticleSystem.MinMaxGradient(Blue(m.gradient));
                    random.mode = ParticleSystemGradientMode.RandomColor;
                    return random;
                default:
                    return m;
            }
        }
    }

    // Destroys the tinted material copies together with the object it sits on.
    public class TintedMaterials : MonoBehaviour
    {
        public List<Material> Materials;

        private void OnDestroy()
        {
            if (Materials == null) { return; }
            for (var i = 0; i < Materials.Count; i++)
            {
                // Entries already destroyed elsewhere read as null and are skipped.
                if (Materials[i] != null) { UnityEngine.Object.Destroy(Materials[i]); }
            }
        }
    }
}
