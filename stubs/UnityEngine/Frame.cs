// Stand-in for Unity's player loop (UnityEngine): time, screen, cursor, keys and scenes, and EngineLoop, through
// which a host runs frames as the engine would.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined,
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public enum KeyCode
    {
        None = 0,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    }

    public static class Input
    {
        internal static KeyCode[] PressedKeys = new KeyCode[0];

        public static bool GetKeyDown(KeyCode key) => PressedKeys.Contains(key);
    }

    /// <summary>
    /// The host's side of the engine: runs frames and keeps what the last OnGUI pass drew.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<Event> _queuedEvents = new List<Event>();
        private static Vector2 _mousePosition;

        public static readonly List<DrawnTexture> Textures = new List<DrawnTexture>();
        public static readonly List<DrawnText> Texts = new List<DrawnText>();

        /// <summary>
        /// Queues a mouse or scroll event for the next frame's OnGUI.
        /// </summary>
        public static void Queue(Event e) => _queuedEvents.Add(e);

        /// <summary>
        /// Runs one frame: Update on each live MonoBehaviour with the given keys pressed, then OnGUI once for each
        /// queued event and once for Repaint.
        /// </summary>
        public static void RunFrame(float deltaTime, params KeyCode[] pressedKeys)
        {
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Input.PressedKeys = pressedKeys;
            Call("Update");
            Input.PressedKeys = new KeyCode[0];
            foreach (Event e in _queuedEvents)
            {
                _mousePosition = e.mousePosition;
                RunGuiPass(e);
            }
            _queuedEvents.Clear();
            RunGuiPass(new Event { type = EventType.Repaint, mousePosition = _mousePosition });
        }

        private static void RunGuiPass(Event e)
        {
            Textures.Clear();
            Texts.Clear();
            Event.current = e;
            GUI.BeginPass();
            Call("OnGUI");
        }

        private static void Call(string method)
        {
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
        }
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
        private static Scene _active = new Scene { name = "" };

        public static Scene GetActiveScene() => _active;
        public static void LoadScene(string sceneName) => _active = new Scene { name = sceneName };
    }
}
