/*
 * Builds, caches and applies the art for a book prefab from resources embedded in the plugin
 * assembly, in two variants chosen by the restored flag: a blue self-lit one and a grey one that
 * emits nothing. Attach asks BookMesh for the shared mesh and BookMaterial for the variant's
 * material; BookMaterial first loads four textures through EnsureTextures. Attach then installs
 * both on the prefab's attach object and switches off every other renderer. The static caches are
 * filled only after a step succeeds and stay null otherwise, so a later call tries again. A
 * console command in the same file clears town portals directly on the server or sends a routed
 * request to the server from a client.
 */
using System;
using System.IO;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace TownPortal
{
    /// <summary>
    /// The leather recall tome: replaces the look and icon of the book prefab with embedded
    /// mesh and texture art.
    /// </summary>
    internal static class BookArt
    {
        /// <summary>
        /// One mesh serves both variants; it is set only after a full, size-checked parse.
        /// </summary>
        static Mesh _mesh;
        /// <summary>
        /// One material per variant, built on first use and shared through sharedMaterial by every
        /// prefab it is attached to.
        /// </summary>
        static Material _blueMat, _greyMat;
        static Sprite _blueIcon, _greyIcon;
        /// <summary>
        /// Texture sets per variant: the tome files for restored, the mysterious files otherwise.
        /// </summary>
        static Maps _tomeMaps, _mysteriousMaps;

        /// <summary>
        /// Builds the variant's sprite on first call; if its PNG is missing the result is null and
        /// nothing is cached, so the next call tries again.
        /// </summary>
        public static Sprite Icon(bool restored)
        {
            if (restored)
            {
                if (_blueIcon == null) _blueIcon = MakeIcon(true);
                return _blueIcon;
            }

            if (_greyIcon == null) _greyIcon = MakeIcon(false);
            return _greyIcon;
        }

        /// <summary>
        /// Swap the mesh and material of the prefab's visible attach object. Interaction and
        /// look are deliberately separate: the trigger stays on the prefab root.
        /// </summary>
        public static bool Attach(GameObject prefab, bool restored)
        {
            if (prefab == null) return false;

            // Nothing on the prefab is changed before this check, so a false return leaves the
            // prefab as it was.
            var mesh = BookMesh();
            var mat = BookMaterial(restored);
            if (mesh == null || mat == null) return false;

            // Reuses a child named attach or creates one; the art goes on its attachobj child when
            // there is one, otherwise on attach itself.
            var attachTransform = prefab.transform.Find("attach");
            if (attachTransform == null)
            {
                var created = new GameObject("attach");
                created.transform.SetParent(prefab.transform, false);
                attachTransform = created.transform;
            }

            var attachObj = attachTransform.Find("attachobj");
            var obj = attachObj != null ? attachObj.gameObject : attachTransform.gameObject;
            // Both levels are reset so the mesh sits at the prefab origin with unit scale,
            // whatever transforms the prefab had before.
            attachTransform.localPosition = Vector3.zero;
            attachTransform.localRotation = Quaternion.identity;
            attachTransform.localScale = Vector3.one;
            obj.transform.localPosition = Vector3.zero;
            obj.transform.localRotation = Quaternion.identity;
            obj.transform.localScale = Vector3.one;
            obj.layer = prefab.layer;

            // Shared assets are assigned, so each prefab references the one cached mesh and
            // material rather than its own copies.
            var filter = obj.GetComponent<MeshFilter>();
            if (filter == null) filter = obj.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;

            var rend = obj.GetComponent<MeshRenderer>();
            if (rend == null) rend = obj.AddComponent<MeshRenderer>();
            rend.sharedMaterial = mat;
            rend.enabled = true;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            rend.receiveShadows = true;

            // The true argument includes inactive children, so every renderer the prefab already
            // had is switched off and only the new one shows.
            foreach (var existing in prefab.GetComponentsInChildren<Renderer>(true))
                if (existing != rend) existing.enabled = false;

            // Only a BoxCollider on the root is resized; colliders on children keep their shape.
            var col = prefab.GetComponent<BoxCollider>();
            if (col != null)
            {
                col.center = new Vector3(0f, 0.034f, 0f);
                col.size = new Vector3(0.185f, 0.068f, 0.252f);
            }

            return true;
        }

        static Mesh BookMesh()
        {
            if (_mesh != null) return _mesh;

            // Layout read below: a four-byte tag, an int32 vertex count at byte 4 and an int32
            // index count at byte 8, then all positions (3 floats each), all normals (3 floats),
            // all UVs (2 floats), and finally the 16-bit indices.
            var data = Resource("TownPortal.BookArt.mesh.bin");
            if (data == null || data.Length < 12 || data[0] != 'T' || data[1] != 'M' || data[2] != 'B' || data[3] != '1')
            {
                Plugin.Log.LogError("The leather tome mesh is missing from the plugin.");
                return null;
            }

            int vertexCount = BitConverter.ToInt32(data, 4);
            int indexCount = BitConverter.ToInt32(data, 8);
            int offset = 12;
            // Each vertex takes 32 bytes and each index 2. Example: 100 vertices and 300 indices
            // need 12 + 3200 + 600 = 3812 bytes; shorter data is rejected, so no read runs past
            // the end.
            int needed = 12 + vertexCount * 32 + indexCount * 2;
            if (vertexCount <= 0 || indexCount <= 0 || data.Length < needed)
            {
                Plugin.Log.LogError("The leather tome mesh is incomplete.");
                return null;
            }

            var vertices = new Vector3[vertexCount];
            var normals = new Vector3[vertexCount];
            var uvs = new Vector2[vertexCount];
            // The three blocks are read one after another rather than interleaved; ReadFloat moves
            // offset forward 4 bytes per float.
            for (int i = 0; i < vertexCount; i++)
                vertices[i] = new Vector3(ReadFloat(data, ref offset), ReadFloat(data, ref offset), ReadFloat(data, ref offset));
            for (int i = 0; i < vertexCount; i++)
                normals[i] = new Vector3(ReadFloat(data, ref offset), ReadFloat(data, ref offset), ReadFloat(data, ref offset));
            for (int i = 0; i < vertexCount; i++)
                uvs[i] = new Vector2(ReadFloat(data, ref offset), ReadFloat(data, ref offset));

            var triangles = new int[indexCount];
            for (int i = 0; i < indexCount; i++)
            {
                // Indices are unsigned 16-bit, so no value above 65535 can appear.
                triangles[i] = BitConverter.ToUInt16(data, offset);
                offset += 2;
            }

            _mesh = new Mesh { name = "TownPortal_Tome" };
            // MirrorX negates X in place on the arrays just read, so positions and normals are
            // flipped the same way.
            _mesh.vertices = MirrorX(vertices);
            _mesh.normals = MirrorX(normals);
            _mesh.uv = uvs;
            _mesh.triangles = triangles;
            // Tangents are derived from positions, normals, UVs and triangles, so this must come
            // after all four are assigned.
            _mesh.RecalculateTangents();
            var colors = new Color32[vertexCount];
            for (int i = 0; i < vertexCount; i++)
                colors[i] = new Color32(255, 255, 255, 255);
            _mesh.colors32 = colors;
            return _mesh;
        }

        static Material BookMaterial(bool restored)
        {
            if (restored && _blueMat != null) return _blueMat;
            if (!restored && _greyMat != null) return _greyMat;

            // Custom/Creature is the game's metallic PBR shader; its style, noise and hue tint
            // are stripped below.
            var shader = Shader.Find("Custom/Creature");
            // If Shader.Find does not return it, Jotunn's prefab cache is asked for a loaded
            // shader of that name; a shader whose name contains Error is also treated as
            // unavailable.
            if (shader == null) shader = PrefabManager.Cache.GetPrefab<Shader>("Custom/Creature");
            if (shader == null || shader.name.Contains("Error"))
            {
                Plugin.Log.LogError("Custom/Creature was not available. The tome keeps the amber model.");
                return null;
            }

            // A texture failure returns null without caching a material, so the next call rebuilds
            // from scratch.
            if (!EnsureTextures(restored))
                return null;
            var maps = restored ? _tomeMaps : _mysteriousMaps;

            var mat = new Material(shader);
            mat.name = restored ? "TownPortal_Tome_Mat" : "TownPortal_MysteriousTome_Mat";
            mat.shader = shader;
            StripTint(mat);

            // SetFloat writes only properties the shader declares; any it lacks are skipped
            // without error.
            SetFloat(mat, "_Metallic", 0f);
            SetFloat(mat, "_MetalGloss", 0f);
            SetFloat(mat, "_Glossiness", 0.15f);
            SetFloat(mat, "_UseGlossmap", 1f);
            SetFloat(mat, "_BumpScale", 0.6f);

            // Culling off so the faces on the back and inside the open cover remain visible.
            SetFloat(mat, "_Cull", 0f);
            SetFloat(mat, "_TwoSidedNormals", 1f);

            // _Color multiplies the whole texture.
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);

            mat.SetTexture("_MainTex", maps.Albedo);
            mat.SetTexture("_BumpMap", maps.Normal);
            mat.EnableKeyword("_NORMALMAP");
            mat.EnableKeyword("_TWOSIDEDNORMALS_ON");

            mat.SetTexture("_MetallicGlossMap", maps.Metal);
            mat.EnableKeyword("_METALLICGLOSSMAP");
            mat.EnableKeyword("_USEGLOSSMAP_ON");

            // Strong HDR blue emission makes the active cover read as self-lit leather.
            mat.SetTexture("_EmissionMap", maps.Emission);
            if (restored)
            {
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", new Color(0.70f, 1.70f, 2.00f));
                mat.EnableKeyword("_EMISSION");
            }
            else
            {
                // Keep the texture reference, but emit nothing.
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
                mat.DisableKeyword("_EMISSION");
            }

            // Only a fresh build reaches this log, so it appears once per variant unless an
            // earlier build failed.
            var bound = mat.GetTexture("_MainTex");
            Plugin.Log.LogInfo(mat.name + " shader=" + mat.shader.name + " main=" + (bound != null ? bound.name : "null")
                + " metallic=" + (mat.HasProperty("_Metallic") ? mat.GetFloat("_Metallic").ToString("0.00") : "?"));

            if (restored) _blueMat = mat; else _greyMat = mat;
            return mat;
        }

        static void StripTint(Material mat)
        {
            var shader = mat.shader;
            // Walks the properties the shader actually declares and zeroes only those in the list;
            // the two keywords are then switched off whether or not the properties exist.
            int count = shader.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                string n = shader.GetPropertyName(i);
                if (n == "_Hue" || n == "_Saturation" || n == "_Value" || n == "_UseStyles" || n == "_Style" || n == "_NoiseGlowEnabled")
                    mat.SetFloat(n, 0f);
            }
            mat.DisableKeyword("_USESTYLES_ON");
            mat.DisableKeyword("NOISEGLOW");
        }

        static Sprite MakeIcon(bool restored)
        {
            var tex = LoadTexture(restored ? "TownPortal.BookArt.tome_icon.png" : "TownPortal.BookArt.mysterious_icon.png", false);
            if (tex == null) return null;
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = restored ? "TownPortal_Tome_icon" : "TownPortal_MysteriousTome_icon";
            // The Rect covers the whole texture with a centred pivot; pixels-per-unit equal to the
            // width makes the sprite one unit wide, e.g. a 64-pixel icon spans 1 unit.
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), tex.width);
        }

        static bool EnsureTextures(bool restored)
        {
            if (restored && _tomeMaps != null) return true;
            if (!restored && _mysteriousMaps != null) return true;
            string set = restored ? "tome" : "mysterious";

            // Albedo and emission load as sRGB; normal and metal pass linear = true because they
            // hold data rather than colour.
            var albedo = LoadTexture("TownPortal.BookArt." + set + "_albedo.png", true);
            var normal = LoadTexture("TownPortal.BookArt." + set + "_normal.png", true, true);
            var metal = LoadTexture("TownPortal.BookArt." + set + "_metal.png", true, true);
            var emission = LoadTexture("TownPortal.BookArt." + set + "_emission.png", true);
            // If any of the four fails, nothing is cached and the call returns false.
            if (albedo == null || normal == null || metal == null || emission == null)
            {
                Plugin.Log.LogError("The " + set + " tome textures are missing from the plugin.");
                return false;
            }

            // The normal map is repacked before filtering is set; Crisp then gives all four point
            // filtering, clamping and no anisotropy.
            PackNormal(normal);
            Crisp(albedo); Crisp(normal); Crisp(metal); Crisp(emission);
            albedo.name = restored ? "TownPortal_Tome_Albedo" : "TownPortal_MysteriousTome_Albedo";
            normal.name = restored ? "TownPortal_Tome_Normal" : "TownPortal_MysteriousTome_Normal";
            metal.name = restored ? "TownPortal_Tome_MetallicSmoothness" : "TownPortal_MysteriousTome_MetallicSmoothness";
            emission.name = restored ? "TownPortal_Tome_Emission" : "TownPortal_MysteriousTome_Emission";
            var maps = new Maps { Albedo = albedo, Normal = normal, Metal = metal, Emission = emission };
            if (restored) _tomeMaps = maps; else _mysteriousMaps = maps;
            return true;
        }

        static void SetFloat(Material mat, string name, float value)
        {
            if (mat.HasProperty(name)) mat.SetFloat(name, value);
        }

        /// <summary>Moves the normal's X into alpha and keeps Y in green.</summary>
        static void PackNormal(Texture2D tex)
        {
            var src = tex.GetPixels32();
            for (int i = 0; i < src.Length; i++)
            {
                var c = src[i];
                byte x = c.r, y = c.g;
                // Example: a pixel (128, 200, 255, 255) becomes (255, 200, 255, 128), with red and
                // blue forced to 255 and the old red moved to alpha.
                c.r = 255; c.g = y; c.b = 255; c.a = x;
                src[i] = c;
            }
            tex.SetPixels32(src);
            // Uploads the changed pixels and rebuilds mip levels; the false argument keeps the
            // texture readable.
            tex.Apply(true, false);
        }

        static Texture2D LoadTexture(string resource, bool mipmap, bool linear = false)
        {
            byte[] bytes = Resource(resource);
            if (bytes == null) return null;
            // LoadImage replaces the 2x2 size with the PNG's own dimensions; if decoding fails,
            // the texture is destroyed and null is returned.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipmap, linear);
            if (!LoadPng(tex, bytes))
            {
                UnityEngine.Object.Destroy(tex);
                return null;
            }
            tex.name = resource;
            return tex;
        }

        static bool LoadPng(Texture2D tex, byte[] bytes)
        {
            try
            {
                // LoadImage returns false for data it cannot decode; exceptions are also caught,
                // logged and turned into false.
                return ImageConversion.LoadImage(tex, bytes);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not decode the leather tome art. " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads a 4-byte float at offset in the machine's byte order and moves offset past it.
        /// </summary>
        static float ReadFloat(byte[] bytes, ref int offset)
        {
            float value = BitConverter.ToSingle(bytes, offset);
            offset += 4;
            return value;
        }

        static void Crisp(Texture tex)
        {
            // Tolerates null so it can be called on any texture reference.
            if (tex == null) return;
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.anisoLevel = 0;
        }

        static Vector3[] MirrorX(Vector3[] values)
        {
            for (int i = 0; i < values.Length; i++) values[i].x = -values[i].x;
            return values;
        }

        static byte[] Resource(string name)
        {
            // Looks the resource up by its full manifest name; a missing name gives null.
            var stream = typeof(BookArt).Assembly.GetManifestResourceStream(name);
            if (stream == null) return null;
            using (stream)
            {
                byte[] buffer = new byte[stream.Length];
                int read = 0;
                // Read may return fewer bytes than requested, so the loop continues until the
                // buffer is full; a stream that ends early yields null rather than a partial
                // buffer.
                while (read < buffer.Length)
                {
                    int n = stream.Read(buffer, read, buffer.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                return read == buffer.Length ? buffer : null;
            }
        }

        /// <summary>
        /// Groups the four textures of one variant so the cache holds a set only once all four have
        /// loaded.
        /// </summary>
        sealed class Maps
        {
            public Texture2D Albedo;
            public Texture2D Normal;
            public Texture2D Metal;
            public Texture2D Emission;
        }
    }

    // Destroys every town portal in the loaded world. On a client the request is sent to the
    // server, which performs the clear.
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    static class ClearCommand
    {
        /// <summary>
        /// Runs after Terminal.InitTerminal, so the command is registered each time the terminal is
        /// initialised.
        /// </summary>
        static void Postfix()
        {
            new Terminal.ConsoleCommand("townportal_clear", "Destroy every town portal and clear the tome cooldown.",
                (Terminal.ConsoleEventArgs args) =>
                {
                    // Requires both a network instance and a local player; otherwise the command
                    // only prints a message.
                    if (ZNet.instance == null || Player.m_localPlayer == null) { args.Context.AddString("Not in a world."); return; }

                    if (ZNet.instance.IsServer())
                    {
                        // On the server the clear runs in place, and the returned count is
                        // reported back to the console.
                        int n = PortalService.ClearWorld();
                        args.Context.AddString($"Cleared {n} town portal objects and the old map markers. Save the world once so they stay gone.");
                        return;
                    }

                    // A client must first pass Net.EnsureReady; an empty package is then routed to
                    // the server peer, and the message confirms only that the request was sent,
                    // not that the clear finished.
                    if (!Net.EnsureReady()) { args.Context.AddString("Not connected."); return; }
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "TownPortal_Clear", new ZPackage());
                    args.Context.AddString("Asked the server to clear town portals and the old map markers. Save once after it finishes.");
                }, true);
        }
    }
}
