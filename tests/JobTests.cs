using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Solnorel.Tests
{
    /// <summary>
    /// One test for each job of the plugin, in the order of the jobs list.
    /// </summary>
    public class JobTests : PluginHost
    {
        [Fact]
        public void LoadBindsTheSettingsCreatesTheAssetsFolderAndLogs()
        {
            Load();
            string config = File.ReadAllText(ConfigPath);
            foreach (string entry in new[] { "[General]", "Enabled = True", "ShowMinimap = True", "FullMapXRay = False", "[Appearance]", "OpeningAnimation = True", "Language = RU", "PlayerHue = 0.35", "[Controls]", "BigMapKey = M", "ToggleMinimapKey = N" })
                Assert.Contains(entry, config);
            Assert.True(Directory.Exists(AssetsDir));
            Assert.Contains("Solnorel v3.2.0 loaded!", Log.ToString());
        }

        [Fact]
        public void TheMapRevealsTheBoxAroundThePlayerAndRecoloursChangedBlocks()
        {
            Start();
            // The revealed box reaches exactly five blocks from (50, 30). Column 55 and row 35 are
            // known, while column 56 and row 36 still show Unexplored.
            Assert.True(Same(Pixel(50, 30), Air) && Same(Pixel(55, 35), Dirt) && Same(Pixel(45, 25), Dirt));
            Assert.True(Same(Pixel(56, 31), Unexplored) && Same(Pixel(50, 36), Unexplored));
            Assert.True(Unexplored.r + Unexplored.g + Unexplored.b < Air.r + Air.g + Air.b);

            // Both blocks change after Start. After half a second, only the one inside the box at
            // (52, 31) takes the new colour, and the one at (60, 31) outside it stays unexplored.
            World.SetBlock(52, 31, 34);
            World.SetBlock(60, 31, 34);
            Run(0.5f);
            Assert.True(Same(Pixel(52, 31), new Color32(235, 190, 50, 255)));
            Assert.True(Same(Pixel(60, 31), Unexplored));
        }

        [Fact]
        public void WalkingThreeBlocksFiresAPulseAndBarkFiresAWiderOne()
        {
            Start();
            // Steps the player one column per frame from 51 to 53 before the rays are counted.
            for (int x = 51; x <= 53; x++)
            {
                MoveTo(Player, x, 30);
                Run(1f / 60f);
            }
            Assert.InRange(FreshRays(), 1, 10);
            // Tiles beyond the first box must lie within 25 columns and 15 rows of (53, 30), and
            // never on a row divisible by 3.
            Vector2Int[] echoed = ExploredTiles().Where(p => p.x < 45 || p.x > 58 || p.y < 25 || p.y > 35).ToArray();
            Assert.NotEmpty(echoed);
            Assert.All(echoed, p => Assert.True(System.Math.Abs(p.x - 53) <= 25 && System.Math.Abs(p.y - 30) <= 15 && p.y % 3 != 0));

            Run(0.5f);
            // B fires exactly 26 rays, and at least one tile is revealed beyond the ±25 and ±15
            // limit of the walking pulse.
            Run(1f / 60f, KeyCode.B);
            Assert.Equal(26, FreshRays());
            Assert.Contains(ExploredTiles(), p => System.Math.Abs(p.x - 53) > 25 || System.Math.Abs(p.y - 30) > 15);

            Run(1f);
            // After one more second, no textures in SelfColor with alpha below 1 remain.
            Assert.DoesNotContain(EngineLoop.Textures, t => Same(t.Color, SelfColor) && t.Color.a < 1f);
        }

        [Fact]
        public void TheMinimapShowsNinetyBlocksAroundThePlayerAndHides()
        {
            Start();
            DrawnTexture minimap = Maps(false).Single();
            // 1074 + 190 + 16 = 1280, so the square keeps 16 px from the right and top edges of a
            // 1280-wide screen.
            Assert.Equal(new Rect(1074f, 16f, 190f, 190f), minimap.Rect);
            Assert.Equal(0.05, minimap.TexCoords.x, 0.001);
            Assert.Equal(0.9, minimap.TexCoords.width, 0.001);
            Assert.Equal(1.5, minimap.TexCoords.height, 0.001);
            // The own dot sits at the square's centre: 1074 + 95 = 1169 and 16 + 95 = 111.
            Assert.True(Near(new Vector2(1169f, 111f), Dots(SelfColor, 6f).Single().Rect.center));
            Assert.Contains(Texts(false), t => t.Text.Contains("M: Карта | N: Скрыть"));

            Run(0.5f, KeyCode.N);
            Assert.Empty(Maps(false));
            Run(0.5f, KeyCode.N);
            // (1100, 100) lies inside the square (x 1074 to 1264, y 16 to 206). The next Run then
            // shows the big map.
            Send(EventType.MouseDown, new Vector2(1100f, 100f));
            Run(2f);
            Assert.Single(Maps(true));
            // Turning the minimap off from the big map's button keeps it hidden after M closes
            // that map.
            ClickButton("Мини: ВКЛ [N]");
            Run(1f, KeyCode.M);
            Assert.Empty(Maps(false));
        }

        [Fact]
        public void MOpensTheBigMapInSequenceCentredOnThePlayer()
        {
            Start(images: true);
            // The cursor starts hidden and locked. It must come back visible and unlocked once the
            // map is open.
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
            Dictionary<string, int> firstSeen = new Dictionary<string, int>();
            List<float> frameWidths = new List<float>();
            for (int frame = 0; frame < 120; frame++)
            {
                // M is sent only on the first of 120 frames, which is two seconds at 60 fps.
                Run(1f / 60f, frame == 0 ? KeyCode.M : KeyCode.None);
                DrawnTexture[] images = Images();
                // Each stage is recognised by size or colour: a 535-wide image, a smaller image
                // under 400 high, two images 676.8 high, and a full-width texture with zero red
                // and alpha above zero. firstSeen keeps the first frame each appears.
                if (images.Any(t => t.Rect.width == 535f)) firstSeen.TryAdd("closed eye", frame);
                if (images.Any(t => t.Rect.width < 535f && t.Rect.height < 400f)) firstSeen.TryAdd("open eye", frame);
                if (images.Count(t => System.Math.Abs(t.Rect.height - 676.8f) < 0.1f) == 2) firstSeen.TryAdd("hands", frame);
                if (EngineLoop.Textures.Any(t => t.Rect.width == 1280f && t.Color.a > 0f && t.Color.r == 0f)) firstSeen.TryAdd("dim", frame);
                // Collects the width of the dark 489.6-high panel on every frame. The widths must
                // never shrink and must grow from under 100 to 972.8.
                frameWidths.AddRange(EngineLoop.Textures.Where(t => Same(t.Color, new Color(0.05f, 0.06f, 0.08f)) && System.Math.Abs(t.Rect.height - 489.6f) < 0.01f).Select(t => t.Rect.width));
            }
            Assert.True(firstSeen["open eye"] < firstSeen["closed eye"] && firstSeen["dim"] < firstSeen["closed eye"]);
            Assert.True(firstSeen["closed eye"] < firstSeen["hands"]);
            Assert.True(frameWidths.Count > 10 && frameWidths[0] < 100f);
            Assert.Equal(frameWidths.OrderBy(w => w), frameWidths);
            Assert.Equal(972.8, frameWidths.Last(), 0.01);

            Rect map = Maps(true).Single().Rect;
            Assert.Equal(250.0, map.width, 0.01);
            // The big map must be 250 px wide and centred on block (50, 30).
            Assert.True(Near(BigMapCentre, ScreenOf(50, 30)));
            Assert.True(Cursor.visible && Cursor.lockState == CursorLockMode.None);
            ClickButton("Закрыть [M]");
            Run(1f);
            Assert.Empty(Maps(true));
        }

        [Fact]
        public void RightClickPinsABlockAndClearRemovesThem()
        {
            Start();
            Run(2f, KeyCode.M);
            // Button 1 is the right button, and the pin must be drawn as an 8-px dot centred on
            // block (60, 40).
            Send(EventType.MouseDown, ScreenOf(60, 40), 1);
            Assert.True(Near(ScreenOf(60, 40), Dots(PinColor, 8f).Single().Rect.center));
            // A second right click 5 px from the pin removes it rather than adding another.
            Send(EventType.MouseDown, ScreenOf(60, 40) + new Vector2(5f, 5f), 1);
            Assert.Empty(Dots(PinColor, 8f));

            Send(EventType.MouseDown, ScreenOf(60, 40), 1);
            Send(EventType.MouseDown, ScreenOf(30, 20), 1);
            Assert.Equal(2, Dots(PinColor, 8f).Length);
            // Both pins show as 6-px dots once M has closed the big map for a second.
            Run(1f, KeyCode.M);
            Assert.Equal(2, Dots(PinColor, 6f).Length);
            Run(2f, KeyCode.M);
            ClickButton("Очист.");
            Assert.Empty(Dots(PinColor, 8f));
        }

        [Fact]
        public void OtherPlayersShowAsCyanDotsOnBothMaps()
        {
            Body other = AddBody(70, 30);
            Color cyan = new Color(0.2f, 0.85f, 1f);
            Start();
            // The other body stands 20 columns right of the player, so its dot is 20 × 190 / 90 px
            // right of centre. That means the 190-px square spans 90 blocks.
            Assert.True(Near(new Vector2(1169f + 20f * 190f / 90f, 111f), Dots(cyan, 6f).Single().Rect.center));

            MoveTo(other, 60, 33);
            Run(2f, KeyCode.M);
            Assert.True(Near(ScreenOf(60, 33), Dots(cyan, 8f).Single().Rect.center));
        }

        [Fact]
        public void TheModeButtonSwitchesToTheFullMapWithTheThirdEye()
        {
            Start(images: true);
            Run(2f, KeyCode.M);
            // Block (10, 10) is outside the revealed box, so it reads Unexplored until the mode
            // button shows the whole map as Dirt.
            Assert.True(Same(Pixel(10, 10), Unexplored));

            ClickButton("Режим: Чип (Эхо)");
            Assert.True(Same(Pixel(10, 10), Dirt));
            (List<Texture> eyes, bool head, bool stitches) opening = WatchThirdEye();
            Assert.True(opening.head && !opening.stitches);
            Assert.Equal(2, opening.eyes.Count);

            ClickButton("Режим: Вся карта");
            Assert.True(Same(Pixel(10, 10), Unexplored) && Same(Pixel(50, 30), Air));
            (List<Texture> eyes, bool head, bool stitches) closing = WatchThirdEye();
            Assert.True(closing.head && closing.stitches);
            // Closing shows the same eye images as opening in reverse order, and only closing
            // shows the stitches colour.
            Assert.Equal(opening.eyes.AsEnumerable().Reverse(), closing.eyes);
        }

        /// <summary>
        /// Plays 1.5 s and gives the eye images in the order they first show, whether the head showed and whether
        /// the stitches did.
        /// </summary>
        private static (List<Texture> eyes, bool head, bool stitches) WatchThirdEye()
        {
            List<Texture> eyes = new List<Texture>();
            bool head = false, stitches = false;
            // Ninety frames at 60 fps make 1.5 s. Images wider than 400 px count as the head and
            // narrower ones as eyes, each texture kept once in order of first appearance.
            for (int frame = 0; frame < 90; frame++)
            {
                Run(1f / 60f);
                head |= Images().Any(t => t.Rect.width > 400f);
                eyes.AddRange(Images().Where(t => t.Rect.width < 400f && !eyes.Contains(t.Texture)).Select(t => t.Texture));
                stitches |= EngineLoop.Textures.Any(t => Same(t.Color, new Color(0.95f, 0.95f, 0.98f)) && t.Color.a > 0.01f);
            }
            return (eyes, head, stitches);
        }

        [Fact]
        public void TheKnobsSetTheHueFromTheRingUnderTheClickAndTheZoomFromTheAngle()
        {
            Start();
            Run(2f, KeyCode.M);
            Send(EventType.MouseDown, ScreenOf(60, 40), 1);
            // The ring is the only drawn 128-texel-wide texture.
            DrawnTexture ring = EngineLoop.Textures.Single(t => t.Texture is Texture2D tex && tex.width == 128);
            Color32[] texels = ((Texture2D)ring.Texture).GetPixels32();
            // Maps a screen point to a texel, counting the row from the rect's bottom edge because
            // texture row 0 is the bottom. Its midpoint lands on texel (64, 64).
            Color32 TexelUnder(Vector2 point) => texels[(int)((ring.Rect.yMax - point.y) / ring.Rect.height * 128f) * 128 + (int)((point.x - ring.Rect.x) / ring.Rect.width * 128f)];
            // The 7-px own dot must sit over the ring colour for the default hue 0.35 at
            // saturation 0.92, within 12 per channel.
            Assert.True(Same(TexelUnder(Dots(SelfColor, 7f).Single().Rect.center), Color.HSVToRGB(0.35f, 0.92f, 1f), 12));
            foreach (float degrees in new[] { 40f, 135f, 250f, 310f })
            {
                // Clicks 31 px from the ring centre at each angle, so the hue must become degrees
                // / 360; 135° gives 0.375. Each click keeps exactly one own dot and leaves the pin
                // alone.
                Vector2 click = ring.Rect.center + new Vector2(Mathf.Cos(degrees / Mathf.Rad2Deg), Mathf.Sin(degrees / Mathf.Rad2Deg)) * 31f;
                Send(EventType.MouseDown, click);
                float hue = SolnorelPlugin.PlayerHue.Value;
                Assert.Equal(degrees / 360.0, hue, 0.001);
                Assert.True(Same(TexelUnder(click), Color.HSVToRGB(hue, 0.92f, 1f), 12));
                Assert.Single(Dots(SelfColor, 8f));
                Assert.Single(Dots(PinColor, 8f));
            }

            // The zoom knob is found 42 px right of and 10 px above the label containing "   x".
            Vector2 zoomKnob = Texts(false).Single(t => t.Text.Contains("   x")).Rect.position + new Vector2(42f, -10f);
            // Clicking 30 px above the knob sets the map to 630 px wide, and clicking 30 px below,
            // 5 px right, sets it to 1200.
            Send(EventType.MouseDown, zoomKnob + new Vector2(0f, -30f));
            Assert.Equal(630.0, Maps(true).Single().Rect.width, 0.1);
            Send(EventType.MouseDown, zoomKnob + new Vector2(5f, 30f));
            Assert.Equal(1200.0, Maps(true).Single().Rect.width, 0.1);
        }

        [Fact]
        public void TheLanguageButtonSwitchesEveryTextToEnglish()
        {
            Start();
            Run(2f, KeyCode.M);
            ClickButton("RU");
            // The buttons are listed in the order they are drawn, all in English after the RU
            // button is clicked.
            Assert.Equal(new[] { "Clear", "Mode: Chip Echo", "Mini: ON [N]", "Anim: ON", "EN", "Center", "Close [M]" }, Texts(true).Select(t => t.Text));
            Assert.Contains(Texts(false), t => t.Text.Contains("(RMB — pin)"));
            Run(1f, KeyCode.M);
            Assert.Contains(Texts(false), t => t.Text.Contains("M: Map | N: Hide"));
            // The language change must reach the settings file, not only the screen.
            Assert.Contains("Language = EN", File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void WithAnimationsOffMapsOpenAndCloseAtOnceWithoutImages()
        {
            Start(images: true);
            Run(2f, KeyCode.M);
            // With animation off, one frame with M closes the open map and the next frame with M
            // reopens it, and no images are drawn.
            ClickButton("Аним: ВКЛ");
            Run(1f / 60f, KeyCode.M);
            Assert.Empty(Maps(true));
            Run(1f / 60f, KeyCode.M);
            Assert.Single(Maps(true));
            Assert.Empty(Images());

            ClickButton("Режим: Чип (Эхо)");
            // The mode switch draws no images for half a second either.
            for (int frame = 0; frame < 30; frame++)
            {
                Run(1f / 60f);
                Assert.Empty(Images());
            }
        }

        [Fact]
        public void KeysWaitForTheConsoleAndDisablingOrAMenuTurnsTheMapsOff()
        {
            Start();
            // While the console is active, M, N and B do nothing: no rays, no big map, and the
            // minimap still shown.
            ConsoleScript.instance.active = true;
            Run(2f, KeyCode.M);
            Run(0.5f, KeyCode.N);
            Run(1f / 60f, KeyCode.B);
            Assert.Equal(0, FreshRays());
            Assert.Empty(Maps(true));
            Assert.Single(Maps(false));

            ConsoleScript.instance.active = false;
            Run(2f, KeyCode.M);
            // Loading MainMenu clears every drawn texture. Back in World, the big map stays closed
            // and the minimap returns.
            SceneManager.LoadScene("MainMenu");
            Run(0.1f);
            Assert.Empty(EngineLoop.Textures);
            SceneManager.LoadScene("World");
            Run(1.5f);
            Assert.Empty(Maps(true));
            Assert.Single(Maps(false));

            // Disabling clears everything, and re-enabling still draws nothing a tenth of a second
            // later.
            SolnorelPlugin.Enabled.Value = false;
            Run(0.1f);
            Assert.Empty(EngineLoop.Textures);
            SolnorelPlugin.Enabled.Value = true;
            Run(0.1f);
            Assert.Empty(EngineLoop.Textures);
        }
    }
}
