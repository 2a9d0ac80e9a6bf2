// Stand-in for UnityEngine's runtime services (Unity is not on this machine): Time (a fixed frame step of 1/60 s of
// game time), legacy Input fed by the player, Screen (1280x720), Application, Debug (to standard output), the active
// scene, RuntimeInitializeOnLoadMethod, PlayerPrefs (a JSON file), Resources (JSON files under Host.ResourcesRoot)
// and the coroutine yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Time
    {
        const float Step60 = 1f / 60f;
        static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; private set; } = Step60;
        public static float unscaledDeltaTime => Step60;
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static int frameCount { get; private set; }

        internal static void Step()
        {
            frameCount++;
            deltaTime = Step60 * timeScale;
            time += deltaTime;
            unscaledTime += Step60;
        }
    }

    public enum KeyCode
    {
        None = 0, Escape = 27, Space = 32,
        Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52,
        A = 97, D = 100, E = 101, F = 102, G = 103, H = 104, J = 106, N = 110, Q = 113, R = 114, S = 115, T = 116, W = 119, Z = 122,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286,
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }   // screen pixels, bottom-left origin
        public TouchPhase phase { get; set; }
    }

    /// <summary>Legacy input manager; the player feeds it through Host between frames.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly bool[] buttons = new bool[3], buttonsDown = new bool[3], buttonsUp = new bool[3];
        internal static Vector2 guiMouse;          // GUI coordinates, top-left origin
        static Vector2 mouseDelta, scroll;
        static readonly List<Touch> touches = new List<Touch>();

        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => up.Contains(k);
        public static bool anyKey => held.Count > 0 || buttons[0] || buttons[1] || buttons[2];
        public static bool GetMouseButton(int b) => buttons[b];
        public static bool GetMouseButtonDown(int b) => buttonsDown[b];
        public static bool GetMouseButtonUp(int b) => buttonsUp[b];
        public static Vector2 mouseScrollDelta => scroll;
        public static int touchCount => touches.Count;
        public static Touch GetTouch(int i) => touches[i];

        /// <summary>
        /// Returns the raw value with no smoothing, so a held key gives 1 in its very first frame,
        /// whereas Unity's keyboard axes ramp toward 1 or -1 by their sensitivity and gravity
        /// settings.
        /// </summary>
        public static float GetAxis(string axis) => GetAxisRaw(axis);

        public static float GetAxisRaw(string axis)
        {
            switch (axis)
            {
                case "Horizontal": return (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1f : 0f);
                case "Vertical": return (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1f : 0f);
                case "Mouse X": return mouseDelta.x * 0.1f;
                case "Mouse Y": return -mouseDelta.y * 0.1f;   // Unity's y is up
                case "Mouse ScrollWheel": return scroll.y * 0.1f;
                default: throw new ArgumentException("Input Axis " + axis + " is not setup.");
            }
        }

        internal static void Press(KeyCode k) { if (held.Add(k)) down.Add(k); }
        internal static void Release(KeyCode k) { if (held.Remove(k)) up.Add(k); }
        internal static void MoveMouse(float x, float y)
        {
            var p = new Vector2(x, y);
            mouseDelta += p - guiMouse;
            guiMouse = p;
        }
        internal static void SetButton(int b, bool isDown)
        {
            if (buttons[b] == isDown) return;
            buttons[b] = isDown;
            (isDown ? buttonsDown : buttonsUp)[b] = true;
            if (b == 0) GUI.MouseEvent(isDown, guiMouse);
        }
        internal static void AddScroll(float d)
        {
            scroll += new Vector2(0f, d);
            GUI.scrolled += d;
        }

        internal static void EndFrame()
        {
            down.Clear();
            up.Clear();
            for (int i = 0; i < 3; i++) buttonsDown[i] = buttonsUp[i] = false;
            mouseDelta = scroll = Vector2.zero;
            // Ended touches go; the rest stay down as Stationary until they move.
            touches.RemoveAll(t => t.phase == TouchPhase.Ended);
            for (int i = 0; i < touches.Count; i++) touches[i] = new Touch { fingerId = touches[i].fingerId, position = touches[i].position, phase = TouchPhase.Stationary };
        }

        // A finger goes down (Began), moves (Moved) or lifts (Ended) at GUI coordinates x, y.
        internal static void SetTouch(int fingerId, TouchPhase phase, float x, float y)
        {
            int i = touches.FindIndex(t => t.fingerId == fingerId);
            if (i >= 0 && touches[i].phase == TouchPhase.Began && phase == TouchPhase.Moved) phase = TouchPhase.Began;
            var touch = new Touch { fingerId = fingerId, position = new Vector2(x, Screen.height - y), phase = phase };
            if (i >= 0) touches[i] = touch;
            else if (phase == TouchPhase.Began) touches.Add(touch);
        }
    }

    /// <summary>A fixed 1280x720 screen.</summary>
    public static class Screen
    {
        public static int width => 1280;
        public static int height => 720;
        /// <summary>
        /// Fixed at 96, whereas Unity reports the display's dpi, or 0 when it cannot tell.
        /// </summary>
        public static float dpi => 96f;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static ScreenOrientation orientation { get; set; }
        public static bool autorotateToPortrait { get; set; }
        public static bool autorotateToPortraitUpsideDown { get; set; }
        public static bool autorotateToLandscapeLeft { get; set; }
        public static bool autorotateToLandscapeRight { get; set; }
        public static int sleepTimeout { get; set; }
        public static void SetResolution(int w, int h, FullScreenMode mode) { }   // the screen stays 1280x720
    }

    public enum RuntimePlatform { WindowsPlayer = 2, Android = 11, LinuxPlayer = 13, WebGLPlayer = 17 }
    public enum SystemLanguage { English = 10, Polish = 30 }

    public static class Application
    {
        /// <summary>
        /// Fixed at LinuxPlayer whatever machine runs it, whereas Unity reports the platform the
        /// player is running on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// Only two answers: a current culture whose two-letter code is "pl" gives Polish and any
        /// other gives English, whereas Unity reports the operating system's language among many.
        /// </summary>
        public static SystemLanguage systemLanguage => CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "pl" ? SystemLanguage.Polish : SystemLanguage.English;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Only prints the URL to standard output, whereas Unity opens it in the system's browser
        /// or handler.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("[Application.OpenURL] " + url);
        /// <summary>
        /// Only sets Host.QuitRequested and returns, whereas Unity's player shuts down.
        /// </summary>
        public static void Quit() => Host.QuitRequested = true;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + (message?.ToString() ?? "Null"));
        public static void LogError(object message) => Console.WriteLine("Error: " + (message?.ToString() ?? "Null"));
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0 }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }

    /// <summary>Kept as a JSON object in the file Host.PrefsPath, loaded on first use; every Set writes it.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;

        static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                if (File.Exists(Host.PrefsPath))
                    foreach (JsonProperty p in JsonDocument.Parse(File.ReadAllText(Host.PrefsPath)).RootElement.EnumerateObject())
                        values[p.Name] = p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetInt32() : (object)p.Value.GetString();
                return values;
            }
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) { Values[key] = value; Save(); }
        public static void SetString(string key, string value) { Values[key] = value; Save(); }
        public static void DeleteKey(string key) { if (Values.Remove(key)) Save(); }

        public static void Save()
        {
            string tmp = Host.PrefsPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Values, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            File.Move(tmp, Host.PrefsPath, true);
        }
    }

    /// <summary>
    /// Assets under Host.ResourcesRoot as plain JSON: a Material is &lt;path&gt;.mat.json {"name","color":[r,g,b,a]},
    /// a GameObject prefab &lt;path&gt;.prefab.json {"name","pos","rot","scale","components":[type names],"children":[...]}.
    /// Anything else (textures, clips) is not shipped: null.
    /// </summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object
        {
            string ext = typeof(T) == typeof(Material) ? ".mat.json" : typeof(T) == typeof(GameObject) ? ".prefab.json" : null;
            if (ext == null) return null;
            string file = Path.Combine(Host.ResourcesRoot, path + ext);
            if (loaded.TryGetValue(file, out Object o)) return (T)o;
            if (!File.Exists(file)) return null;
            JsonElement root = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
            o = ext == ".mat.json" ? LoadMaterial(root) : LoadPrefab(root);
            loaded[file] = o;
            return (T)o;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var list = new List<T>();
            string dir = Path.Combine(Host.ResourcesRoot, path);
            string ext = typeof(T) == typeof(Material) ? ".mat.json" : typeof(T) == typeof(GameObject) ? ".prefab.json" : null;
            if (ext != null && Directory.Exists(dir))
                foreach (string f in Directory.GetFiles(dir, "*" + ext))
                    list.Add(Load<T>(Path.Combine(path, Path.GetFileName(f)[..^ext.Length])));
            return list.ToArray();
        }

        /// <summary>
        /// The path is ignored: each call makes a new blank T through its parameterless
        /// constructor, public or not, where Unity returns the named built-in asset; a T with no
        /// such constructor makes Activator throw.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)Activator.CreateInstance(typeof(T), true);

        static Material LoadMaterial(JsonElement e)
        {
            Material m = Host.DefaultMaterial();
            m.name = Str(e, "name");
            if (e.TryGetProperty("color", out JsonElement c))
                m.color = new Color(c[0].GetSingle(), c[1].GetSingle(), c[2].GetSingle(), c.GetArrayLength() > 3 ? c[3].GetSingle() : 1f);
            return m;
        }

        static GameObject LoadPrefab(JsonElement e)
        {
            var go = new GameObject(Str(e, "name"), false);
            Transform t = go.transform;
            t.localPosition = Vec(e, "pos", Vector3.zero);
            Vector3 r = Vec(e, "rot", Vector3.zero);
            t.localRotation = Quaternion.Euler(r.x, r.y, r.z);
            t.localScale = Vec(e, "scale", Vector3.one);
            if (e.TryGetProperty("components", out JsonElement comps))
                foreach (JsonElement c in comps.EnumerateArray())
                {
                    Type type = typeof(Object).Assembly.GetType("UnityEngine." + c.GetString());
                    if (type == null) Console.WriteLine("Warning: Resources: unknown component " + c.GetString());
                    else go.AddComponent(type);
                }
            if (e.TryGetProperty("children", out JsonElement children))
                foreach (JsonElement c in children.EnumerateArray())
                    LoadPrefab(c).transform.SetParent(t, false);
            return go;
        }

        static string Str(JsonElement e, string key) => e.TryGetProperty(key, out JsonElement v) ? v.GetString() : "";

        static Vector3 Vec(JsonElement e, string key, Vector3 def)
            => e.TryGetProperty(key, out JsonElement v) ? new Vector3(v[0].GetSingle(), v[1].GetSingle(), v[2].GetSingle()) : def;
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class WaitForEndOfFrame { }

    /// <summary>Handle of a running coroutine; yielding it waits until it ends.</summary>
    public sealed class Coroutine
    {
        internal enum Wait { Frame, Seconds, EndOfFrame, Object }
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal Wait wait;
        internal int resumeFrame;
        internal float resumeTime;
        internal object waitFor;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        internal static Scene active;
        public static Scene GetActiveScene() => active;
    }
}
