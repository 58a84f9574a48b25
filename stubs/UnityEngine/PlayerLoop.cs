// Stands in for Unity's player loop. This class is the stand-in's own host API, not a Unity API: it starts a
// game assembly through its [RuntimeInitializeOnLoadMethod(AfterSceneLoad)] methods, steps frames of 1/60 s
// (input, Update, coroutines, OnGUI, audio time), hands the game keys, clicks and focus, and keeps what each
// frame drew and which sounds and resolutions the game started, for the host to read.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class DrawnItem
    {
        public string Kind;
        public string Text;
        public bool Enabled;
        public Rect Rect;
        public float Min, Max;
    }

    public static class PlayerLoop
    {
        public const float Step = 1f / 60f;
        static readonly List<(IEnumerator Routine, int Frame)> coroutines = new List<(IEnumerator, int)>();
        static int frame;

        internal static readonly List<Component> Components = new List<Component>();
        public static readonly List<string> Sounds = new List<string>();
        public static readonly List<string> Resolutions = new List<string>();
        public static bool Running { get; private set; }
        public static IReadOnlyList<DrawnItem> Drawn => GUI.drawn;

        public static void Start(Assembly game)
        {
            Components.Clear(); coroutines.Clear(); Sounds.Clear(); Resolutions.Clear(); frame = 0;
            Input.Reset(); GUI.Reset(); PlayerPrefs.Load(); Application.quitRequested = false;
            Resources.folder = Path.Combine(Path.GetDirectoryName(game.Location), "Resources");
            Running = true;
            foreach (MethodInfo method in game.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
                if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == RuntimeInitializeLoadType.AfterSceneLoad) method.Invoke(null, null);
        }

        /// <summary>
        /// OnGUI runs once a frame, or twice when a click waits (the first pass takes the click,
        /// the second keeps what is drawn), whereas Unity calls it for layout, repaint and each
        /// input event. Start is never sent, though Unity sends it before a behaviour's first
        /// Update.
        /// </summary>
        public static void Frame()
        {
            frame++; Input.BeginFrame();
            Send("Update");
            foreach (var coroutine in coroutines.ToArray())
                if (coroutine.Frame < frame && !coroutine.Routine.MoveNext()) coroutines.Remove(coroutine);
            if (GUI.click != null) { GUI.BeginPass(); Send("OnGUI"); GUI.click = null; }
            GUI.BeginPass(); Send("OnGUI");
            foreach (AudioSource source in Components.OfType<AudioSource>()) source.Advance(Step);
            if (Application.quitRequested) Close();
        }

        public static void Press(KeyCode key) { Input.Press(key); }
        public static void Release(KeyCode key) { Input.Release(key); }
        public static void Click(float x, float y) { GUI.click = new Vector2(x, y); }

        public static bool Click(string text, int nth = 1)
        {
            DrawnItem button = Drawn.Where(d => d.Kind == "button" && d.Text == text).Skip(nth - 1).FirstOrDefault();
            if (button != null) Click(button.Rect.x + button.Rect.width / 2, button.Rect.y + button.Rect.height / 2);
            return button != null;
        }

        public static bool Slide(int nth, float value)
        {
            DrawnItem slider = Drawn.Where(d => d.Kind == "slider").Skip(nth - 1).FirstOrDefault();
            if (slider != null) Click(slider.Rect.x + (value - slider.Min) / (slider.Max - slider.Min) * slider.Rect.width, slider.Rect.y + slider.Rect.height / 2);
            return slider != null;
        }

        public static void Focus(bool focused) { Send("OnApplicationFocus", focused); Send("OnApplicationPause", !focused); }

        public static void Close()
        {
            Send("OnApplicationQuit");
            PlayerPrefs.Save();
            Running = false;
        }

        internal static void Add(Component component)
        {
            Components.Add(component);
            if (component is MonoBehaviour behaviour) Send(behaviour, "Awake");
        }

        /// <summary>
        /// The first step runs at once, and any yielded value then waits just one frame here, while
        /// Unity honours what is yielded.
        /// </summary>
        internal static void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) coroutines.Add((routine, frame));
        }

        static void Send(string message, params object[] args)
        {
            foreach (MonoBehaviour behaviour in Components.OfType<MonoBehaviour>().ToArray()) Send(behaviour, message, args);
        }

        static void Send(MonoBehaviour behaviour, string message, params object[] args)
        {
            MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, args, null);
        }
    }
}
