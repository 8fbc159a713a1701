// Stand-in for Unity (UnityEngine): Shader (known names with their property sets), Material and MaterialPropertyBlock (property stores).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        /// <summary>
        /// Find knows only this fixed list, while Unity's Shader.Find can return any shader that is
        /// loaded or included in the build.
        /// </summary>
        static readonly string[] known =
        {
            "Diffuse", "Standard", "Unlit/Color", "Sprites/Default",
            "KSP/Diffuse", "KSP/Specular", "KSP/Bumped", "KSP/Bumped Specular", "KSP/Unlit",
            "KSP/Emissive/Diffuse", "KSP/Emissive/Specular", "KSP/Emissive/Bumped Specular",
            "KSP/Alpha/Translucent", "KSP/Alpha/Translucent Specular",
            "KSP/Particles/Additive", "KSP/Particles/Alpha Blended",
            "Legacy Shaders/Particles/Additive", "Legacy Shaders/Particles/Alpha Blended",
            "Particles/Additive", "Particles/Alpha Blended",
            // interior (IVA) shaders and a depth mask, for the game stand-in's models
            "KSP/InternalSpace/Diffuse", "KSP/InternalSpace/Specular", "KSP/InternalSpace/Bumped Specular", "DepthMask",
        };
        static readonly Dictionary<string, Shader> cache = new Dictionary<string, Shader>();

        internal readonly HashSet<string> props = new HashSet<string> { "_Color", "_MainTex" };
        internal readonly int renderQueue;

        /// <summary>
        /// The property set and render queue come from substrings of the name, not from properties
        /// declared in shader code as in Unity; for example "KSP/Alpha/Translucent Specular" gets
        /// _Color, _MainTex, _SpecColor, _Shininess, _RimColor and _RimFalloff, and queue 3000
        /// because its lowercased name contains "alpha".
        /// </summary>
        Shader(string n)
        {
            name = n;
            if (n.Contains("Specular")) { props.Add("_SpecColor"); props.Add("_Shininess"); }
            if (n.Contains("Bumped")) props.Add("_BumpMap");
            if (n.Contains("Emissive")) { props.Add("_Emissive"); props.Add("_EmissiveColor"); }
            if (n == "Standard") { props.Add("_Glossiness"); props.Add("_BumpMap"); }
            if (n.Contains("Particles")) props.Add("_TintColor");
            if (n.StartsWith("KSP/") && !n.Contains("Particles") && !n.Contains("Unlit")) { props.Add("_RimColor"); props.Add("_RimFalloff"); }
            string l = n.ToLowerInvariant();
            renderQueue = l.Contains("alpha") || l.Contains("transparent") || l.Contains("translucent") || l.Contains("particles") || l.Contains("sprites") ? 3000 : 2000;
        }

        // One Shader per known name; null for anything else.
        public static Shader Find(string name)
        {
            if (name == null || Array.IndexOf(known, name) < 0) return null;
            Shader s;
            if (!cache.TryGetValue(name, out s)) cache[name] = s = new Shader(name);
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> cols = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Texture> texs = new Dictionary<string, Texture>();
        readonly Dictionary<string, Vector2> offs = new Dictionary<string, Vector2>(), scales = new Dictionary<string, Vector2>();
        int queue = -1;

        // A null shader is tolerated (HasProperty is then always false).
        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
            if (HasProperty("_Color")) cols["_Color"] = Color.white;
        }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; queue = source.queue;
            cols = new Dictionary<string, Color>(source.cols); floats = new Dictionary<string, float>(source.floats);
            texs = new Dictionary<string, Texture>(source.texs);
            offs = new Dictionary<string, Vector2>(source.offs); scales = new Dictionary<string, Vector2>(source.scales);
        }

        public Shader shader { get; private set; }
        // Defaults to the shader's queue (2000 opaque, 3000 transparent); a negative value restores that.
        public int renderQueue { get { return queue >= 0 ? queue : shader != null ? shader.renderQueue : 2000; } set { queue = value < 0 ? -1 : value; } }
        public bool HasProperty(string name) => shader != null && shader.props.Contains(name);

        static T Get<T>(Dictionary<string, T> d, string k, T def) { T v; return d.TryGetValue(k, out v) ? v : def; }
        public Color GetColor(string name) => Get(cols, name, new Color(0f, 0f, 0f, 0f));
        public void SetColor(string name, Color value) { cols[name] = value; }
        public float GetFloat(string name) => Get(floats, name, 0f);
        public void SetFloat(string name, float value) { floats[name] = value; }
        public Texture GetTexture(string name) => Get(texs, name, null);
        public void SetTexture(string name, Texture value) { texs[name] = value; }
        public Vector2 GetTextureOffset(string name) => Get(offs, name, Vector2.zero);
        public void SetTextureOffset(string name, Vector2 value) { offs[name] = value; }
        public Vector2 GetTextureScale(string name) => Get(scales, name, new Vector2(1f, 1f));
        public void SetTextureScale(string name, Vector2 value) { scales[name] = value; }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
    }

    /// <summary>
    /// Holds colours only, while Unity's MaterialPropertyBlock can also hold floats, vectors,
    /// matrices and textures, which this stub has no setters for.
    /// </summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) { colors[name] = value; }
        public Color GetColor(string name) { Color c; return colors.TryGetValue(name, out c) ? c : new Color(0f, 0f, 0f, 0f); }
        public void Clear() { colors.Clear(); }

        // Renderer.Get/SetPropertyBlock hooks: value copies, a null source clears.
        internal MaterialPropertyBlock Copy() { var b = new MaterialPropertyBlock(); b.CopyFrom(this); return b; }
        internal void CopyFrom(MaterialPropertyBlock src)
        {
            colors.Clear();
            if (src != null) foreach (var kv in src.colors) colors[kv.Key] = kv.Value;
        }
    }
}
