// Stand-in for the rest of the Unity engine that the plug-in calls: animation, curves, asset
// bundles, JSON, input, immediate-mode GUI, colliders, text meshes and GPU read-back. Written from
// the plug-in's calls (not copied from Unity).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine.Rendering;

namespace UnityEngine {
    public struct Keyframe {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    /// <summary>A curve through its keys, cubic Hermite between each pair with the keys' tangents, clamped outside.</summary>
    public class AnimationCurve {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys.OrderBy(k => k.time).ToArray(); }
        public int length { get { return keys.Length; } }
        public float Evaluate(float time) {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            if (time >= keys[keys.Length - 1].time) return keys[keys.Length - 1].value;
            int i = 0;
            while (keys[i + 1].time < time) ++i;
            Keyframe a = keys[i], b = keys[i + 1];
            float dt = b.time - a.time, t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * dt * a.outTangent + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * dt * b.inTangent;
        }
    }

    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum AnimationBlendMode { Blend, Additive }
    public enum AnimationCullingType { AlwaysAnimate, BasedOnRenderers }
    public sealed class AnimationEvent { }

    /// <summary>A clip holds curves on transforms found by their path below the animated object.</summary>
    public sealed class AnimationClip : Object {
        /// <summary>
        /// Unity derives a clip's length from its curves and makes it read-only; this stub keeps a
        /// settable field that starts at 1, and SetCurve never changes it.
        /// </summary>
        public float length = 1f;
        public bool legacy = true;
        public WrapMode wrapMode;
        public AnimationEvent[] events = new AnimationEvent[0];
        internal List<(string path, string property, AnimationCurve curve)> curves = new List<(string, string, AnimationCurve)>();
        /// <summary>
        /// The type argument is ignored, and SampleAnimation applies every curve to the Transform
        /// at that path; Unity uses the type to pick which component the curve animates.
        /// </summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) { curves.Add((relativePath, propertyName, curve)); }
        public void SampleAnimation(GameObject go, float time) {
            foreach (var group in curves.GroupBy(c => c.path)) {
                var t = group.Key == "" ? go.transform : go.transform.Find(group.Key);
                if (t == null) continue;
                Vector3 p = t.localPosition, s = t.localScale; var q = t.localRotation; var e = t.localEulerAngles;
                bool euler = false;
                foreach (var (_, property, curve) in group) {
                    float v = curve.Evaluate(time);
                    switch (property) {
                        case "localPosition.x": p.x = v; break; case "localPosition.y": p.y = v; break; case "localPosition.z": p.z = v; break;
                        case "localScale.x": s.x = v; break; case "localScale.y": s.y = v; break; case "localScale.z": s.z = v; break;
                        case "localRotation.x": q.x = v; break; case "localRotation.y": q.y = v; break; case "localRotation.z": q.z = v; break; case "localRotation.w": q.w = v; break;
                        case "localEulerAngles.x": e.x = v; euler = true; break; case "localEulerAngles.y": e.y = v; euler = true; break; case "localEulerAngles.z": e.z = v; euler = true; break;
                    }
                }
                t.localPosition = p; t.localScale = s; t.localRotation = euler ? Quaternion.Euler(e) : q;
            }
        }
    }

    public sealed class AnimationState {
        public AnimationClip clip;
        public string name;
        public float time, speed = 1f, weight;
        public int layer;
        public AnimationBlendMode blendMode;
        public bool enabled;
        public WrapMode wrapMode;
        public float length { get { return clip != null ? clip.length : 0f; } }
        public float normalizedTime { get { return length > 0f ? time / length : 0f; } set { time = value * length; } }
    }

    public sealed class Animation : Behaviour, IEnumerable {
        private List<AnimationState> states = new List<AnimationState>();
        public AnimationClip clip;
        public bool playAutomatically = true;
        public WrapMode wrapMode;
        public AnimationCullingType cullingType = AnimationCullingType.BasedOnRenderers;
        public AnimationState this[string name] { get { return states.FirstOrDefault(s => s.name == name); } }
        public IEnumerator GetEnumerator() { return states.ToList().GetEnumerator(); }
        public void AddClip(AnimationClip clip, string name) { RemoveClip(name); states.Add(new AnimationState { clip = clip, name = name }); }
        public void RemoveClip(string name) { states.RemoveAll(s => s.name == name); }
        public AnimationClip GetClip(string name) { return this[name]?.clip; }
        public bool IsPlaying(string name) { var s = this[name]; return s != null && s.enabled; }
        public void Sample() { foreach (var s in states) if (s.enabled || s.weight > 0f) s.clip?.SampleAnimation(gameObject, s.time); }
        /// <summary>Advances and samples the playing clips each frame, as Unity's animation system does.</summary>
        private void LateUpdate() {
            foreach (var s in states.Where(s => s.enabled).ToList()) {
                s.time += Time.deltaTime * s.speed;
                var wrap = s.wrapMode != WrapMode.Default ? s.wrapMode : wrapMode;
                // PingPong is treated like Once here, so the state stops at the clip's end; in
                // Unity, PingPong runs the clip backwards and forwards.
                if (s.length > 0f && s.time > s.length) { if (wrap == WrapMode.Loop) s.time %= s.length; else if (wrap != WrapMode.ClampForever) { s.time = s.length; s.enabled = false; } }
                s.clip?.SampleAnimation(gameObject, s.time);
            }
        }
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public sealed class Animator : Behaviour {
        public AnimatorCullingMode cullingMode = AnimatorCullingMode.CullUpdateTransforms;
        public float speed = 1f;
    }

    public sealed class TextMesh : Component { public string text = ""; }
    public class Collider : Component { public bool enabled = true; }
    public sealed class MeshCollider : Collider { public Mesh sharedMesh; }

    /// <summary>
    /// Reads the stand-in's own placeholder bundle format (not Unity's): a text file whose lines
    /// are "shader &lt;name&gt; &lt;passes&gt;" followed by "  &lt;property&gt; &lt;Color|Vector|Float|Range|Texture&gt;"
    /// lines for that shader; "#" starts a comment.
    /// </summary>
    public sealed class AssetBundle : Object {
        private readonly List<Object> assets = new List<Object>();
        public static AssetBundle LoadFromFile(string path) {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            Shader shader = null;
            foreach (var raw in File.ReadAllLines(path)) {
                var line = raw.Split('#')[0];
                var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "shader" && words.Length >= 3 && !char.IsWhiteSpace(line[0])) {
                    shader = Shader.Create(words[1], int.Parse(words[2], CultureInfo.InvariantCulture));
                    bundle.assets.Add(shader);
                } else if (shader != null && words.Length == 2 && Enum.TryParse(words[1], out ShaderPropertyType type)) {
                    shader.properties.Add((words[0], type, Shader.DefaultOf(words[0], type)));
                } else return null;
            }
            return bundle;
        }
        public T[] LoadAllAssets<T>() where T : Object { return assets.OfType<T>().ToArray(); }
        public void Unload(bool unloadAllLoadedObjects) { if (unloadAllLoadedObjects) foreach (var a in assets) DestroyImmediate(a); DestroyImmediate(this); }
    }

    /// <summary>Hands on to System.Text.Json: public fields by name.</summary>
    public static class JsonUtility {
        /// <summary>
        /// Unity's JsonUtility fills only serialized fields. System.Text.Json with these options
        /// also fills public settable properties, and it skips private [SerializeField] fields.
        /// </summary>
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };
        public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, options); }
    }

    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, CapsLock = 301, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, Mouse0 = 323, Mouse1, Mouse2 }

    /// <summary>The host presses and releases keys and moves the mouse as a player would.</summary>
    public static class Input {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressedAt = new HashSet<KeyCode>();
        private static int pressFrame = -1;
        public static Vector3 mousePosition;
        public static void Press(KeyCode key) { held.Add(key); if (pressFrame != Time.frameCount) pressedAt.Clear(); pressFrame = Time.frameCount; pressedAt.Add(key); }
        public static void Release(KeyCode key) { held.Remove(key); }
        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return pressFrame == Time.frameCount && pressedAt.Contains(key); }
        public static bool GetMouseButton(int button) { return held.Contains(KeyCode.Mouse0 + button); }
        private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        /// <summary>Sets an input axis ("Mouse X", "Mouse Y") as the player's mouse would, until changed.</summary>
        public static void SetAxis(string name, float value) { axes[name] = value; }
        /// <summary>
        /// An axis that was never set reads 0 here; Unity throws for an axis name that is not set
        /// up in its input settings.
        /// </summary>
        public static float GetAxis(string name) { return axes.TryGetValue(name, out var v) ? v : 0f; }
    }

    public class GUIStyleState { public Color textColor = Color.white; public Texture2D background; }
    public class GUIStyle {
        public GUIStyleState normal = new GUIStyleState();
        public bool wordWrap;
        public int fontSize;
        public GUIStyle() { }
        /// <summary>
        /// Only word wrap, font size and the normal text colour are copied; Unity's copy
        /// constructor copies the whole style, including the normal background.
        /// </summary>
        public GUIStyle(GUIStyle other) { wordWrap = other.wordWrap; fontSize = other.fontSize; normal.textColor = other.normal.textColor; }
    }
    public class GUISkin : Object {
        public GUIStyle label = new GUIStyle(), button = new GUIStyle(), toggle = new GUIStyle(), window = new GUIStyle();
    }
    public sealed class GUILayoutOption { internal readonly float width; internal GUILayoutOption(float width) { this.width = width; } }

    /// <summary>Immediate-mode GUI that lays nothing out: GUIHost records what was shown and plays the host's clicks.</summary>
    public static class GUI {
        public delegate void WindowFunction(int id);
        public static GUISkin skin = new GUISkin();
        public static bool enabled = true;
        /// <summary>
        /// Empty here; in Unity this lets the player drag the window by the given area.
        /// </summary>
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(width); }
        /// <summary>
        /// The layout options are ignored, and the rectangle comes back unchanged; Unity returns
        /// the window's rectangle after layout and any dragging.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) {
            GUIHost.Show("Window", text);
            var saved = GUI.enabled;
            func(id);
            GUI.enabled = saved;
            return screenRect;
        }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) {
            GUIHost.Show("Toggle", text);
            return GUI.enabled && GUIHost.Take(text) != null ? !value : value;
        }
        public static void Label(string text, params GUILayoutOption[] options) { GUIHost.Show("Label", text); GUIHost.lastLabel = text; }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { Label(text, options); }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) {
            var label = GUIHost.lastLabel;
            GUIHost.Show("Slider", label);
            var moved = GUI.enabled ? GUIHost.Take(label) : null;
            return moved.HasValue ? Mathf.Clamp(moved.Value, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue)) : value;
        }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
    }

    /// <summary>The stand-in's door for the host: what the GUI showed this frame, and the player's clicks.</summary>
    public static class GUIHost {
        public static readonly List<(string kind, string text, bool enabled)> shown = new List<(string, string, bool)>();
        private static readonly Dictionary<string, float> clicks = new Dictionary<string, float>();
        internal static string lastLabel;
        /// <summary>Clicks the toggle with this label the next time it is drawn.</summary>
        public static void Press(string label) { clicks[label] = 1f; }
        /// <summary>Drags the slider that follows this label to the value the next time it is drawn.</summary>
        public static void Slide(string label, float value) { clicks[label] = value; }
        public static void NewFrame() { shown.Clear(); lastLabel = null; }
        internal static void Show(string kind, string text) { shown.Add((kind, text, GUI.enabled)); }
        internal static float? Take(string label) {
            if (label == null || !clicks.TryGetValue(label, out var value)) return null;
            clicks.Remove(label);
            return value;
        }
    }
}

namespace UnityEngine.Rendering {
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }

    public struct AsyncGPUReadbackRequest {
        public bool done, hasError;
        /// <summary>
        /// Always gives an empty array here; Unity returns the data that was read back.
        /// </summary>
        public T[] GetData<T>(int layer = 0) { return new T[0]; }
    }
    /// <summary>The stand-in answers that read-back is unsupported (SystemInfo), so a request only reports an error.</summary>
    public static class AsyncGPUReadback {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, Action<AsyncGPUReadbackRequest> callback) {
            // The callback runs at once inside Request; Unity calls it only when the read-back
            // finishes in a later frame.
            var request = new AsyncGPUReadbackRequest { done = true, hasError = true };
            callback?.Invoke(request);
            return request;
        }
    }
}
