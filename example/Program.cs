// Plays the game's and BepInEx's part with the stand-ins of stubs/: makes a world, loads the plugin as BepInEx
// does, plays a short session and prints what the screen shows after each step.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using Solnorel;
using UnityEngine;
using UnityEngine.SceneManagement;

// One frame is a sixtieth of a second, so Run(60) plays one second. The world size also lets
// MapDrawn recognise the map texture by its dimensions.
const float FrameTime = 1f / 60f;
const int WorldWidth = 200, WorldHeight = 100;

string gameRoot = Path.Combine(AppContext.BaseDirectory, "GameRoot");
if (Directory.Exists(gameRoot)) Directory.Delete(gameRoot, true);
string assetsDir = Path.Combine(gameRoot, "BepInEx", "plugins", "Solnorel_Assets");
Directory.CreateDirectory(assetsDir);
// Copies every file of the built Solnorel_Assets folder into the plugin folder under the fresh
// game root.
foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Solnorel_Assets")))
    File.Copy(file, Path.Combine(assetsDir, Path.GetFileName(file)));
Paths.GameRootPath = gameRoot;

Screen.width = 1280;
Screen.height = 720;
// The scene, world, player, camera and console are all set up before the plugin is added, because
// AddComponent calls its Awake at once.
SceneManager.LoadScene("World");
WorldGeneration world = MakeWorld();
WorldGeneration.world = world;
Body player = new GameObject("Player").AddComponent<Body>();
PlayerCamera.main = new PlayerCamera { body = player };
StandAt(player, 40);
StandAt(new GameObject("Other player").AddComponent<Body>(), 60);
ConsoleScript.instance = new ConsoleScript();

new GameObject("BepInEx_Manager").AddComponent<SolnorelPlugin>();
// Stays null until a Report sees the map drawn. PrintMap reads it, so PrintMap must follow such a
// Report.
Texture2D mapTexture = null;

Run(60);
Report("Waited 1 s");

// Moves the player one column every four frames: thirty steps take 120 frames, or two seconds,
// ending at column 70.
for (int step = 1; step <= 30; step++)
{
    StandAt(player, 40 + step);
    Run(4);
}
Report("Walked 30 blocks");
PrintMap();

// A key passed to Run reaches only the first frame.
Run(1, KeyCode.B);
Report("Pressed B");

Run(1, KeyCode.M);
// M on one frame plus 119 more frames makes two seconds.
Run(119);
Report("Pressed M, 2 s later");

Rect mapRect = MapDrawn().Rect;
// Picks the block six right and four above the player and turns it into a point in the map rect.
// For example, with a rect at x 100 and width 400, block x 76 gives 100 + 76 × 2 = 252.
Vector2Int pinBlock = new Vector2Int(PlayerBlock().x + 6, PlayerBlock().y + 4);
// y is flipped because block rows count up while screen y counts down.
Vector2 pinPoint = new Vector2(mapRect.x + pinBlock.x * mapRect.width / WorldWidth, mapRect.y + (WorldHeight - pinBlock.y) * mapRect.height / WorldHeight);
// Button 1 is the right mouse button.
EngineLoop.Queue(new UnityEngine.Event { type = EventType.MouseDown, button = 1, mousePosition = pinPoint });
Run(1);
Report($"Right-clicked the map at block {pinBlock}");

EngineLoop.Queue(new UnityEngine.Event { type = EventType.ScrollWheel, delta = new Vector2(0f, -1f), mousePosition = pinPoint });
Run(1);
Report("Scrolled once");

Run(1, KeyCode.M);
Run(59);
Report("Pressed M, 1 s later");

Run(1, KeyCode.N);
Run(30);
Report("Pressed N");
PrintMap();

WorldGeneration MakeWorld()
{
    // The fixed seed gives the same world on every run.
    System.Random random = new System.Random(7);
    WorldGeneration w = new WorldGeneration(WorldWidth, WorldHeight);
    for (int x = 0; x < WorldWidth; x++)
    {
        int surface = Surface(x);
        for (int y = 0; y < surface; y++)
        {
            // Fills each column up to its surface. The top block gets 23, the four below it 11,
            // and deeper ones 34 with a chance of 1 in 30, otherwise 1. With surface 60, row 59
            // gets 23 and rows 55 to 58 get 11.
            ushort id = y == surface - 1 ? (ushort)23 : y >= surface - 5 ? (ushort)11 : random.Next(30) == 0 ? (ushort)34 : (ushort)1;
            w.SetBlock(x, y, id);
        }
    }
    // Each tuple is a centre and two radii. Cells inside the ellipse, edge included, are set to 0.
    foreach ((int cx, int cy, int rx, int ry) in new[] { (52, 48, 7, 3), (80, 42, 9, 4), (120, 50, 6, 3), (30, 35, 5, 4) })
    {
        for (int x = cx - rx; x <= cx + rx; x++)
        {
            for (int y = cy - ry; y <= cy + ry; y++)
            {
                float dx = (x - cx) / (float)rx, dy = (y - cy) / (float)ry;
                if (dx * dx + dy * dy <= 1f) w.SetBlock(x, y, 0);
            }
        }
    }
    // Columns 150 to 159 get 7 in their top three blocks, rows surface − 3 to surface − 1.
    for (int x = 150; x < 160; x++)
    {
        for (int y = Surface(x) - 3; y < Surface(x); y++) w.SetBlock(x, y, 7);
    }
    return w;
}

// Two sine waves keep the surface between 55 and 65. At x = 0 it is 60 + round(2 × sin 1) = 60 +
// round(1.68) = 62.
int Surface(int x) => 60 + (int)Math.Round(3 * Math.Sin(x * 0.11) + 2 * Math.Sin(x * 0.037 + 1));

// Stands the body mid-column, 0.1 above the surface height, just over the top block at row surface
// − 1.
void StandAt(Body body, int x) => body.transform.position = new Vector3(x + 0.5f, Surface(x) + 0.1f, 0f);

Vector2Int PlayerBlock() => world.WorldToBlockPos(player.transform.position);

void Run(int frames, params KeyCode[] keys)
{
    EngineLoop.RunFrame(FrameTime, keys);
    for (int i = 1; i < frames; i++) EngineLoop.RunFrame(FrameTime);
}

// When no drawn texture matches the world size, FirstOrDefault gives a default struct whose
// Texture is null.
DrawnTexture MapDrawn() => EngineLoop.Textures.FirstOrDefault(t => t.Texture is Texture2D tex && tex.width == WorldWidth && tex.height == WorldHeight);

void Report(string step)
{
    Console.WriteLine($"== {step} (player at block {PlayerBlock()})");
    foreach (DrawnText text in EngineLoop.Texts)
        Console.WriteLine($"   {(text.IsButton ? "button" : "label ")} {Regex.Replace(text.Text, "<[^>]*>", "")}");
    DrawnTexture map = MapDrawn();
    // Keeps the last map texture seen when this step drew none.
    mapTexture = (Texture2D)map.Texture ?? mapTexture;
    Console.WriteLine(map.Texture != null ? $"   map texture drawn at {map.Rect}" : "   map texture not drawn");
}

void PrintMap()
{
    const string Shades = " .:-=+*#%@";
    Color32[] pixels = mapTexture.GetPixels32();
    Vector2Int p = PlayerBlock();
    Console.WriteLine($"   map around the player (P), x {p.x - 45}..{p.x + 45}, y {p.y + 20} down to {p.y - 20}:");
    for (int y = p.y + 20; y >= p.y - 20; y--)
    {
        // There are 91 columns: 45 on each side of the player plus the player's own.
        char[] row = new char[91];
        for (int x = p.x - 45; x <= p.x + 45; x++)
        {
            // Texture row 0 is the bottom, so block y indexes the pixels directly. Cells outside
            // the world print as black.
            Color32 c = x >= 0 && x < WorldWidth && y >= 0 && y < WorldHeight ? pixels[y * WorldWidth + x] : new Color32(0, 0, 0, 255);
            // Weighted luminance divided by 20 and capped at 9 picks the shade. White gives 255 /
            // 20 = 12, capped to '@', and black gives a space.
            row[x - p.x + 45] = x == p.x && y == p.y ? 'P' : Shades[Math.Min(9, (int)(0.3f * c.r + 0.59f * c.g + 0.11f * c.b) / 20)];
        }
        Console.WriteLine("   |" + new string(row) + "|");
    }
}
