// Stands in for Unity's rendering, animation and effects components. Nothing is drawn: each keeps
// what is set on it so that a run can read it back.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, float> globals = new Dictionary<int, float>();
        /// <summary>
        /// Any name gives a new shader here, where Unity returns null when no shader has that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
        public static void SetGlobalFloat(int id, float value) => globals[id] = value;
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        public Shader shader { get; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name; }
        public Material(Material source) : this(source.shader)
        {
            name = source.name + " (Instance)";
            colors = new Dictionary<string, Color>(source.colors);
            offsets = new Dictionary<string, Vector2>(source.offsets);
        }
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
        public void SetColor(string name, Color value) => colors[name] = value;
        public Vector2 GetTextureOffset(string name) => offsets.TryGetValue(name, out var o) ? o : default;
        public void SetTextureOffset(string name, Vector2 value) => offsets[name] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
    }

    public class Renderer : Component
    {
        Material own;
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public Material sharedMaterial { get; set; }
        /// <summary>The renderer's own copy of its shared material, made on first use.</summary>
        public Material material
        {
            // Setting material here leaves sharedMaterial unchanged, and a copy once made is kept
            // after sharedMaterial changes. In Unity, both properties refer to the renderer's
            // single material slot.
            get => own ??= sharedMaterial != null ? new Material(sharedMaterial) : null;
            set => own = value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.colors.Clear();
            foreach (var kv in block.colors) properties.colors[kv.Key] = kv.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block.colors.Clear();
            foreach (var kv in properties.colors) block.colors[kv.Key] = kv.Value;
        }
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1;
        public Color color { get; set; } = Color.white;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60;
    }

    public class ParticleSystem : Component
    {
        /// <summary>Particles emitted so far (they never die here).</summary>
        public int particleCount { get; private set; }
        public void Emit(int count) => particleCount += count;
    }

    /// <summary>Remembers the state it was sent to and how far it has played.</summary>
    public class Animator : Behaviour
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public float speed { get; set; } = 1;
        /// <summary>Stand-in only: the state last cross-faded to and the seconds played in it.</summary>
        public string currentState { get; private set; }
        public float stateTime { get; private set; }
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer, float fixedTimeOffset)
        {
            // The state switches at once here: the transition duration and layer are ignored,
            // where Unity blends over the duration on the given layer.
            currentState = stateName;
            stateTime = fixedTimeOffset;
        }
        public void SetFloat(string name, float value) => floats[name] = value;
        public void Update(float deltaTime) => stateTime += deltaTime * speed;
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    /// <summary>Keys in time order; evaluated linearly between them and held past the ends.</summary>
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public int length => keys.Length;
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0;
            if (time <= keys[0].time) return keys[0].value;
            // Unity interpolates between keys with their tangents, so its values between keys can
            // differ from this straight line.
            for (int i = 1; i < keys.Length; i++)
                if (time < keys[i].time)
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value,
                                      Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            return keys[keys.Length - 1].value;
        }
    }

    public class Texture2D : Object { }

    public class CanvasGroup : Component
    {
        public float alpha { get; set; } = 1;
    }
}

namespace UnityEngine.Rendering
{
    public class Volume : Behaviour
    {
        public float weight { get; set; } = 1;
    }
}

namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject { }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public float fillAmount { get; set; } = 1;
    }

    public class Text : Graphic
    {
        public string text { get; set; }
    }
}
