/*
 * Builds and draws a block map of the running world as a corner minimap and a zoomable full-screen
 * map, both showing one texture with one texel per block. Update runs only during an active game.
 * It rebuilds that texture when the world or its size changes or the player jumps far, reveals
 * blocks around the player and through random "echo" samples triggered by walking or the B key,
 * and repaints nearby pixels on timers. OnGUI then draws every view whose animation value is above
 * zero, reading the explored grid, pixel buffer, pulses, rays, pins and other-player positions
 * that Update keeps. Config entries hold the settings and are switched both by hotkeys and by the
 * full map's buttons.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using System.IO;

namespace Solnorel
{
    [BepInPlugin("com.cybevo.map", "Solnorel", "3.2.0")]
    public class SolnorelPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// When false, Update clears all per-session state each frame and OnGUI returns before
        /// drawing anything.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> ShowMinimap;
        /// <summary>
        /// When true, RebuildFullTexture and RefreshVisibleArea paint every block whether or not it
        /// is explored; reveals still mark _explored, so turning it off keeps what was found.
        /// </summary>
        public static ConfigEntry<bool> FullMapXRay;
        /// <summary>
        /// When false, Update snaps the map and minimap animations straight to their targets, and
        /// the eye, hand and third-eye overlays are skipped.
        /// </summary>
        public static ConfigEntry<bool> OpeningAnimation;
        /// <summary>
        /// Only "EN", in any letter case, selects English; every other value, including an empty
        /// one, gives Russian text.
        /// </summary>
        public static ConfigEntry<string> Language;
        /// <summary>
        /// Read through Mathf.Repeat, so any value wraps into 0..1; the hue wheel writes values
        /// that are already in 0..1.
        /// </summary>
        public static ConfigEntry<float> PlayerHue;
        public static ConfigEntry<KeyCode> BigMapKey;
        public static ConfigEntry<KeyCode> MinimapKey;

        /// <summary>
        /// Point-filtered, _w by _h texels with texel (x, y) equal to block (x, y); it is destroyed
        /// and recreated only by InitMapForWorld.
        /// </summary>
        private Texture2D _mapTex;
        /// <summary>
        /// Row-major CPU copy of the map texture (index y * _w + x); each change is uploaded in
        /// full with SetPixels32 and Apply.
        /// </summary>
        private Color32[] _pixels;
        /// <summary>
        /// Indexed [x, y]; a cell stays true until InitMapForWorld allocates a new grid.
        /// </summary>
        private bool[,] _explored;
        private int _w, _h;
        /// <summary>
        /// Compared by reference in Update, so a new world object forces a rebuild even when its
        /// size matches.
        /// </summary>
        private WorldGeneration _lastWorldRef;

        // Анимации
        private bool _bigMapOpen;
        /// <summary>
        /// Runs from 0 (closed) to 1 (open); DrawBigMapSequence reads fixed sub-ranges of it as the
        /// eye, dimming, hand and frame phases.
        /// </summary>
        private float _bigMapAnim = 0f;
        /// <summary>
        /// Screen pixels per block on the big map, kept within 0.6..12 by the scroll wheel and the
        /// dial.
        /// </summary>
        private float _bigMapZoom = 2.5f;
        /// <summary>
        /// Pan in screen pixels added after centring on the player; reset when the map opens or
        /// Center is pressed.
        /// </summary>
        private Vector2 _bigMapOffset = Vector2.zero;
        private bool _isDragging;
        private Vector2 _lastMousePos;

        /// <summary>
        /// Set to 1 when the map mode is toggled and decayed to 0 in Update; the overlay uses 1
        /// minus this value as its phase.
        /// </summary>
        private float _thirdEyeAnim = 0f;
        /// <summary>
        /// True plays the eye-opening overlay (switching to full map), false plays the closing
        /// overlay with stitches.
        /// </summary>
        private bool _thirdEyeOpeningMode = true;

        /// <summary>
        /// 0 keeps the minimap above the screen's top edge, 1 places it at rest in the top-right
        /// corner.
        /// </summary>
        private float _minimapSlideAnim = 0f;
        private float _scanTimer;
        private float _playersTimer;
        /// <summary>
        /// After a rebuild, Update only tracks the player's position until this reaches zero, so
        /// nothing is revealed during the first 0.75 s.
        /// </summary>
        private float _layerSettleTimer;
        private Vector2Int _playerBlockPos;
        /// <summary>
        /// Last position used both for step distance and for the teleport check.
        /// </summary>
        private Vector2Int _prevPlayerBlockPos;
        private bool _hasPlayer;

        /// <summary>
        /// Blocks walked since the last step echo; each 3 blocks fires one.
        /// </summary>
        private float _stepAccumDist;
        private float _barkCooldown;
        /// <summary>
        /// Block positions of every other active Body, refilled every 0.25 s.
        /// </summary>
        private readonly List<Vector2Int> _otherPlayers = new List<Vector2Int>();
        private readonly List<EchoPulse> _pulses = new List<EchoPulse>();
        private readonly List<EchoRay> _echoRays = new List<EchoRay>();
        private readonly List<MapPin> _pins = new List<MapPin>();
        /// <summary>
        /// An expanding ring: Progress goes 0..1 and MaxRadius is in blocks (the echo's
        /// half-width).
        /// </summary>
        private class EchoPulse { public Vector2Int Origin; public float MaxRadius, Progress; public bool IsBark; }
        /// <summary>
        /// A line from the player to a revealed tile that fades as Alpha drops to 0.
        /// </summary>
        private class EchoRay { public Vector2Int Target; public float Alpha; }
        private class MapPin { public Vector2Int Pos; }
        /// <summary>
        /// A white texture that every dot, bar and line is drawn with, tinted by GUI.color.
        /// </summary>
        private Texture2D _dotTex;

        private Texture2D _btnNormalTex, _btnHoverTex, _btnActiveTex;
        private GUIStyle _mapBtnStyle;
        private Texture2D _hueWheelTex;
        private string _assetsDir;
        private Texture2D _texHand, _texEyeOpen, _texEyeClosed, _texHead;

        private bool IsEn => string.Equals(Language.Value, "EN", System.StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Picks the Russian or English string by the Language setting.
        /// </summary>
        private string T(string ru, string en) => IsEn ? en : ru;

        // Метки рисуются противоположным оттенком к цвету игрока.
        private Color CurrentSelfColor => Color.HSVToRGB(Mathf.Repeat(PlayerHue.Value, 1f), 0.9f, 1f);
        /// <summary>
        /// Adds half a turn to the player hue, e.g. 0.35 becomes 0.85, so pins contrast with the
        /// player marker.
        /// </summary>
        private Color CurrentOppositePinColor => Color.HSVToRGB(Mathf.Repeat(PlayerHue.Value + 0.5f, 1f), 0.95f, 1f);

        /// <summary>
        /// A 2x2 texture filled with one colour; used stretched, so its size does not matter.
        /// </summary>
        private Texture2D MakeSolidTex(Color c)
        {
            Texture2D t = new Texture2D(2, 2);
            t.SetPixels(new Color[] { c, c, c, c });
            t.Apply();
            return t;
        }

        /// <summary>
        /// Binds every config entry, builds the solid-colour and hue-wheel textures, and loads the
        /// optional PNGs; any PNG that is missing leaves its field null, and each draw that needs
        /// it is then skipped.
        /// </summary>
        private void Awake()
        {
            Enabled = Config.Bind("General", "Enabled", true, "Enable/Disable Solnorel");
            ShowMinimap = Config.Bind("General", "ShowMinimap", true, "Show minimap in corner");
            FullMapXRay = Config.Bind("General", "FullMapXRay", false, "Reveal entire map without chip echolocation");
            OpeningAnimation = Config.Bind("Appearance", "OpeningAnimation", true, "Enable all map animations");
            Language = Config.Bind("Appearance", "Language", "RU", "Interface language (RU / EN)");
            PlayerHue = Config.Bind("Appearance", "PlayerHue", 0.35f, "Player marker Hue (0..1)");
            BigMapKey = Config.Bind("Controls", "BigMapKey", KeyCode.M, "Toggle full map");
            MinimapKey = Config.Bind("Controls", "ToggleMinimapKey", KeyCode.N, "Hide/Show minimap");

            _dotTex = MakeSolidTex(Color.white);
            _btnNormalTex = MakeSolidTex(new Color(0.11f, 0.12f, 0.16f, 1f));
            _btnHoverTex = MakeSolidTex(new Color(0.22f, 0.24f, 0.31f, 1f));
            _btnActiveTex = MakeSolidTex(new Color(0.32f, 0.28f, 0.14f, 1f));

            _hueWheelTex = GenerateHueWheelTexture(128);
            _assetsDir = Path.Combine(Paths.PluginPath, "Solnorel_Assets");
            // Creates the asset folder if it is absent so images can be placed there; nothing
            // happens if it already exists.
            Directory.CreateDirectory(_assetsDir);
            _texHand = TryLoadPng(Path.Combine(_assetsDir, "hand.png"));
            _texEyeOpen = TryLoadPng(Path.Combine(_assetsDir, "eye_open.png"));
            _texEyeClosed = TryLoadPng(Path.Combine(_assetsDir, "eye_closed.png"));
            _texHead = TryLoadPng(Path.Combine(_assetsDir, "head.png"));
            Logger.LogInfo("Solnorel v3.2.0 loaded!");
        }

        /// <summary>
        /// Builds the button style once; it is called from OnGUI because GUI.skin can only be read
        /// during GUI calls.
        /// </summary>
        private void EnsureStyles()
        {
            if (_mapBtnStyle != null) return;
            _mapBtnStyle = new GUIStyle(GUI.skin.button);
            _mapBtnStyle.normal.background = _btnNormalTex;
            _mapBtnStyle.hover.background = _btnHoverTex;
            _mapBtnStyle.active.background = _btnActiveTex;
            _mapBtnStyle.normal.textColor = new Color(0.92f, 0.92f, 0.95f);
            _mapBtnStyle.hover.textColor = new Color(1f, 0.86f, 0.25f);
            _mapBtnStyle.fontSize = 11;
            _mapBtnStyle.fontStyle = FontStyle.Bold;
            _mapBtnStyle.padding = new RectOffset(6, 6, 3, 3);
        }

        /// <summary>
        /// Returns null when the file is absent, when decoding fails or when any exception is
        /// thrown; LoadImage resizes the 2x2 placeholder to the image's own size.
        /// </summary>
        private Texture2D TryLoadPng(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (ImageConversion.LoadImage(t, File.ReadAllBytes(path))) return t;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Fills a square with a hue ring: pixels closer than 0.52 or farther than 0.98 of the
        /// radius stay transparent. Texture rows run bottom-up, so the angle uses -dy to match GUI
        /// space where y grows downward. For example, a pixel straight below the centre on screen
        /// has dy &lt; 0, giving Atan2(+, 0) = π/2 and hue 0.25, the same spot where
        /// DrawCornerKnobs places the pointer for hue 0.25.
        /// </summary>
        private Texture2D GenerateHueWheelTexture(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[size * size];
            float center = size * 0.5f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy) / center;

                    if (dist > 0.98f || dist < 0.52f)
                    {
                        pixels[y * size + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }

                    // Atan2 yields -π..π, so dividing by 2π gives -0.5..0.5, and Repeat folds that
                    // into 0..1.
                    float angle = Mathf.Repeat(Mathf.Atan2(-dy, dx) / (2f * Mathf.PI), 1f);
                    pixels[y * size + x] = Color.HSVToRGB(angle, 0.92f, 1f);
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// False in any scene whose name contains "Menu" in any case, when there is no world or it
        /// reports it does not exist, or when there is no camera or body; world is assigned even
        /// when false.
        /// </summary>
        private bool IsInActiveGame(out WorldGeneration world)
        {
            world = WorldGeneration.world;
            if (SceneManager.GetActiveScene().name.IndexOf("Menu", System.StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (world == null || !world.worldExists) return false;
            if (PlayerCamera.main == null || PlayerCamera.main.body == null) return false;
            return true;
        }

        /// <summary>
        /// Only B counts, not while the console is open, and at most once per 0.65 s of scaled
        /// time.
        /// </summary>
        private bool DetectPlayerBark()
        {
            if (_barkCooldown > 0f) return false;
            if (ConsoleScript.instance != null && ConsoleScript.instance.active) return false;
            if (Input.GetKeyDown(KeyCode.B))
            {
                _barkCooldown = 0.65f;
                return true;
            }
            return false;
        }

        private void Update()
        {
            // Leaving the game hides both views immediately and clears _lastWorldRef, so returning
            // always rebuilds the map.
            if (!Enabled.Value || !IsInActiveGame(out WorldGeneration world))
            {
                _lastWorldRef = null; _hasPlayer = false; _bigMapOpen = false; _bigMapAnim = 0f;
                _minimapSlideAnim = 0f; _thirdEyeAnim = 0f; _otherPlayers.Clear();
                return;
            }
            if (_barkCooldown > 0f) _barkCooldown -= Time.deltaTime;

            // Hotkeys are ignored while the console is open, so typing their letters does not
            // toggle anything.
            if (ConsoleScript.instance == null || !ConsoleScript.instance.active)
            {
                if (Input.GetKeyDown(BigMapKey.Value))
                {
                    _bigMapOpen = !_bigMapOpen;
                    // Opening recentres the view and frees the cursor so the map can be dragged
                    // and clicked.
                    if (_bigMapOpen) { _bigMapOffset = Vector2.zero; Cursor.visible = true; Cursor.lockState = CursorLockMode.None; }
                }
                if (Input.GetKeyDown(MinimapKey.Value)) ShowMinimap.Value = !ShowMinimap.Value;
            }

            float targetMapAnim = _bigMapOpen ? 1f : 0f;
            // The minimap comes back only once the big map is closed and its animation is at or
            // below 0.05, so the two never appear together.
            float targetMiniAnim = ShowMinimap.Value && !_bigMapOpen && _bigMapAnim <= 0.05f && _hasPlayer ? 1f : 0f;

            if (!OpeningAnimation.Value)
            {
                _bigMapAnim = targetMapAnim; _minimapSlideAnim = targetMiniAnim; _thirdEyeAnim = 0f;
            }
            else
            {
                // Uses unscaled time so pausing does not freeze it: opening at 0.9 per second
                // takes about 1.1 s, closing at 1.25 per second about 0.8 s.
                _bigMapAnim = Mathf.MoveTowards(_bigMapAnim, targetMapAnim, Time.unscaledDeltaTime * (_bigMapOpen ? 0.9f : 1.25f));
                _minimapSlideAnim = Mathf.MoveTowards(_minimapSlideAnim, targetMiniAnim, Time.unscaledDeltaTime * 3.4f);
                // A full third-eye sequence lasts about 1.33 s (1 / 0.75).
                if (_thirdEyeAnim > 0f) _thirdEyeAnim = Mathf.MoveTowards(_thirdEyeAnim, 0f, Time.unscaledDeltaTime * 0.75f);
            }

            Vector2Int blockPos = world.WorldToBlockPos(PlayerCamera.main.body.transform.position);
            bool worldChanged = _lastWorldRef != world || _w != (int)world.width || _h != (int)world.height;
            // A jump of more than 45 blocks since the last frame is treated as a teleport and
            // starts a fresh map, discarding explored cells and pins.
            bool severeTeleport = _hasPlayer && Vector2Int.Distance(blockPos, _prevPlayerBlockPos) > 45f;

            if (worldChanged || severeTeleport)
            {
                InitMapForWorld(world);
                // _hasPlayer is cleared so both views hide until settling finishes, and the early
                // return skips every reveal this frame.
                _layerSettleTimer = 0.75f; _hasPlayer = false; _prevPlayerBlockPos = blockPos; return;
            }
            // While settling, both positions follow the player so the first real frame measures no
            // movement and fires no echo.
            if (_layerSettleTimer > 0f)
            { _layerSettleTimer -= Time.deltaTime; _playerBlockPos = blockPos; _prevPlayerBlockPos = blockPos; return; }

            _playerBlockPos = blockPos; if (!_hasPlayer) _prevPlayerBlockPos = _playerBlockPos; _hasPlayer = true;
            // Always reveals an 11 x 11 block square around the player.
            RevealDirectBox(world, _playerBlockPos, 5, 5);

            float distMoved = Vector2Int.Distance(_playerBlockPos, _prevPlayerBlockPos);
            // Vector2Int positions differ by at least 1 whenever they differ, so any change of
            // block counts as movement.
            if (distMoved > 0.1f)
            {
                _stepAccumDist += distMoved; _prevPlayerBlockPos = _playerBlockPos;
                // Walking 1 block per frame fires an echo on the third block, sampling 26 random
                // tiles in a 51 x 31 box.
                if (_stepAccumDist >= 3.0f) { _stepAccumDist = 0f; TriggerEcholocation(world, _playerBlockPos, 25, 15, 26, false); }
            }

            // A bark samples 95 tiles in an 81 x 45 box and allows more rays than a step echo.
            if (DetectPlayerBark()) TriggerEcholocation(world, _playerBlockPos, 40, 22, 95, true);

            // Walks backward so RemoveAt does not skip entries; a bark ring lasts about 0.71 s (1
            // / 1.4), a step ring about 0.53 s.
            for (int i = _pulses.Count - 1; i >= 0; i--)
            { _pulses[i].Progress += Time.unscaledDeltaTime * (_pulses[i].IsBark ? 1.4f : 1.9f); if (_pulses[i].Progress >= 1f) _pulses.RemoveAt(i); }
            // Rays fade out in about 0.29 s.
            for (int i = _echoRays.Count - 1; i >= 0; i--)
            { _echoRays[i].Alpha -= Time.unscaledDeltaTime * 3.4f; if (_echoRays[i].Alpha <= 0f) _echoRays.RemoveAt(i); }

            // The repaint and the player scan run on scaled time, every 0.4 s and 0.25 s.
            _scanTimer += Time.deltaTime;
            if (_scanTimer >= 0.4f) { _scanTimer = 0f; RefreshVisibleArea(world); }
            _playersTimer += Time.deltaTime;
            if (_playersTimer >= 0.25f) { _playersTimer = 0f; ScanOtherPlayers(world); }
        }

        /// <summary>
        /// True for a non-zero block with at least one 4-neighbour of id 0; tiles on the outer edge
        /// return false so the neighbour reads stay inside the world.
        /// </summary>
        private bool IsBoundaryTile(WorldGeneration world, int x, int y)
        {
            if (x <= 0 || x >= _w - 1 || y <= 0 || y >= _h - 1) return false;
            if (world.GetBlock(new Vector2Int(x, y)) == 0) return false;
            return (world.GetBlock(new Vector2Int(x - 1, y)) == 0 || world.GetBlock(new Vector2Int(x + 1, y)) == 0 ||
                    world.GetBlock(new Vector2Int(x, y - 1)) == 0 || world.GetBlock(new Vector2Int(x, y + 1)) == 0);
        }

        /// <summary>
        /// Marks and paints every unexplored tile in the box clamped to the map, e.g. centre (3,
        /// 50) with half-size 5 covers x 0..8 and y 45..55; the texture is uploaded only if some
        /// tile was newly revealed.
        /// </summary>
        private void RevealDirectBox(WorldGeneration world, Vector2Int center, int halfW, int halfH)
        {
            if (_explored == null) return;
            int minX = Mathf.Max(0, center.x - halfW), maxX = Mathf.Min(_w - 1, center.x + halfW);
            int minY = Mathf.Max(0, center.y - halfH), maxY = Mathf.Min(_h - 1, center.y + halfH);
            bool modified = false;
            for (int cy = minY; cy <= maxY; cy++)
            {
                int row = cy * _w;
                for (int cx = minX; cx <= maxX; cx++)
                {
                    // Already explored tiles are not repainted here; RefreshVisibleArea keeps them
                    // current.
                    if (!_explored[cx, cy])
                    { _explored[cx, cy] = true; _pixels[row + cx] = GetBlockColor(world.GetBlock(new Vector2Int(cx, cy))); modified = true; }
                }
            }
            if (modified) { _mapTex.SetPixels32(_pixels); _mapTex.Apply(); }
        }

        /// <summary>
        /// Adds a ring at once, then picks sampleCount random tiles in the box; only boundary tiles
        /// are revealed and can get a ray. Samples may repeat or fall on interior tiles, so fewer
        /// tiles than sampleCount are usually found; rays are capped at 26 for a bark and 10 for a
        /// step.
        /// </summary>
        private void TriggerEcholocation(WorldGeneration world, Vector2Int center, int halfW, int halfH, int sampleCount, bool isBark)
        {
            if (_explored == null) return;
            _pulses.Add(new EchoPulse { Origin = center, MaxRadius = halfW, Progress = 0f, IsBark = isBark });
            bool modified = false; int raysCreated = 0; int rayCap = isBark ? 26 : 10;

            for (int i = 0; i < sampleCount; i++)
            {
                // Random.Range with ints excludes its upper bound, so the +1 makes both edges of
                // the box reachable.
                int tx = center.x + Random.Range(-halfW, halfW + 1), ty = center.y + Random.Range(-halfH, halfH + 1);
                if (tx < 1 || tx >= _w - 1 || ty < 1 || ty >= _h - 1) continue;
                if (IsBoundaryTile(world, tx, ty))
                {
                    // A tile seen again still gets a ray but is not repainted.
                    if (!_explored[tx, ty]) { _explored[tx, ty] = true; _pixels[ty * _w + tx] = GetBlockColor(world.GetBlock(new Vector2Int(tx, ty))); modified = true; }
                    if (raysCreated < rayCap) { _echoRays.Add(new EchoRay { Target = new Vector2Int(tx, ty), Alpha = 1.0f }); raysCreated++; }
                }
            }
            if (modified) { _mapTex.SetPixels32(_pixels); _mapTex.Apply(); }
        }

        /// <summary>
        /// Lists every active Body other than the local one; the list is cleared first, so it is
        /// empty whenever there is no local body.
        /// </summary>
        private void ScanOtherPlayers(WorldGeneration world)
        {
            _otherPlayers.Clear();
            Body localBody = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (localBody == null) return;
            Body[] bodies = Object.FindObjectsOfType<Body>();
            for (int i = 0; i < bodies.Length; i++)
            {
                Body body = bodies[i];
                if (body != null && body != localBody && body.gameObject.activeInHierarchy)
                    _otherPlayers.Add(world.WorldToBlockPos(body.transform.position));
            }
        }

        /// <summary>
        /// Adopts the new world size, drops pins, rings, rays and step progress, and replaces the
        /// texture, buffer and explored grid with fresh ones of the new size.
        /// </summary>
        private void InitMapForWorld(WorldGeneration world)
        {
            _lastWorldRef = world;
            _w = (int)world.width; _h = (int)world.height;
            _pins.Clear(); _pulses.Clear(); _echoRays.Clear(); _stepAccumDist = 0f;
            // The old texture is destroyed explicitly, since replacing the reference alone would
            // not release it.
            if (_mapTex != null) Destroy(_mapTex);
            _mapTex = new Texture2D(_w, _h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            _pixels = new Color32[_w * _h]; _explored = new bool[_w, _h];
            // With a new grid nothing is explored, so this paints everything as unexplored unless
            // full-map mode is on.
            RebuildFullTexture(world);
        }

        /// <summary>
        /// Maps fixed groups of block ids to fixed colours; id 0, which IsBoundaryTile treats as
        /// open space, is near-black blue, and any id not listed is grey.
        /// </summary>
        private Color32 GetBlockColor(ushort id)
        {
            if (id == 0) return new Color32(18, 20, 26, 255);
            if (id == 11 || id == 24) return new Color32(158, 107, 59, 255);
            if (id == 23 || id == 25 || id == 31 || id == 40) return new Color32(62, 135, 68, 255);
            if (id == 14 || id == 42) return new Color32(85, 30, 35, 255);
            if (id == 5 || id == 6 || id == 10 || id == 20 || id == 21) return new Color32(110, 145, 175, 255);
            if (id == 34 || id == 35) return new Color32(235, 190, 50, 255);
            if (id == 22 || id == 36 || id == 39) return new Color32(180, 220, 55, 255);
            if (id == 7 || id == 27 || id == 28) return new Color32(145, 220, 245, 255);
            return new Color32(88, 92, 102, 255);
        }

        /// <summary>
        /// Repaints the whole buffer; unexplored cells use a colour slightly darker than open space
        /// so the two stay distinguishable.
        /// </summary>
        private void RebuildFullTexture(WorldGeneration world)
        {
            if (_pixels == null) return;
            bool viewAll = FullMapXRay.Value; Color32 unexplored = new Color32(8, 9, 12, 255);
            for (int y = 0; y < _h; y++)
            {
                int row = y * _w;
                for (int x = 0; x < _w; x++)
                    _pixels[row + x] = (viewAll || _explored[x, y]) ? GetBlockColor(world.GetBlock(new Vector2Int(x, y))) : unexplored;
            }
            _mapTex.SetPixels32(_pixels); _mapTex.Apply();
        }

        /// <summary>
        /// Every 0.4 s repaints the explored tiles (or all tiles in full-map mode) within 10 blocks
        /// of the player, so block changes near them appear on the map; it never marks new tiles
        /// explored.
        /// </summary>
        private void RefreshVisibleArea(WorldGeneration world)
        {
            if (_mapTex == null || !_hasPlayer) return;
            int minX = Mathf.Max(0, _playerBlockPos.x - 10), maxX = Mathf.Min(_w - 1, _playerBlockPos.x + 10);
            int minY = Mathf.Max(0, _playerBlockPos.y - 10), maxY = Mathf.Min(_h - 1, _playerBlockPos.y + 10);
            bool viewAll = FullMapXRay.Value;
            for (int cy = minY; cy <= maxY; cy++)
            {
                int row = cy * _w;
                for (int cx = minX; cx <= maxX; cx++)
                { if (viewAll || _explored[cx, cy]) _pixels[row + cx] = GetBlockColor(world.GetBlock(new Vector2Int(cx, cy))); }
            }
            _mapTex.SetPixels32(_pixels); _mapTex.Apply();
        }

        /// <summary>
        /// Draws a bar of length |b - a| by rotating the GUI matrix around a; segments shorter than
        /// 1 pixel are skipped, and the matrix is restored with the colour reset to white.
        /// </summary>
        private void DrawLine(Vector2 a, Vector2 b, Color col, float width)
        {
            Vector2 diff = b - a; float angle = Mathf.Atan2(diff.y, diff.x) * Mathf.Rad2Deg;
            float len = diff.magnitude; if (len < 1f) return;
            Matrix4x4 oldM = GUI.matrix; GUI.color = col;
            // The matrix must be rotated before drawing because GUI.DrawTexture only draws
            // axis-aligned rectangles.
            GUIUtility.RotateAroundPivot(angle, a);
            GUI.DrawTexture(new Rect(a.x, a.y - width * 0.5f, len, width), _dotTex);
            GUI.color = Color.white; GUI.matrix = oldM;
        }

        /// <summary>
        /// Approximates the circle with 28 straight segments, starting and ending at the rightmost
        /// point.
        /// </summary>
        private void DrawCircleOutline(Vector2 center, float radius, Color col, float thickness)
        {
            const int segments = 28; Vector2 prev = center + new Vector2(radius, 0f);
            for (int i = 1; i <= segments; i++)
            {
                float rad = (float)i / segments * Mathf.PI * 2f;
                Vector2 cur = center + new Vector2(Mathf.Cos(rad) * radius, Mathf.Sin(rad) * radius);
                DrawLine(prev, cur, col, thickness); prev = cur;
            }
        }

        /// <summary>
        /// Puts a dark plate 5 px wider on each side behind r and a 2 px light border just outside
        /// it; the big map also gets gold corner brackets 28 px long.
        /// </summary>
        private void DrawStylizedFrame(Rect r, bool isBigMap)
        {
            GUI.color = new Color(0.04f, 0.04f, 0.06f, 0.96f);
            GUI.DrawTexture(new Rect(r.x - 5, r.y - 5, r.width + 10, r.height + 10), _dotTex);
            GUI.color = new Color(0.92f, 0.92f, 0.95f, 0.92f);
            GUI.DrawTexture(new Rect(r.x - 2, r.y - 2, r.width + 4, 2f), _dotTex);
            GUI.DrawTexture(new Rect(r.x - 2, r.yMax, r.width + 4, 2f), _dotTex);
            GUI.DrawTexture(new Rect(r.x - 2, r.y, 2f, r.height), _dotTex);
            GUI.DrawTexture(new Rect(r.xMax, r.y, 2f, r.height), _dotTex);
            if (isBigMap)
            {
                float cornerSz = 28f;
                GUI.color = new Color(1f, 0.85f, 0.25f, 0.95f);
                GUI.DrawTexture(new Rect(r.x - 6, r.y - 6, cornerSz, 4), _dotTex);
                GUI.DrawTexture(new Rect(r.x - 6, r.y - 6, 4, cornerSz), _dotTex);
                GUI.DrawTexture(new Rect(r.xMax - cornerSz + 6, r.y - 6, cornerSz, 4), _dotTex);
                GUI.DrawTexture(new Rect(r.xMax + 2, r.y - 6, 4, cornerSz), _dotTex);
                GUI.DrawTexture(new Rect(r.x - 6, r.yMax + 2, cornerSz, 4), _dotTex);
                GUI.DrawTexture(new Rect(r.x - 6, r.yMax - cornerSz + 6, 4, cornerSz), _dotTex);
                GUI.DrawTexture(new Rect(r.xMax - cornerSz + 6, r.yMax + 2, cornerSz, 4), _dotTex);
                GUI.DrawTexture(new Rect(r.xMax + 2, r.yMax - cornerSz + 6, 4, cornerSz), _dotTex);
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// Reserves a 26 px high layout cell, draws a 1 px outline (gold when highlighted) under
        /// it, and returns whether the button was clicked this event.
        /// </summary>
        private bool StyledButton(string text, float width, bool highlighted = false)
        {
            Rect r = GUILayoutUtility.GetRect(new GUIContent(text), _mapBtnStyle, GUILayout.Width(width), GUILayout.Height(26f));
            GUI.color = highlighted ? new Color(1f, 0.85f, 0.25f, 0.95f) : new Color(0.55f, 0.58f, 0.65f, 0.75f);
            GUI.DrawTexture(new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2), _dotTex);
            GUI.color = Color.white; return GUI.Button(r, text, _mapBtnStyle);
        }

        /// <summary>
        /// Draw order puts the minimap first, then the big map, then the third-eye overlay on top.
        /// </summary>
        private void OnGUI()
        {
            if (!Enabled.Value || _mapTex == null) return;
            EnsureStyles();
            if (_minimapSlideAnim > 0.001f && _hasPlayer) DrawMinimap();
            if (_bigMapAnim > 0.001f && _hasPlayer) DrawBigMapSequence();
            if (OpeningAnimation.Value && _thirdEyeAnim > 0.001f) DrawThirdEyeForeheadSequence();
        }

        /// <summary>
        /// A 190 px square in the top-right corner showing 90 blocks across, centred on the player.
        /// </summary>
        private void DrawMinimap()
        {
            float size = 190f, pad = 16f, viewRadBlocks = 45f;
            float easeOut = Mathf.SmoothStep(0f, 1f, _minimapSlideAnim);
            // Slides from fully above the screen (-222) down to 16 px with ease in and out.
            float containerY = Mathf.Lerp(-size - 32f, pad, easeOut);
            Rect outerRect = new Rect(Screen.width - size - pad, containerY, size, size);

            // Открытие большой карты по клику на миникарту
            if (_minimapSlideAnim > 0.85f && Event.current.type == EventType.MouseDown && Event.current.button == 0 && outerRect.Contains(Event.current.mousePosition))
            {
                // Clicks are accepted only once the minimap is more than 85% in place; Use
                // consumes the event so no later GUI code acts on it.
                _bigMapOpen = true; _bigMapOffset = Vector2.zero; Event.current.Use();
            }
            DrawStylizedFrame(outerRect, false);

            // UV origin is bottom-left like block y, so no flip is needed: a player at (500, 300)
            // in a 1000 x 600 world gives centre (0.5, 0.5) and half-extents 0.045 and 0.075.
            float texCenterX = _playerBlockPos.x / (float)_w, texCenterY = _playerBlockPos.y / (float)_h;
            float scaleX = viewRadBlocks / _w, scaleY = viewRadBlocks / _h;
            GUI.DrawTextureWithTexCoords(outerRect, _mapTex, new Rect(texCenterX - scaleX, texCenterY - scaleY, scaleX * 2f, scaleY * 2f));

            GUI.BeginGroup(outerRect);
            Vector2 mCenter = new Vector2(size * 0.5f, size * 0.5f);
            // 190 / 90, about 2.11 px per block.
            float mmPerBlock = size / (viewRadBlocks * 2f);

            foreach (var p in _pulses)
            {
                // Rings are drawn around the minimap centre, that is around the player's current
                // position rather than the place they were fired.
                float mmRadius = p.MaxRadius * p.Progress * mmPerBlock;
                Color c = CurrentSelfColor; c.a = (1f - p.Progress) * (p.IsBark ? 0.85f : 0.45f);
                DrawCircleOutline(mCenter, mmRadius, c, p.IsBark ? 2.2f : 1.2f);
            }
            foreach (var ray in _echoRays)
            {
                // Block y grows upward while GUI y grows downward, hence the negated vertical
                // offset.
                Vector2 target = mCenter + new Vector2((ray.Target.x - _playerBlockPos.x) * mmPerBlock, -((ray.Target.y - _playerBlockPos.y) * mmPerBlock));
                Color c = CurrentSelfColor; c.a = ray.Alpha * 0.75f;
                DrawLine(mCenter, target, c, 1.0f);
            }

            Color oppCol = CurrentOppositePinColor;
            foreach (var pin in _pins)
            {
                float px = (pin.Pos.x - _playerBlockPos.x) * mmPerBlock, py = -((pin.Pos.y - _playerBlockPos.y) * mmPerBlock);
                // Pins (and other players below) outside the visible square are skipped, since the
                // group does not clip the dot at its edge.
                if (Mathf.Abs(px) <= size * 0.5f && Mathf.Abs(py) <= size * 0.5f)
                { GUI.color = oppCol; GUI.DrawTexture(new Rect(mCenter.x + px - 3f, mCenter.y + py - 3f, 6f, 6f), _dotTex); }
            }

            GUI.color = new Color(0.2f, 0.85f, 1f, 1f);
            foreach (var o in _otherPlayers)
            {
                float px = (o.x - _playerBlockPos.x) * mmPerBlock, py = -((o.y - _playerBlockPos.y) * mmPerBlock);
                if (Mathf.Abs(px) <= size * 0.5f && Mathf.Abs(py) <= size * 0.5f)
                    GUI.DrawTexture(new Rect(mCenter.x + px - 3f, mCenter.y + py - 3f, 6f, 6f), _dotTex);
            }
            GUI.color = CurrentSelfColor; GUI.DrawTexture(new Rect(mCenter.x - 3f, mCenter.y - 3f, 6f, 6f), _dotTex);
            GUI.color = Color.white; GUI.EndGroup();

            string hintText = IsEn ? $"{BigMapKey.Value}: Map | {MinimapKey.Value}: Hide" : $"{BigMapKey.Value}: Карта | {MinimapKey.Value}: Скрыть";
            GUI.Label(new Rect(outerRect.x, outerRect.yMax + 5f, outerRect.width, 20f), $"<size=11><color=#DDDDDD>{hintText}</color></size>");
        }

        private void DrawThirdEyeForeheadSequence()
        {
            float sw = Screen.width, sh = Screen.height; Vector2 center = new Vector2(sw * 0.5f, sh * 0.5f);
            float phase = 1f - _thirdEyeAnim;
            // Sine of the phase fades the overlay in and out, peaking at phase 0.5.
            float localAlpha = Mathf.Sin(phase * Mathf.PI);

            // Плавное нарастание и спад затемнения экрана
            GUI.color = new Color(0, 0, 0, localAlpha * 0.86f); GUI.DrawTexture(new Rect(0, 0, sw, sh), _dotTex);
            GUI.color = Color.white;

            if (_texHead != null)
            {
                // The head image takes 62% of the smaller screen side, centred.
                float headS = Mathf.Min(sw, sh) * 0.62f;
                Rect headR = new Rect(center.x - headS * 0.5f, center.y - headS * 0.5f, headS, headS);
                GUI.color = new Color(1, 1, 1, localAlpha); GUI.DrawTexture(headR, _texHead);

                // Позиция глаза (на лбу между бровей посреди головы)
                Vector2 eb = new Vector2(headR.center.x, headR.y + headR.height * 0.29f);
                // The eye is 30% of the head's width and 72% as tall as it is wide.
                float es = headS * 0.30f, eh = es * 0.72f;

                if (_thirdEyeOpeningMode)
                {
                    // Открытие: сначала закрытый глаз, затем раскрывающийся.
                    if (phase < 0.42f && _texEyeClosed != null)
                    {
                        // The closed eye shows for the first 42% of the sequence.
                        GUI.DrawTexture(new Rect(eb.x - es * 0.5f, eb.y - eh * 0.5f, es, eh), _texEyeClosed);
                    }
                    else if (_texEyeOpen != null)
                    {
                        // The opening eye grows from 0.6 to 1.05 of its size between phase 0.42
                        // and 0.67, then stays at that size.
                        float localT = Mathf.Clamp01((phase - 0.42f) / 0.25f);
                        float tightScale = Mathf.SmoothStep(0.6f, 1.05f, localT);
                        GUI.DrawTexture(new Rect(eb.x - es * 0.5f * tightScale, eb.y - eh * 0.5f * tightScale, es * tightScale, eh * tightScale), _texEyeOpen);
                    }
                }
                else
                {
                    // Закрытие: сначала открытый глаз.
                    if (phase < 0.35f && _texEyeOpen != null)
                    {
                        // The open eye shows for the first 35% before it is replaced by the closed
                        // one.
                        GUI.DrawTexture(new Rect(eb.x - es * 0.5f, eb.y - eh * 0.5f, es, eh), _texEyeOpen);
                    }
                    // Затем закрытый глаз со стежками поверх.
                    else
                    {
                        if (_texEyeClosed != null) GUI.DrawTexture(new Rect(eb.x - es * 0.5f, eb.y - eh * 0.5f, es, eh), _texEyeClosed);
                        // Stitches fade in between phase 0.38 and 0.58 and fade out with the
                        // overlay.
                        float v = Mathf.Clamp01((phase - 0.38f) / 0.20f) * localAlpha;
                        Color veilCol = new Color(0.95f, 0.95f, 0.98f, v), veilShadow = new Color(0.05f, 0.05f, 0.08f, v);
                        float wd = es * 0.68f; int stitches = 5;
                        for (int i = 0; i < stitches; i++)
                        {
                            // With 5 stitches t is -0.5, -0.25, 0, 0.25, 0.5, spreading them over
                            // 68% of the eye width, and each one slants the opposite way to the
                            // previous.
                            float t = stitches <= 1 ? 0f : (float)i / (stitches - 1) - 0.5f;
                            float sx = eb.x + t * wd, sv = i % 2 == 0 ? 5f : -5f;
                            Vector2 ps = new Vector2(sx - sv, eb.y - eh * 0.24f), pe = new Vector2(sx + sv, eb.y + eh * 0.24f);
                            // The shadow is drawn first, offset by 1.5 px, so the light stitch
                            // sits on top.
                            DrawLine(ps + new Vector2(1.5f, 1.5f), pe + new Vector2(1.5f, 1.5f), veilShadow, 3.5f);
                            DrawLine(ps, pe, veilCol, 2.0f);
                        }
                    }
                }
                GUI.color = Color.white;
            }
        }

        /// <summary>
        /// Plays the opening as phases of _bigMapAnim: an open eye fades in up to 0.29, a closed
        /// eye shows from 0.28 and fades out between 0.40 and 0.48, the screen dims from 0.26 to
        /// 0.48, the hands move from 0.42 to 0.995, and the map frame widens from the centre from
        /// 0.64 to 1. Closing runs the same phases backwards.
        /// </summary>
        private void DrawBigMapSequence()
        {
            float sw = Screen.width, sh = Screen.height; Vector2 center = new Vector2(sw * 0.5f, sh * 0.5f);
            // Margins are 12% of the width and 16% of the height, but at least 140 and 110 px.
            float padX = Mathf.Max(140f, sw * 0.12f), padY = Mathf.Max(110f, sh * 0.16f);
            Rect bigBounds = new Rect(padX, padY, sw - padX * 2f, sh - padY * 2f);

            // 0 up to 0.64 and 1 at 1.0, so the frame only starts widening after the hands have
            // entered.
            float frameExpand = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_bigMapAnim - 0.64f) / 0.36f));
            // Reaches its full darkness of 0.8 at 0.48.
            float dimAlpha = Mathf.SmoothStep(0f, 0.8f, Mathf.Clamp01((_bigMapAnim - 0.26f) / 0.22f));

            if (dimAlpha > 0.01f)
            {
                GUI.color = new Color(0, 0, 0, dimAlpha);
                // Before the frame appears, the whole screen is dimmed in one rectangle.
                if (frameExpand <= 0.01f) GUI.DrawTexture(new Rect(0, 0, sw, sh), _dotTex);
                else
                {
                    // Once the frame exists, the dim is drawn as four rectangles around its
                    // current opening so the frame's own dark plate is not darkened twice.
                    float curW = bigBounds.width * frameExpand, blackX = center.x - curW * 0.5f, winTop = bigBounds.y, winH = bigBounds.height;
                    GUI.DrawTexture(new Rect(0, 0, sw, winTop), _dotTex); GUI.DrawTexture(new Rect(0, winTop + winH, sw, sh - (winTop + winH)), _dotTex);
                    GUI.DrawTexture(new Rect(0, winTop, blackX, winH), _dotTex); GUI.DrawTexture(new Rect(blackX + curW, winTop, sw - (blackX + curW), winH), _dotTex);
                }
                GUI.color = Color.white;
            }

            if (frameExpand > 0.01f)
            {
                float curW = bigBounds.width * frameExpand; Rect frameRect = new Rect(center.x - curW * 0.5f, bigBounds.y, curW, bigBounds.height);
                DrawStylizedFrame(frameRect, true);
                GUI.color = new Color(0.05f, 0.06f, 0.08f, 0.96f); GUI.DrawTexture(frameRect, _dotTex); GUI.color = Color.white;
                GUI.BeginGroup(frameRect);
                // Contents are laid out at full width and shifted left by half the hidden width,
                // so as the clipping group widens the map is revealed from the middle outward;
                // with full width 1000 and current width 400, relX is -300.
                float relX = -(bigBounds.width - curW) * 0.5f;
                // Input on the map is accepted only once the frame is more than 92% open.
                DrawBigMapContents(new Rect(relX, 0, bigBounds.width, bigBounds.height), frameExpand > 0.92f);
                GUI.EndGroup();
            }

            if (OpeningAnimation.Value)
            {
                if (_bigMapAnim < 0.29f && _texEyeOpen != null)
                {
                    // The open eye grows from 0.7 to 1.12 of its size and fades in, completing by
                    // 0.14.
                    float step = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_bigMapAnim / 0.14f));
                    float eyeScale = Mathf.Lerp(0.7f, 1.12f, step);
                    float eyeW = 460f * eyeScale, eyeH = 332f * eyeScale;
                    GUI.color = new Color(1, 1, 1, step);
                    GUI.DrawTexture(new Rect(center.x - eyeW * 0.5f, center.y - eyeH * 0.5f, eyeW, eyeH), _texEyeOpen);
                    GUI.color = Color.white;
                }
                else if (_bigMapAnim >= 0.28f && _bigMapAnim < 0.48f && _texEyeClosed != null)
                {
                    // The closed eye stays opaque until 0.40 and fades to nothing by 0.48.
                    float step = 1f - Mathf.Clamp01((_bigMapAnim - 0.40f) / 0.08f);
                    float eyeW = 535f, eyeH = 385f;
                    GUI.color = new Color(1, 1, 1, step);
                    GUI.DrawTexture(new Rect(center.x - eyeW * 0.5f, center.y - eyeH * 0.5f, eyeW, eyeH), _texEyeClosed);
                    GUI.color = Color.white;
                }
            }

            if (OpeningAnimation.Value && _bigMapAnim > 0.42f && _bigMapAnim < 0.995f && _texHand != null)
            {
                float targetH = sh * 0.94f;
                // The hand is 94% of the screen height, with its width set by a fixed
                // width-to-height ratio.
                float drawW = targetH * 0.83664775f;
                float cx, bob = 0f, basePY;
                // The hand slides in from the left between 0.42 and 0.60, taps once between 0.60
                // and 0.66 (bob rises 0 to 1 to 0), then slides back off to the left up to 1.0.
                if (_bigMapAnim < 0.60f) { float slide = Mathf.SmoothStep(0f, 1f, (_bigMapAnim - 0.42f) / 0.18f); cx = Mathf.Lerp(-drawW * 0.4f, center.x - 16f, slide); }
                else if (_bigMapAnim < 0.66f) { float tap = Mathf.Sin((_bigMapAnim - 0.60f) / 0.06f * Mathf.PI); cx = center.x - 6f + tap * 18f; bob = tap; }
                else { float exit = Mathf.SmoothStep(0f, 1f, (_bigMapAnim - 0.66f) / 0.34f); cx = Mathf.Lerp(center.x - 10f, -drawW - 60f, exit); }
                // During the tap the hand lifts by up to 20 px.
                basePY = sh - targetH + 18f - bob * 20f;
                if (bob > 0.05f)
                {
                    // A glow up to 240 px wide flashes at the screen centre with the tap.
                    float glowSize = 240f * bob; GUI.color = new Color(1, 0.95f, 0.75f, bob * 0.55f);
                    GUI.DrawTexture(new Rect(center.x - glowSize * 0.5f, center.y - glowSize * 0.5f, glowSize, glowSize), _dotTex); GUI.color = Color.white;
                }
                Rect r = new Rect(cx - drawW * 0.68f, basePY, drawW, targetH);
                GUI.DrawTexture(r, _texHand);
                // Mirroring around the screen centre draws the same hand a second time as the
                // right hand.
                Matrix4x4 oldM = GUI.matrix; GUIUtility.ScaleAroundPivot(new Vector2(-1f, 1f), center);
                GUI.DrawTexture(r, _texHand); GUI.matrix = oldM;
            }
        }

        /// <summary>
        /// Draws a hue wheel in the bottom-left of the map and a zoom dial in the bottom-right;
        /// mouse input on them is read only when interactive, within 0.55 of the knob size (46.2
        /// px) of each centre.
        /// </summary>
        private void DrawCornerKnobs(Rect mapArea, bool interactive)
        {
            float knobSz = 84f;

            Rect leftRect = new Rect(mapArea.x + 14f, mapArea.yMax - knobSz - 14f, knobSz, knobSz);
            Vector2 lCenter = leftRect.center;
            GUI.color = new Color(0.05f, 0.05f, 0.08f, 0.88f); GUI.DrawTexture(new Rect(leftRect.x - 4, leftRect.y - 4, knobSz + 8, knobSz + 8), _dotTex);
            GUI.color = Color.white; GUI.DrawTexture(leftRect, _hueWheelTex);

            float hueRad = PlayerHue.Value * Mathf.PI * 2f;
            // The pointer sits at the player's hue angle measured in GUI space, at 37% of the knob
            // size from the centre.
            Vector2 ptr = lCenter + new Vector2(Mathf.Cos(hueRad) * (knobSz * 0.37f), Mathf.Sin(hueRad) * (knobSz * 0.37f));
            GUI.color = Color.black; GUI.DrawTexture(new Rect(ptr.x - 5f, ptr.y - 5f, 10f, 10f), _dotTex);
            GUI.color = CurrentSelfColor; GUI.DrawTexture(new Rect(ptr.x - 3.5f, ptr.y - 3.5f, 7f, 7f), _dotTex);
            // Two small swatches compare the player colour and the pin colour side by side.
            GUI.color = CurrentSelfColor; GUI.DrawTexture(new Rect(lCenter.x - 10f, lCenter.y - 6f, 9f, 12f), _dotTex);
            GUI.color = CurrentOppositePinColor; GUI.DrawTexture(new Rect(lCenter.x + 1f, lCenter.y - 6f, 9f, 12f), _dotTex);
            GUI.color = Color.white;

            if (interactive)
            {
                if (Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseDrag)
                {
                    if (Event.current.button == 0 &&
                        Vector2.Distance(Event.current.mousePosition, lCenter) <= knobSz * 0.55f)
                    {
                        Vector2 dir = Event.current.mousePosition - lCenter;
                        // The mouse angle becomes the new hue, so clicking or dragging anywhere on
                        // the wheel picks a colour.
                        PlayerHue.Value = Mathf.Repeat(Mathf.Atan2(dir.y, dir.x) / (2f * Mathf.PI), 1f);
                        Event.current.Use();
                    }
                }
            }

            Rect rightRect = new Rect(mapArea.xMax - knobSz - 14f, mapArea.yMax - knobSz - 14f, knobSz, knobSz);
            Vector2 rCenter = rightRect.center;
            GUI.color = new Color(0.05f, 0.05f, 0.08f, 0.88f); GUI.DrawTexture(new Rect(rightRect.x - 4, rightRect.y - 4, knobSz + 8, knobSz + 8), _dotTex);
            DrawCircleOutline(rCenter, knobSz * 0.42f, new Color(0.85f, 0.85f, 0.9f, 0.9f), 2.5f);
            // Zoom 0.6..12 maps to an angle of -2.3..2.3 rad, turned by a quarter turn so mid zoom
            // points straight up: zoom 6.3 gives 0.5, angle -π/2, directly above the centre.
            float zNorm = Mathf.InverseLerp(0.6f, 12.0f, _bigMapZoom), ang = Mathf.Lerp(-2.3f, 2.3f, zNorm) - Mathf.PI / 2f;
            Vector2 zp = rCenter + new Vector2(Mathf.Cos(ang) * (knobSz * 0.36f), Mathf.Sin(ang) * (knobSz * 0.36f));
            DrawLine(rCenter, zp, new Color(1f, 0.85f, 0.25f, 1f), 3f);
            GUI.Label(new Rect(rightRect.x, rCenter.y + 10f, knobSz, 20f), $"<size=10><color=#FFD94A>   x{_bigMapZoom:F1}</color></size>");

            if (interactive)
            {
                if (Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseDrag)
                {
                    if (Event.current.button == 0 &&
                        Vector2.Distance(Event.current.mousePosition, rCenter) <= knobSz * 0.55f)
                    {
                        Vector2 dir = Event.current.mousePosition - rCenter;
                        // Inverse of the mapping above: a quarter turn makes straight up 0, then
                        // the angle is wrapped into -π..π.
                        float sang = Mathf.Atan2(dir.y, dir.x) + Mathf.PI / 2f;
                        if (sang > Mathf.PI) sang -= Mathf.PI * 2f;
                        // Clamping to ±2.3 sends clicks in the gap at the bottom to the nearest
                        // end of the range.
                        float normV = Mathf.InverseLerp(-2.3f, 2.3f, Mathf.Clamp(sang, -2.3f, 2.3f));
                        _bigMapZoom = Mathf.Lerp(0.6f, 12.0f, normV);
                        Event.current.Use();
                    }
                }
            }
        }

        /// <summary>
        /// Draws the toolbar, the zoomed and panned map with its rings, rays, pins and players,
        /// then the corner knobs, and finally handles scrolling, dragging and right-click pins;
        /// localWinRect is in the frame group's coordinates.
        /// </summary>
        private void DrawBigMapContents(Rect localWinRect, bool interactive)
        {
            // The map area starts 44 px below the window top to leave room for the toolbar row.
            Rect mapArea = new Rect(localWinRect.x + 12f, localWinRect.y + 44f, localWinRect.width - 24f, localWinRect.height - 56f);
            float totalW = _w * _bigMapZoom, totalH = _h * _bigMapZoom;
            // The player's offset inside the map image, with y flipped because the image's top row
            // is the highest block row; drawX and drawY place the player at the area centre plus
            // the pan.
            float oX = _playerBlockPos.x * _bigMapZoom, oY = (_h - _playerBlockPos.y) * _bigMapZoom;
            float drawX = mapArea.width * 0.5f - oX + _bigMapOffset.x, drawY = mapArea.height * 0.5f - oY + _bigMapOffset.y;

            GUILayout.BeginArea(new Rect(localWinRect.x + 12f, localWinRect.y + 10f, localWinRect.width - 24f, 30f));
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("<b>Solnorel</b> (ПКМ — метка)", "<b>Solnorel</b> (RMB — pin)"));
            if (StyledButton(T("Очист.", "Clear"), 62f)) _pins.Clear();
            if (StyledButton(FullMapXRay.Value ? T("Режим: Вся карта", "Mode: Full Map") : T("Режим: Чип (Эхо)", "Mode: Chip Echo"), 142f, FullMapXRay.Value))
            {
                // The texture has to be rebuilt because only explored cells were painted while
                // full-map mode was off.
                FullMapXRay.Value = !FullMapXRay.Value; RebuildFullTexture(WorldGeneration.world);
                // Switching to full map plays the opening third-eye overlay, switching back plays
                // the closing one.
                if (OpeningAnimation.Value) { _thirdEyeOpeningMode = FullMapXRay.Value; _thirdEyeAnim = 1f; }
            }
            if (StyledButton(ShowMinimap.Value ? T($"Мини: ВКЛ [{MinimapKey.Value}]", $"Mini: ON [{MinimapKey.Value}]") : T($"Мини: ВЫКЛ [{MinimapKey.Value}]", $"Mini: OFF [{MinimapKey.Value}]"), 122f, ShowMinimap.Value)) ShowMinimap.Value = !ShowMinimap.Value;
            if (StyledButton(OpeningAnimation.Value ? T("Аним: ВКЛ", "Anim: ON") : T("Аним: ВЫКЛ", "Anim: OFF"), 88f, OpeningAnimation.Value)) OpeningAnimation.Value = !OpeningAnimation.Value;
            // Any value other than EN switches to EN, and EN switches to RU.
            if (StyledButton(IsEn ? "EN" : "RU", 38f)) Language.Value = IsEn ? "RU" : "EN";
            if (StyledButton(T("Центр", "Center"), 60f)) _bigMapOffset = Vector2.zero;
            if (StyledButton(T($"Закрыть [{BigMapKey.Value}]", $"Close [{BigMapKey.Value}]"), 96f)) _bigMapOpen = false;
            GUILayout.EndHorizontal(); GUILayout.EndArea();

            GUI.BeginGroup(mapArea);
            // GUI.DrawTexture shows the texture upright, so block row y appears (_h - y) * zoom
            // pixels below the image top, the same mapping used for every marker.
            GUI.DrawTexture(new Rect(drawX, drawY, totalW, totalH), _mapTex);
            // Rings and rays on the big map are centred on the player's current position.
            Vector2 playerPoint = new Vector2(drawX + _playerBlockPos.x * _bigMapZoom, drawY + (_h - _playerBlockPos.y) * _bigMapZoom);

            foreach (var p in _pulses)
            {
                float screenRad = p.MaxRadius * p.Progress * _bigMapZoom;
                Color c = CurrentSelfColor; c.a = (1f - p.Progress) * (p.IsBark ? 0.85f : 0.45f);
                DrawCircleOutline(playerPoint, screenRad, c, p.IsBark ? 2.5f : 1.4f);
            }
            foreach (var ray in _echoRays)
            {
                Vector2 targetS = new Vector2(drawX + ray.Target.x * _bigMapZoom, drawY + (_h - ray.Target.y) * _bigMapZoom);
                Color c = CurrentSelfColor; c.a = ray.Alpha * 0.8f;
                DrawLine(playerPoint, targetS, c, 1.3f);
            }

            Color oppCol = CurrentOppositePinColor;
            foreach (var pin in _pins)
            {
                float px = drawX + pin.Pos.x * _bigMapZoom, py = drawY + (_h - pin.Pos.y) * _bigMapZoom;
                GUI.color = Color.black; GUI.DrawTexture(new Rect(px - 5f, py - 5f, 10f, 10f), _dotTex);
                GUI.color = oppCol; GUI.DrawTexture(new Rect(px - 4f, py - 4f, 8f, 8f), _dotTex);
            }
            GUI.color = new Color(0.2f, 0.85f, 1f, 1f);
            foreach (var o in _otherPlayers)
            {
                float px = drawX + o.x * _bigMapZoom, py = drawY + (_h - o.y) * _bigMapZoom;
                GUI.DrawTexture(new Rect(px - 4f, py - 4f, 8f, 8f), _dotTex);
            }
            GUI.color = CurrentSelfColor; GUI.DrawTexture(new Rect(playerPoint.x - 4f, playerPoint.y - 4f, 8f, 8f), _dotTex);
            GUI.color = Color.white; GUI.EndGroup();
            DrawCornerKnobs(mapArea, interactive);

            if (interactive)
            {
                Event e = Event.current;
                if (mapArea.Contains(e.mousePosition))
                {
                    // Each scroll unit changes zoom by 0.25 within 0.6..12; the view stays centred
                    // on the player plus the pan.
                    if (e.type == EventType.ScrollWheel) { _bigMapZoom = Mathf.Clamp(_bigMapZoom - e.delta.y * 0.25f, 0.6f, 12f); e.Use(); }
                    else if (e.type == EventType.MouseDown && e.button == 0) { _isDragging = true; _lastMousePos = e.mousePosition; e.Use(); }
                    else if (e.type == EventType.MouseDown && e.button == 1)
                    {
                        // The mouse position is made relative to the map group so it matches drawX
                        // and drawY.
                        Vector2 mLocal = e.mousePosition - mapArea.position;
                        // Reverses the drawing mapping and clamps into the world, so a click
                        // beyond the image pins the nearest edge block.
                        int bx = Mathf.Clamp(Mathf.RoundToInt((mLocal.x - drawX) / _bigMapZoom), 0, _w - 1);
                        int by = Mathf.Clamp(_h - Mathf.RoundToInt((mLocal.y - drawY) / _bigMapZoom), 0, _h - 1);
                        Vector2Int clickBlock = new Vector2Int(bx, by);
                        // A pin within 12 screen pixels is removed instead of adding a new one,
                        // e.g. 4.8 blocks at zoom 2.5; only the first match is removed.
                        int found = _pins.FindIndex(p => Vector2Int.Distance(p.Pos, clickBlock) <= 12f / _bigMapZoom);
                        if (found >= 0) _pins.RemoveAt(found); else _pins.Add(new MapPin { Pos = clickBlock });
                        e.Use();
                    }
                }
                // Dragging keeps panning even after the cursor leaves the map area, until a
                // MouseUp event arrives.
                if (_isDragging && e.type == EventType.MouseDrag) { _bigMapOffset += (e.mousePosition - _lastMousePos); _lastMousePos = e.mousePosition; e.Use(); }
                else if (_isDragging && e.type == EventType.MouseUp) _isDragging = false;
            }
        }
    }
}
