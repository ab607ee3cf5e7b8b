/*
 * Sets up a scripted game world and player for plugin tests, then drives frames and input through
 * EngineLoop and reads back what was drawn. A test constructs the host, which points BepInEx and
 * the game's static singletons at a fresh world and temp folder. It then calls Load or Start to
 * create the plugin, Run or Send to advance frames, and the query helpers to find maps, dots,
 * texts and pixels among the recorded draws. Because the world, camera, console and game root are
 * static, test parallelization is turned off for the whole assembly. Dispose destroys every object
 * the host made and deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solnorel.Tests
{
    /// <summary>
    /// Hosts the plugin as the example does, on a 100 x 60 world whose rows y % 3 == 0 are air and the others dirt,
    /// so that every solid tile borders air. The player stands at (50, 30) on a 1280 x 720 screen.
    /// </summary>
    public abstract class PluginHost : IDisposable
    {
        protected static readonly Color32 Unexplored = new Color32(8, 9, 12, 255), Air = new Color32(18, 20, 26, 255), Dirt = new Color32(158, 107, 59, 255);
        protected static readonly Vector2 BigMapCentre = new Vector2(640f, 376f);
        /// <summary>
        /// Each test instance gets its own temporary game root, so config and asset files never
        /// carry over between tests; Dispose deletes it.
        /// </summary>
        protected readonly string Root = Directory.CreateTempSubdirectory("solnorel").FullName;
        protected readonly StringWriter Log = new StringWriter();
        protected readonly WorldGeneration World = MakeWorld(100, 60);
        /// <summary>
        /// The player's object is created here but recorded in _objects only in the constructor,
        /// and from there Dispose destroys it.
        /// </summary>
        protected readonly Body Player = new GameObject("Player").AddComponent<Body>();
        private readonly List<GameObject> _objects = new List<GameObject>();
        private readonly TextWriter _console = Console.Out;

        protected PluginHost()
        {
            _objects.Add(Player.gameObject);
            // The game root must point at the temp folder before Load creates the plugin, so that
            // ConfigPath and AssetsDir are where the plugin looks.
            Paths.GameRootPath = Root;
            SceneManager.LoadScene("World");
            WorldGeneration.world = World;
            PlayerCamera.main = new PlayerCamera { body = Player };
            ConsoleScript.instance = new ConsoleScript();
            MoveTo(Player, 50, 30);
            // Console output is captured into Log from here on; Dispose restores the writer saved
            // in _console.
            Console.SetOut(Log);
        }

        protected string ConfigPath => Path.Combine(Root, "BepInEx", "config", "com.cybevo.map.cfg");
        protected string AssetsDir => Path.Combine(Root, "BepInEx", "plugins", "Solnorel_Assets");
        protected Color SelfColor => Color.HSVToRGB(SolnorelPlugin.PlayerHue.Value, 0.9f, 1f);
        /// <summary>
        /// The pin hue sits half a turn from the player's, wrapped into 0..1, so a player hue of
        /// 0.7 gives 0.2.
        /// </summary>
        protected Color PinColor => Color.HSVToRGB(Mathf.Repeat(SolnorelPlugin.PlayerHue.Value + 0.5f, 1f), 0.95f, 1f);

        protected static WorldGeneration MakeWorld(int width, int height)
        {
            WorldGeneration world = new WorldGeneration(width, height);
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    // Only rows with y divisible by 3 stay air, so y = 30 is air while rows 31 and
                    // 32 are block 11, and each of those touches an air row.
                    if (y % 3 != 0) world.SetBlock(x, y, 11);
                }
            }
            return world;
        }

        /// <summary>
        /// Writes the given .cfg text and the placeholder images, if asked, then creates the plugin as BepInEx does.
        /// </summary>
        protected void Load(string config = null, bool images = false)
        {
            // Without config text no file is written under the temp root.
            if (config != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, config);
            }
            if (images)
            {
                Directory.CreateDirectory(AssetsDir);
                // Images come from the Solnorel_Assets folder beside the test binaries; File.Copy
                // throws if a file already exists, so a test that writes its own assets cannot
                // also pass images = true.
                foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Solnorel_Assets")))
                    File.Copy(file, Path.Combine(AssetsDir, Path.GetFileName(file)));
            }
            GameObject manager = new GameObject("BepInEx_Manager");
            _objects.Add(manager);
            manager.AddComponent<SolnorelPlugin>();
        }

        /// <summary>
        /// Loads the plugin and plays 1.5 s, after which the map is settled and the minimap in place.
        /// </summary>
        protected void Start(string config = null, bool images = false)
        {
            Load(config, images);
            Run(1.5f);
        }

        protected Body AddBody(int x, int y)
        {
            Body body = new GameObject("Other player").AddComponent<Body>();
            _objects.Add(body.gameObject);
            MoveTo(body, x, y);
            return body;
        }

        /// <summary>
        /// The body is placed at the tile's horizontal centre and just above its bottom edge, so
        /// block (50, 30) gives (50.5, 30.1).
        /// </summary>
        protected static void MoveTo(Body body, int x, int y) => body.transform.position = new Vector3(x + 0.5f, y + 0.1f, 0f);

        protected static void Run(float seconds, params KeyCode[] keys)
        {
            EngineLoop.RunFrame(1f / 60f, keys);
            // The first frame carries the keys and the loop adds the rest, so the total is
            // round(seconds * 60) frames but never fewer than one: 1.5 s runs 90 frames and 1/60 s
            // runs one.
            for (int i = 1; i < Math.Round(seconds * 60f); i++) EngineLoop.RunFrame(1f / 60f);
        }

        protected static void Send(EventType type, Vector2 position, int button = 0, Vector2 delta = default)
        {
            EngineLoop.Queue(new UnityEngine.Event { type = type, button = button, mousePosition = position, delta = delta });
            // Each call costs exactly one frame, and the queued event is handled in that frame.
            EngineLoop.RunFrame(1f / 60f);
        }

        /// <summary>
        /// Single throws unless exactly one button with that label is among the drawn texts.
        /// </summary>
        protected static void ClickButton(string text) => Send(EventType.MouseDown, Texts(true).Single(t => t.Text == text).Rect.center);

        protected static DrawnText[] Texts(bool buttons) => EngineLoop.Texts.Where(t => t.IsButton == buttons).ToArray();

        /// <summary>
        /// Map draws are textures sized like the world; a draw whose TexCoords span the full width
        /// counts as the big map, and any narrower one counts as the minimap.
        /// </summary>
        protected DrawnTexture[] Maps(bool big) =>
            EngineLoop.Textures.Where(t => t.Texture is Texture2D tex && tex.width == World.width && tex.height == World.height && (t.TexCoords.width == 1f) == big).ToArray();

        /// <summary>
        /// Pixels are stored row by row from y = 0, so block (10, 10) in the 100-wide world is
        /// index 1010.
        /// </summary>
        protected Color32 Pixel(int x, int y) => MapPixels()[y * World.width + x];

        protected IEnumerable<Vector2Int> ExploredTiles()
        {
            Color32[] pixels = MapPixels();
            for (int y = 0; y < World.height; y++)
            {
                for (int x = 0; x < World.width; x++)
                {
                    if (!Same(pixels[y * World.width + x], Unexplored)) yield return new Vector2Int(x, y);
                }
            }
        }

        /// <summary>
        /// Reads the first drawn texture as wide as the world, so it throws if no such texture is
        /// among the recorded draws.
        /// </summary>
        private Color32[] MapPixels() => ((Texture2D)EngineLoop.Textures.First(t => t.Texture is Texture2D tex && tex.width == World.width).Texture).GetPixels32();

        /// <summary>
        /// The screen point of a block's corner on the big map.
        /// </summary>
        protected Vector2 ScreenOf(int x, int y)
        {
            Rect map = Maps(true).Single().Rect;
            float zoom = map.width / World.width;
            // Screen y grows downward while block y grows upward, hence World.height - y; on a 250
            // px wide map the zoom is 2.5, so block (60, 40) lands 150 px right of and 50 px below
            // the map's top-left.
            return new Vector2(map.x + x * zoom, map.y + (World.height - y) * zoom);
        }

        /// <summary>
        /// Matches colour within the tolerance of Same, then alpha within 0.02 because Same ignores
        /// alpha, and width within 0.01 of size.
        /// </summary>
        protected static DrawnTexture[] Dots(Color color, float size) =>
            EngineLoop.Textures.Where(t => Same(t.Color, color) && Math.Abs(t.Color.a - color.a) < 0.02f && Math.Abs(t.Rect.width - size) < 0.01f).ToArray();

        /// <summary>
        /// Rays fired in this frame: minimap lines in the player's colour at the alpha of a ray's first frame.
        /// </summary>
        protected int FreshRays() => EngineLoop.Textures.Count(t => Same(t.Color, SelfColor) && t.Color.a > 0.69f && t.Color.a < 0.72f);

        /// <summary>
        /// Draws of the loaded images, which are the 1 x 1 placeholders.
        /// </summary>
        protected static DrawnTexture[] Images() => EngineLoop.Textures.Where(t => t.Texture is Texture2D tex && tex.width == 1).ToArray();

        /// <summary>
        /// Compares only red, green and blue, leaving alpha to the callers.
        /// </summary>
        protected static bool Same(Color32 a, Color32 b, int tolerance = 0) =>
            Math.Abs(a.r - b.r) <= tolerance && Math.Abs(a.g - b.g) <= tolerance && Math.Abs(a.b - b.b) <= tolerance;

        /// <summary>
        /// Converting to Color32 and allowing 2 per channel absorbs rounding between float colours
        /// and their byte form.
        /// </summary>
        protected static bool Same(Color a, Color b) => Same((Color32)a, (Color32)b, 2);

        protected static bool Near(Vector2 a, Vector2 b) => Vector2.Distance(a, b) < 0.01f;

        public void Dispose()
        {
            // Destroys the player, the other bodies and the plugin manager objects that this host
            // created.
            _objects.ForEach(UnityEngine.Object.Destroy);
            Console.SetOut(_console);
            Directory.Delete(Root, true);
        }
    }
}
