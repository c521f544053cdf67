// Stand-in for the Unity player: its main loop on one thread, Application, Screen, PlayerPrefs,
// JsonUtility, and the Windows window calls (User32). No renderer and no mouse: it reads typed
// commands and prints the screen as text. Not Unity's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Player
    {
        // Settings the start gives: the data folder, the version, and hosts mapped to this machine.
        public static string dataPath = Path.GetFullPath("Data");
        public static string version = "1.0.0";
        public static readonly Dictionary<string, string> hostMap = new Dictionary<string, string>();

        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        public static int frameCount { get; private set; }
        public static bool quitting { get; set; }

        /// <summary>
        /// A frame here runs only Start, Update, coroutines and the deferred destruction. Unity's
        /// loop also calls FixedUpdate and LateUpdate, which behaviours never get here.
        /// </summary>
        public static void Frame()
        {
            UnityEngine.Screen.Follow();
            Networking.UnityWebRequest.Poll();
            foreach (var b in behaviours.ToList())
                if (b.isActiveAndEnabled && !b.started) { b.started = true; b.Call("Start"); }
            foreach (var b in behaviours.ToList())
                if (b.isActiveAndEnabled) b.Call("Update");
            foreach (var c in coroutines.ToList())
                if (!c.done && coroutines.Contains(c) && c.Ready()) c.Step();
            foreach (var o in destroyQueue.ToList()) DestroyNow(o);
            destroyQueue.Clear();
            Input.down.Clear();
            frameCount++;
        }

        static void DestroyNow(Object o)
        {
            if (!o) return;
            var go = o as GameObject ?? ((Component)o).gameObject;
            if (go.activeInHierarchy) GameObject.Deactivate(go);
            foreach (var d in go.Descendants().ToList())
            {
                d.destroyed = true;
                foreach (var c in d.components) { c.destroyed = true; if (c is Behaviour b) behaviours.Remove(b); }
            }
            go.transform.SetParent(null);
        }

        /// <summary>Runs frames for the given seconds, then until no web request is in flight but file downloads,
        /// which a person may cancel.</summary>
        public static void Wait(double seconds = 0.05)
        {
            double until = Time.now + seconds, limit = Time.now + 30;
            while (!quitting && (Time.now < until || Networking.UnityWebRequest.InFlight && Time.now < limit))
            {
                Frame();
                Thread.Sleep(2);
            }
        }

        static IEnumerable<GameObject> Roots() =>
            behaviours.Select(b => b.gameObject).Where(g => g).Select(g => { while (g.transform.parent != null) g = g.transform.parent.gameObject; return g; }).Distinct();

        public static IEnumerable<GameObject> Objects() => Roots().SelectMany(g => g.Descendants());

        static string PathOf(GameObject g) => g.transform.parent == null ? g.name : PathOf(g.transform.parent.gameObject) + "/" + g.name;

        /// <summary>The first active object whose name, or the end of whose path (Parent/Name), is the given one.</summary>
        public static GameObject Find(string name) =>
            Objects().Where(g => g.activeInHierarchy).FirstOrDefault(g => g.name == name || PathOf(g).EndsWith("/" + name))
            ?? throw new ArgumentException("no active object named " + name);

        /// <summary>One typed command: click, type, key, drag, focus, wait, screen, quit.</summary>
        public static void Command(string line, TextWriter output)
        {
            var parts = line.Trim().Split(new[] { ' ' }, 3);
            string arg = parts.Length > 1 ? parts[1] : "", rest = parts.Length > 2 ? parts[2] : "";
            switch (parts[0])
            {
                case "click": Click(Find(line.Trim().Substring(5).Trim())); break;
                case "type": Type(Find(arg), rest); break;
                case "key": Input.down.Add((KeyCode)Enum.Parse(typeof(KeyCode), arg)); Frame(); break;
                case "drag":
                    var delta = rest.Split(' ').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    foreach (var h in Find(arg).GetComponents<IDragHandler>())
                        h.OnDrag(new PointerEventData { delta = new Vector2(delta[0], delta[1]), dragging = true });
                    break;
                case "focus":
                    foreach (var b in behaviours.ToList().Where(b => b.isActiveAndEnabled)) b.Call("OnApplicationFocus", arg != "false");
                    break;
                case "wait": Wait(arg == "" ? 1 : double.Parse(arg, CultureInfo.InvariantCulture)); break;
                case "screen": output.Write(Screen()); break;
                case "quit": Application.Quit(); break;
                case "": break;
                default: output.WriteLine("commands: click NAME, type NAME TEXT, key KEY, drag NAME DX DY, focus true|false, wait [SECONDS], screen, quit"); break;
            }
            Wait();
        }

        public static void Click(GameObject go)
        {
            var s = go.GetComponent<Selectable>();
            if (s == null || !s.IsInteractable()) return;
            s.Press();
        }

        public static void Type(GameObject go, string text)
        {
            var field = go.GetComponent<TMP_InputField>();
            if (!field.IsInteractable()) return;
            field.Select();
            field.text = "";
            foreach (char c in text) field.text += c;
        }

        /// <summary>Reads commands until quit or the end of input, running frames in between.</summary>
        public static void Run(TextReader input, TextWriter output)
        {
            var lines = new BlockingCollection<string>();
            new Thread(() => { string l; while ((l = input.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            while (!quitting)
            {
                Frame();
                if (lines.TryTake(out var line, 5))
                    try { Command(line, output); }
                    catch (ArgumentException e) { output.WriteLine(e.Message); }
                    catch (Exception e) { Debug.LogError(e.ToString()); }
                else if (lines.IsCompleted) Application.Quit();
            }
            output.Flush();
        }

        /// <summary>Each active object with what a person would see of it.</summary>
        public static string Screen()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"== window {UnityEngine.Screen.width}x{UnityEngine.Screen.height} at {User32.x},{User32.y}, " +
                          $"{(User32.Framed ? "framed" : "borderless")}, {(User32.show == User32.SW_MINIMIZE ? "minimised" : User32.show == User32.SW_MAXIMIZE ? "maximised" : "normal")}");
            foreach (var root in Roots().Where(g => g.activeInHierarchy))
                Describe(root, 0, sb);
            return sb.ToString();
        }

        static void Describe(GameObject go, int depth, StringBuilder sb)
        {
            var shown = go.components.OfType<Behaviour>().Where(b => b.enabled).Select(b => b.Describe()).Where(d => d != null);
            sb.Append(new string(' ', depth * 2)).Append(go.name);
            foreach (var d in shown) sb.Append(" | ").Append(d);
            sb.AppendLine();
            foreach (var child in go.transform.children.Where(c => c.gameObject.activeSelf)) Describe(child.gameObject, depth + 1, sb);
        }
    }

    public static class Application
    {
        public static string dataPath => Player.dataPath;
        public static string version => Player.version;

        /// <summary>
        /// Unlike Unity, no behaviour gets OnApplicationQuit. The method saves the prefs and sets
        /// the flag that ends Wait and Run, and control then goes back to the caller of Run.
        /// </summary>
        public static void Quit()
        {
            PlayerPrefs.Save();
            Player.quitting = true;
        }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;

        /// <summary>The player's resolution follows the window at the start of each frame, not at once.</summary>
        internal static void Follow()
        {
            width = User32.show == User32.SW_MAXIMIZE ? User32.monitorWidth : User32.width - (User32.Framed ? User32.frameWidth : 0);
            height = User32.show == User32.SW_MAXIMIZE ? User32.monitorHeight : User32.height - (User32.Framed ? User32.frameHeight : 0);
        }

        /// <summary>
        /// The mode and refresh rate are ignored and the show state is left as it is, unlike Unity,
        /// which also applies the fullscreen mode. The new size reaches Screen.width and height
        /// only at the next frame's Follow.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode mode, int refreshRate)
        {
            User32.width = width + (User32.Framed ? User32.frameWidth : 0);
            User32.height = height + (User32.Framed ? User32.frameHeight : 0);
        }
    }

    /// <summary>Stand-in for the Windows API (user32.dll) on the player's one window: keeps its
    /// style, rectangle and show state. A framed window's frame takes 16x39 pixels.</summary>
    public static class User32
    {
        public const int SW_MAXIMIZE = 3, SW_MINIMIZE = 6, SW_RESTORE = 9;
        const uint WS_CAPTION = 0x00C00000;
        internal const int frameWidth = 16, frameHeight = 39, monitorWidth = 1920, monitorHeight = 1080;
        internal static uint style = 0x10CF0000;
        internal static int x, y, width = 1296, height = 759, show = SW_RESTORE;
        internal static bool Framed => (style & WS_CAPTION) == WS_CAPTION;

        public static IntPtr GetActiveWindow() => new IntPtr(1);

        /// <summary>
        /// The index is ignored and the value always becomes the style, whereas in Windows the
        /// index chooses which window value is changed. The old style is returned either way.
        /// </summary>
        public static int SetWindowLong(IntPtr hWnd, int index, uint value)
        {
            uint old = style;
            style = value;
            return (int)old;
        }

        /// <summary>
        /// The handle, insertAfter and flags are ignored, so position and size are always taken,
        /// even where Windows would keep them for SWP_NOMOVE or SWP_NOSIZE.
        /// </summary>
        public static bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags)
        {
            User32.x = x; User32.y = y; width = cx; height = cy;
            return true;
        }

        public static bool ShowWindow(IntPtr hWnd, int command)
        {
            show = command;
            return true;
        }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        /// <summary>
        /// Prefs are kept in this JSON file in the data folder, read once on first use and written
        /// only by Save. Unity on Windows keeps them in the registry.
        /// </summary>
        static string FilePath => Path.Combine(Player.dataPath, "PlayerPrefs.json");

        static Dictionary<string, object> Values
        {
            get
            {
                if (values == null)
                    values = File.Exists(FilePath)
                        ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath))
                        : new Dictionary<string, object>();
                return values;
            }
        }

        /// <summary>Forgets the values in memory, as a new start of the player does.</summary>
        public static void Reload() => values = null;

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void SetString(string key, string value) => Values[key] = value;
        public static void SetInt(string key, int value) => Values[key] = value;
        public static string GetString(string key) => Values.TryGetValue(key, out var v) ? v as string ?? "" : "";
        public static int GetInt(string key) => Values.TryGetValue(key, out var v) ? Convert.ToInt32(v) : 0;
        public static void DeleteKey(string key) => Values.Remove(key);

        public static void Save()
        {
            Directory.CreateDirectory(Player.dataPath);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values));
        }
    }

    /// <summary>Unity's rules on Newtonsoft.Json: public and [SerializeField] fields only, no
    /// properties, [NonSerialized] left out, and no fields of the engine's own classes.</summary>
    public static class JsonUtility
    {
        class FieldsOnly : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type)
            {
                var fields = new List<MemberInfo>();
                // Nested classes are serialized whether or not they carry [Serializable].
                // Newtonsoft also handles dictionaries and top-level arrays, which Unity's
                // JsonUtility does not.
                for (var t = type; t != null && t.Assembly != typeof(Object).Assembly && t != typeof(object); t = t.BaseType)
                    fields.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized));
                return fields;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }

        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new FieldsOnly() };
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj, settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);
    }
}
