// Stand-in for the Unity engine: rendering data only, nothing is drawn (Shader, Material, Texture,
// Texture2D with pixels, ImageConversion through StbImageSharp, Sprite, Mesh, MeshFilter, renderers).
using System;
using System.Collections.Generic;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine;

// A shader exists once something registers it by name; its property list answers HasProperty.
public class Shader : Object
{
    private static readonly Dictionary<string, Shader> s_registry = new Dictionary<string, Shader>();
    private readonly string[] _properties;

    /// <summary>
    /// Any code can create a shader here and register it by name, and Find sees only shaders
    /// registered this way; Unity's Shader has no public constructor, and its Find looks up shaders
    /// known to the project or build.
    /// </summary>
    public Shader(string name, params string[] propertyNames)
    {
        this.name = name;
        _properties = propertyNames ?? new string[0];
        s_registry[name] = this;
    }

    public static Shader Find(string name) => name != null && s_registry.TryGetValue(name, out Shader s) && s ? s : null;
    public int GetPropertyCount() => _properties.Length;
    public string GetPropertyName(int propertyIndex) => _properties[propertyIndex];
    public int FindPropertyIndex(string propertyName) => Array.IndexOf(_properties, propertyName);
}

public class Material : Object
{
    private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
    private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
    private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
    private readonly HashSet<string> _keywords = new HashSet<string>();

    public Material(Shader shader) => this.shader = shader;

    public Material(Material source)
    {
        name = source.name;
        shader = source.shader;
        _colors = new Dictionary<string, Color>(source._colors);
        _floats = new Dictionary<string, float>(source._floats);
        _textures = new Dictionary<string, Texture>(source._textures);
        _keywords = new HashSet<string>(source._keywords);
    }

    public Shader shader { get; set; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

    // A material whose shader is missing has no properties.
    public bool HasProperty(string name) => shader != null && shader.FindPropertyIndex(name) >= 0;
    public void SetColor(string name, Color value) => _colors[name] = value;
    public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : default;
    public void SetFloat(string name, float value) => _floats[name] = value;
    public float GetFloat(string name) => _floats.TryGetValue(name, out float f) ? f : 0f;
    public void SetTexture(string name, Texture value) => _textures[name] = value;
    public Texture GetTexture(string name) => _textures.TryGetValue(name, out Texture t) ? t : null;
    public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
}

public enum TextureFormat
{
    Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5
}

public enum FilterMode
{
    Point, Bilinear, Trilinear
}

public enum TextureWrapMode
{
    Repeat, Clamp, Mirror, MirrorOnce
}

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; }
    public int anisoLevel { get; set; } = 1;
}

// Pixels are RGBA bytes in memory, row 0 at the bottom as in the engine.
public class Texture2D : Texture
{
    private Color32[] _pixels;

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
    {
    }

    /// <summary>
    /// The format, mip and linear arguments are ignored: pixels are always kept as RGBA bytes with
    /// no mip levels, whereas Unity keeps the requested format and mip chain.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) => Reinitialize(width, height);

    public bool Reinitialize(int width, int height)
    {
        this.width = Math.Max(width, 0);
        this.height = Math.Max(height, 0);
        _pixels = new Color32[this.width * this.height];
        return true;
    }

    public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
    public void SetPixels(Color[] colors) => SetPixels32(Array.ConvertAll(colors, c => (Color32)c));

    public void SetPixels32(Color32[] colors)
    {
        if (colors.Length != _pixels.Length) throw new ArgumentException("SetPixels32: the array does not match the texture size.");
        Array.Copy(colors, _pixels, colors.Length);
    }

    // Nothing to upload: the pixels only live in memory.
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
    {
    }
}

public static class ImageConversion
{
    // Decodes a PNG (or any format StbImageSharp reads) into the texture, resizing it.
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
    {
        // markNonReadable is ignored, so the pixels stay readable; in Unity, passing true makes
        // the texture unreadable after loading.
        if (tex == null || data == null || data.Length == 0) return false;
        ImageResult img;
        try
        {
            img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
        }
        catch (Exception)
        {
            return false;
        }
        var px = new Color32[img.Width * img.Height];
        for (int i = 0; i < px.Length; i++)
        {
            // Image rows run top down; the engine's run bottom up.
            int s = ((img.Height - 1 - i / img.Width) * img.Width + i % img.Width) * 4;
            px[i] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
        }
        tex.Reinitialize(img.Width, img.Height);
        tex.SetPixels32(px);
        return true;
    }
}

// Nothing is drawn, so a sprite keeps only its texture and the part of it that it shows.
public class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }

    /// <summary>
    /// pivot and pixelsPerUnit are dropped, whereas Unity's sprite keeps and reports them.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
        new Sprite { texture = texture, rect = rect, name = texture != null ? texture.name : "" };
}

public class Mesh : Object
{
    /// <summary>
    /// These properties hold the caller's arrays themselves, so editing an array read from them
    /// changes the mesh; Unity copies the array on each get and set.
    /// </summary>
    public Vector3[] vertices { get; set; } = new Vector3[0];
    public Vector3[] normals { get; set; } = new Vector3[0];
    public Vector2[] uv { get; set; } = new Vector2[0];
    public Vector4[] tangents { get; set; } = new Vector4[0];
    public int[] triangles { get; set; } = new int[0];
    public Color[] colors { get; set; } = new Color[0];
    public Color32[] colors32 { set => colors = Array.ConvertAll(value, c => (Color)c); }

    // Stand-in extra: the unit cube, centred on the origin, for the game's and Jötunn's plain objects.
    internal static Mesh Cube()
    {
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2 & 1) - 0.5f);
        return new Mesh
        {
            name = "Cube",
            vertices = corners,
            triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }
        };
    }

    // A tangent follows the direction in which u grows across the triangles, square to the normal.
    public void RecalculateTangents()
    {
        int count = vertices.Length;
        var tan = new Vector3[count];
        var bitan = new Vector3[count];
        for (int i = 0; uv.Length == count && i + 2 < triangles.Length; i += 3)
        {
            int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
            Vector3 e1 = vertices[b] - vertices[a], e2 = vertices[c] - vertices[a];
            Vector2 d1 = uv[b] - uv[a], d2 = uv[c] - uv[a];
            float det = d1.x * d2.y - d2.x * d1.y;
            if (Math.Abs(det) < 1e-12f) continue;
            Vector3 s = (e1 * d2.y - e2 * d1.y) / det, t = (e2 * d1.x - e1 * d2.x) / det;
            foreach (int v in new[] { a, b, c })
            {
                tan[v] += s;
                bitan[v] += t;
            }
        }
        tangents = new Vector4[count];
        for (int i = 0; i < count; i++)
        {
            Vector3 n = i < normals.Length ? normals[i] : Vector3.up;
            Vector3 t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
            tangents[i] = new Vector4(t.x, t.y, t.z, Vector3.Dot(Vector3.Cross(n, tan[i]), bitan[i]) < 0f ? -1f : 1f);
        }
    }
}

public class MeshFilter : Component
{
    public Mesh sharedMesh;
}

public class Renderer : Component
{
    public bool enabled = true, receiveShadows = true;
    public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
    private Material[] _materials = new Material[0];
    // Which slots hold this renderer's own copy rather than a shared material.
    private bool[] _owned = new bool[0];

    public Material sharedMaterial
    {
        get => _materials.Length > 0 ? _materials[0] : null;
        set
        {
            if (_materials.Length == 0) SetAll(new Material[1], false);
            _materials[0] = value;
            _owned[0] = false;
        }
    }

    // Reading material or materials gives this renderer its own copies, made on the first read.
    public Material material
    {
        get
        {
            Own(0);
            return sharedMaterial;
        }
    }

    public Material[] materials
    {
        get
        {
            for (int i = 0; i < _materials.Length; i++) Own(i);
            return (Material[])_materials.Clone();
        }
        set => SetAll(value, true);
    }

    private void SetAll(Material[] value, bool owned)
    {
        _materials = (Material[])(value ?? new Material[0]).Clone();
        _owned = Array.ConvertAll(_materials, m => owned);
    }

    private void Own(int i)
    {
        if (i >= _materials.Length || _owned[i]) return;
        _owned[i] = true;
        if (_materials[i] != null) _materials[i] = new Material(_materials[i]) { name = _materials[i].name + " (Instance)" };
    }

    // A copy shares the original's materials until it asks for its own.
    internal override void AfterClone() => _owned = new bool[_materials.Length];
}

public class MeshRenderer : Renderer
{
}

public class ParticleSystemRenderer : Renderer
{
}
