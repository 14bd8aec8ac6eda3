// Stand-in for the Unity engine: Light, ParticleSystem (its modules are views that read and write
// through to the system) and Gradient. Nothing is lit or emitted; the settings are data.
using System;

namespace UnityEngine;

public class Light : Behaviour
{
    public Color color = Color.white;
}

public enum ParticleSystemGradientMode
{
    Color, Gradient, TwoColors, TwoGradients, RandomColor
}

public enum ParticleSystemCustomData
{
    Custom1, Custom2
}

public enum ParticleSystemCustomDataMode
{
    Disabled, Vector, Color
}

public class ParticleSystem : Component
{
    internal MinMaxGradient m_startColor = Color.white, m_lifetimeColor = Color.white, m_speedColor = Color.white;
    internal MinMaxGradient m_trailLifetime = Color.white, m_trailColor = Color.white;
    internal bool m_customOn;
    internal ParticleSystemCustomDataMode[] m_customModes = new ParticleSystemCustomDataMode[2];
    internal MinMaxGradient[] m_customColors = { Color.white, Color.white };

    public MainModule main => new MainModule { s = this };
    public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = this };
    public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule { s = this };
    public TrailModule trails => new TrailModule { s = this };
    public CustomDataModule customData => new CustomDataModule { s = this };

    public struct MainModule
    {
        internal ParticleSystem s;

        public MinMaxGradient startColor { get => s.m_startColor; set => s.m_startColor = value; }
    }

    public struct ColorOverLifetimeModule
    {
        internal ParticleSystem s;

        public MinMaxGradient color { get => s.m_lifetimeColor; set => s.m_lifetimeColor = value; }
    }

    public struct ColorBySpeedModule
    {
        internal ParticleSystem s;

        public MinMaxGradient color { get => s.m_speedColor; set => s.m_speedColor = value; }
    }

    public struct TrailModule
    {
        internal ParticleSystem s;

        public MinMaxGradient colorOverLifetime { get => s.m_trailLifetime; set => s.m_trailLifetime = value; }
        public MinMaxGradient colorOverTrail { get => s.m_trailColor; set => s.m_trailColor = value; }
    }

    public struct CustomDataModule
    {
        internal ParticleSystem s;

        /// <summary>
        /// This is read-only in this stub, unlike Unity, where scripts can also set enabled. With
        /// no SetMode either, code outside this assembly cannot turn the module on, and its streams
        /// stay Disabled.
        /// </summary>
        public bool enabled => s.m_customOn;
        public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => s.m_customModes[(int)stream];
        public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient) => s.m_customColors[(int)stream] = gradient;
        public MinMaxGradient GetColor(ParticleSystemCustomData stream) => s.m_customColors[(int)stream];
    }

    // One colour, two colours, one gradient or two gradients, as the mode says.
    [Serializable]
    public struct MinMaxGradient
    {
        public ParticleSystemGradientMode mode;
        public Color colorMin, colorMax;
        public Gradient gradientMin, gradientMax;

        public MinMaxGradient(Color color) : this() => (mode, colorMin, colorMax) = (ParticleSystemGradientMode.Color, color, color);
        public MinMaxGradient(Color min, Color max) : this() => (mode, colorMin, colorMax) = (ParticleSystemGradientMode.TwoColors, min, max);
        public MinMaxGradient(Gradient gradient) : this() => (mode, gradientMax) = (ParticleSystemGradientMode.Gradient, gradient);
        public MinMaxGradient(Gradient min, Gradient max) : this() => (mode, gradientMin, gradientMax) = (ParticleSystemGradientMode.TwoGradients, min, max);

        public Color color { get => colorMax; set => colorMax = value; }
        public Gradient gradient { get => gradientMax; set => gradientMax = value; }

        public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
    }
}

public enum GradientMode
{
    Blend, Fixed, PerceptualBlend
}

[Serializable]
public struct GradientColorKey
{
    public Color color;
    public float time;

    public GradientColorKey(Color col, float time) => (color, this.time) = (col, time);
}

[Serializable]
public struct GradientAlphaKey
{
    public float alpha, time;

    public GradientAlphaKey(float alpha, float time) => (this.alpha, this.time) = (alpha, time);
}

// The keys are handed out and taken in as copies, sorted by time, as in the engine; it is data only.
[Serializable]
public class Gradient
{
    private GradientColorKey[] _colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
    private GradientAlphaKey[] _alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

    public GradientMode mode;

    public GradientColorKey[] colorKeys
    {
        get => (GradientColorKey[])_colors.Clone();
        set
        {
            _colors = (GradientColorKey[])value.Clone();
            Array.Sort(_colors, (a, b) => a.time.CompareTo(b.time));
        }
    }

    public GradientAlphaKey[] alphaKeys
    {
        get => (GradientAlphaKey[])_alphas.Clone();
        set
        {
            _alphas = (GradientAlphaKey[])value.Clone();
            Array.Sort(_alphas, (a, b) => a.time.CompareTo(b.time));
        }
    }

    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
    {
        this.colorKeys = colorKeys;
        this.alphaKeys = alphaKeys;
    }
}
