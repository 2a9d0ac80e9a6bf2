// Stand-in for the Unity player loop (Unity is not on this machine). It keeps
// the scene's objects, calls Awake/Start/Update/LateUpdate/OnGUI/OnDestroy like Unity, runs coroutines and
// Invoke, destroys objects at the end of the frame and takes the input fed by the player (stubs/Player).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    /// <summary>One element drawn by the last frame's OnGUI: kind "label", "button", "field" or "toggle".</summary>
    public class GuiItem
    {
        public string kind;
        public string text;
        public Rect rect;   // GUI coordinates, top-left origin
    }

    public static class Host
    {
        static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Object> toDestroy = new List<Object>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(MonoBehaviour mb, MethodInfo method, float at)> invokes = new List<(MonoBehaviour, MethodInfo, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static bool inEndOfFrame;

        public static volatile bool QuitRequested;
        public static string PrefsPath = Path.Combine(Directory.GetCurrentDirectory(), "PlayerPrefs.json");
        public static string ResourcesRoot = Path.Combine(AppContext.BaseDirectory, "Resources");
        public static List<GuiItem> LastGui = new List<GuiItem>();

        /// <summary>Thread-safe: runs a on the main thread at the start of the next frame.</summary>
        public static void Post(Action a) => posted.Enqueue(a);

        public static void LoadScene(string name) => SceneManager.active = new Scene { name = name };

        /// <summary>Calls every [RuntimeInitializeOnLoadMethod(AfterSceneLoad)] static method, as Unity does after the first scene loads.</summary>
        public static void RunInitializers(IEnumerable<Assembly> assemblies)
        {
            foreach (Assembly asm in assemblies)
                foreach (Type type in asm.GetTypes())
                    foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        // Methods marked for any other load type, such as BeforeSceneLoad, are
                        // skipped here, whereas Unity also calls those at their own points of
                        // startup.
                        if (attr == null || attr.loadType != RuntimeInitializeLoadType.AfterSceneLoad) continue;
                        try { m.Invoke(null, null); }
                        catch (TargetInvocationException e) { LogException(e.InnerException); }
                    }
        }

        /// <summary>One frame of 1/60 s (times Time.timeScale) of game time.</summary>
        public static void Frame()
        {
            Time.Step();
            while (posted.TryDequeue(out Action a))
            {
                try { a(); }
                catch (Exception e) { LogException(e); }
            }
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (!mb.started && Live(mb))
                {
                    mb.started = true;
                    Call(mb, "Start");
                }
            // Frame sends no FixedUpdate, so FixedUpdate methods do not run in this loop, unlike
            // Unity's, which calls them on its fixed timestep.
            Each("Update");
            RunInvokes();
            RunCoroutines(false);
            Each("LateUpdate");
            // OnGUI gets at most one pass for a pending input event and one repaint pass per
            // frame. Unity also runs a Layout pass of OnGUI before each event, which this loop
            // leaves out.
            if (GUI.HasEvent)
            {
                // The pass for the input event (click, typing, wheel); the recorded one is the repaint after it.
                GUI.BeginFrame();
                Each("OnGUI");
                GUI.EndFrame();
            }
            GUI.BeginFrame();
            Each("OnGUI");
            LastGui = GUI.EndFrame();
            inEndOfFrame = true;
            RunCoroutines(true);
            inEndOfFrame = false;
            // Destruction waits until after OnGUI and the end-of-frame coroutines, so an object
            // destroyed in Update still gets OnGUI calls and end-of-frame coroutine steps in the
            // same frame. Unity destroys it before rendering, which comes ahead of OnGUI and
            // WaitForEndOfFrame.
            while (toDestroy.Count > 0)
            {
                Object[] list = toDestroy.ToArray();
                toDestroy.Clear();
                foreach (Object o in list) DestroyNow(o);
            }
            objects.RemoveAll(go => go.destroyed);
            Input.EndFrame();
        }

        // ---- input feed (called by the player between frames) ----
        public static void KeyDown(KeyCode k) => Input.Press(k);
        public static void KeyUp(KeyCode k) => Input.Release(k);
        /// <summary>GUI coordinates, top-left origin.</summary>
        public static void MouseMove(float x, float y) => Input.MoveMouse(x, y);
        public static void MouseButton(int button, bool down) => Input.SetButton(button, down);
        public static void Scroll(float delta) => Input.AddScroll(delta);
        /// <summary>A finger down (Began), moving (Moved) or up (Ended) at GUI coordinates.</summary>
        public static void Touch(int fingerId, TouchPhase phase, float x, float y) => Input.SetTouch(fingerId, phase, x, y);
        /// <summary>Typed into the focused GUI.TextField in the next OnGUI.</summary>
        public static void TypeText(string text) => GUI.typed += text;

        // ---- scene bookkeeping used by Object.cs ----
        internal static void Register(GameObject go) => objects.Add(go);

        internal static void Added(MonoBehaviour mb)
        {
            behaviours.Add(mb);
            if (mb.gameObject.activeInHierarchy) Awake(mb);
        }

        internal static void Activated(GameObject go)
        {
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(false))
                if (!mb.awoken && mb.go.inScene) Awake(mb);
        }

        /// <summary>
        /// Only Awake is sent here, while Unity follows Awake with OnEnable for an enabled
        /// component.
        /// </summary>
        static void Awake(MonoBehaviour mb)
        {
            mb.awoken = true;
            Call(mb, "Awake");
        }

        internal static List<T> FindAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (GameObject go in objects)
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                if (go is T g) list.Add(g);
                foreach (Component c in go.components)
                    if (c is T t) list.Add(t);
            }
            return list;
        }

        internal static void ScheduleDestroy(Object o)
        {
            if (!(o is null) && !o.destroyed && !toDestroy.Contains(o)) toDestroy.Add(o);
        }

        /// <summary>
        /// A Transform given on its own falls to the last branch and is only flagged destroyed.
        /// Unity refuses to destroy a Transform component and logs an error instead.
        /// </summary>
        static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) DestroyComponent(c);
                go.transform.parent?.children.Remove(go.transform);
                go.destroyed = true;
            }
            else if (o is Component c && !(c is Transform))
            {
                DestroyComponent(c);
                c.go.components.Remove(c);
            }
            else o.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            c.destroyed = true;
            if (!(c is MonoBehaviour mb)) return;
            behaviours.Remove(mb);
            if (mb.awoken) Call(mb, "OnDestroy");
        }

        internal static Material DefaultMaterial() => new Material { name = "Default-Material" };

        // ---- coroutines and Invoke ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            Step(co);
            if (!co.done) coroutines.Add(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            if (co != null) co.done = true;
        }

        internal static void Invoke(MonoBehaviour mb, string name, float time)
        {
            MethodInfo m = Find(mb.GetType(), name);
            if (m == null) Console.WriteLine("Error: Trying to Invoke method: " + mb.GetType().Name + "." + name + " couldn't be called.");
            else invokes.Add((mb, m, Time.time + time));
        }

        static void RunInvokes()
        {
            foreach (var inv in invokes.ToArray())
            {
                if (Time.time < inv.at) continue;
                invokes.Remove(inv);
                if (inv.mb) Run(inv.mb, inv.method);
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                if (Ready(co, endOfFrame)) Step(co);
            }
            coroutines.RemoveAll(co => co.done);
        }

        static bool Ready(Coroutine co, bool endOfFrame)
        {
            if (endOfFrame) return co.wait == Coroutine.Wait.EndOfFrame && Time.frameCount >= co.resumeFrame;
            switch (co.wait)
            {
                case Coroutine.Wait.Frame: return Time.frameCount >= co.resumeFrame;
                case Coroutine.Wait.Seconds: return Time.time >= co.resumeTime;
                case Coroutine.Wait.Object: return Done(co.waitFor);
                default: return false;
            }
        }

        // A yielded Coroutine waits until it ends; any other object with isDone or keepWaiting (a web request,
        // a WebRTC operation) waits until it is done.
        static bool Done(object o)
        {
            if (o is Coroutine c) return c.done;
            Type t = o.GetType();
            PropertyInfo p = t.GetProperty("isDone");
            if (p != null) return (bool)p.GetValue(o);
            p = t.GetProperty("keepWaiting");
            return p == null || !(bool)p.GetValue(o);
        }

        static void Step(Coroutine co)
        {
            while (!co.done)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { LogException(e); co.done = true; return; }
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                if (y is WaitForSeconds w) { co.wait = Coroutine.Wait.Seconds; co.resumeTime = Time.time + w.seconds; }
                else if (y is WaitForEndOfFrame) { co.wait = Coroutine.Wait.EndOfFrame; co.resumeFrame = Time.frameCount + (inEndOfFrame ? 1 : 0); }
                else if (y != null && (y is Coroutine || y.GetType().GetProperty("isDone") != null || y.GetType().GetProperty("keepWaiting") != null))
                { co.wait = Coroutine.Wait.Object; co.waitFor = y; }
                else { co.wait = Coroutine.Wait.Frame; co.resumeFrame = Time.frameCount + 1; }
                return;
            }
        }

        // ---- message calls ----
        static bool Live(MonoBehaviour mb) => !mb.destroyed && mb.awoken && mb.enabled && mb.gameObject.activeInHierarchy;

        static void Each(string message)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (mb.started && Live(mb)) Call(mb, message);
        }

        static void Call(MonoBehaviour mb, string message)
        {
            MethodInfo m = Find(mb.GetType(), message);
            if (m == null) return;
            object result = Run(mb, m);
            if (result is IEnumerator e && message == "Start") StartCoroutine(mb, e);
        }

        static object Run(MonoBehaviour mb, MethodInfo m)
        {
            try { return m.Invoke(mb, null); }
            catch (TargetInvocationException e) { LogException(e.InnerException); return null; }
        }

        static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo found)) return found;
            MethodInfo m = null;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            methods[(type, name)] = m;
            return m;
        }

        static void LogException(Exception e) => Console.WriteLine("Error: " + e);
    }
}
