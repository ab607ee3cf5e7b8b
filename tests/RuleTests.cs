/*
 * Each test starts the plugin on the host's striped world, drives it with timed frames, keys and
 * queued mouse events, and then checks only the draws that EngineLoop recorded: map textures, dots
 * in the player and pin colours, button texts and pixels of the map texture. Time is counted in
 * frames at 60 per second, so every duration in a test name becomes a frame count through Run.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Solnorel.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: settings, images, settling, rebuilds, pins, the big map's controls, the bark
    /// cooldown and what counts as a live game.
    /// </summary>
    public class RuleTests : PluginHost
    {
        [Fact]
        public void FileValuesWinAndOnlyEnInAnyCaseIsEnglish()
        {
            Start("[General]\nFullMapXRay = true\n[Appearance]\nOpeningAnimation = false\nLanguage = en\n[Controls]\nBigMapKey = K\n");
            // Block (10, 10) is dirt far from the player at (50, 30), so its dirt colour showing
            // at once can only come from the file's FullMapXRay setting.
            Assert.True(Same(Pixel(10, 10), Dirt));
            Run(1f / 60f, KeyCode.K);
            Assert.Single(Maps(true));
            Assert.Contains(Texts(true), t => t.Text == "Close [K]");

            // A language change at runtime takes effect on the next frame, and a value other than
            // en gives the other language's labels.
            SolnorelPlugin.Language.Value = "De";
            Run(1f / 60f);
            Assert.Contains(Texts(true), t => t.Text == "Закрыть [K]");
        }

        [Fact]
        public void BrokenOrMissingImagesAreSkipped()
        {
            Directory.CreateDirectory(AssetsDir);
            File.Copy(Path.Combine(System.AppContext.BaseDirectory, "Solnorel_Assets", "hand.png"), Path.Combine(AssetsDir, "hand.png"));
            File.WriteAllText(Path.Combine(AssetsDir, "eye_open.png"), "not an image");
            Start();
            Texture dot = Dots(SelfColor, 6f).Single().Texture;
            bool handsShown = false;
            for (int frame = 0; frame < 120; frame++)
            {
                Run(1f / 60f, frame == 0 ? KeyCode.M : KeyCode.None);
                // In at least one of these frames, two draws of 1 x 1 images must appear together.
                handsShown |= Images().Length == 2;
                // Every draw must be the player dot, one of the listed widths or the listed
                // height, so the unreadable eye_open.png adds no draw of its own.
                Assert.All(EngineLoop.Textures, t => Assert.True(t.Texture == dot || new[] { 100, 128 }.Contains(((Texture2D)t.Texture).width) || System.Math.Abs(t.Rect.height - 676.8f) < 0.1f));
            }
            Assert.True(handsShown);
        }

        [Fact]
        public void TheMapSettlesForThreeQuartersOfASecond()
        {
            Load();
            // 0.7 s is 42 frames, still inside the settling time, so nothing is drawn; 0.2 s more
            // makes 54 frames, past the 45 frames of three quarters of a second.
            Run(0.7f);
            Assert.Empty(EngineLoop.Textures);
            Run(0.2f);
            Assert.Single(Maps(false));
        }

        [Fact]
        public void ANewWorldOrAJumpOfMoreThan45BlocksRebuildsTheMap()
        {
            Start();
            Run(2f, KeyCode.M);
            // Button 1 is the right button, and this places a pin at block (60, 40).
            Send(EventType.MouseDown, ScreenOf(60, 40), 1);
            // From x = 50 to 95 is exactly 45 blocks, not more, so the map keeps its pin and its
            // explored tiles.
            MoveTo(Player, 95, 30);
            Run(0.1f);
            Assert.Single(Dots(PinColor, 8f));
            Assert.True(Same(Pixel(50, 30), Air));

            // A new world object rebuilds the map even at the same size: the pin goes, and of the
            // two tiles checked only the player's current one at x = 95 is explored.
            WorldGeneration.world = MakeWorld(100, 60);
            Run(1.5f);
            Assert.Empty(Dots(PinColor, 8f));
            Assert.True(Same(Pixel(50, 30), Unexplored) && Same(Pixel(95, 30), Air));

            Send(EventType.MouseDown, ScreenOf(60, 40), 1);
            // From 95 to 49 is 46 blocks, one more than the limit, so this jump rebuilds the map.
            MoveTo(Player, 49, 30);
            Run(1.5f);
            Assert.Empty(Dots(PinColor, 8f));
            Assert.True(Same(Pixel(95, 30), Unexplored));
        }

        [Fact]
        public void PinsClampAtTheWorldEdgeAndARightClickWithinTwelvePixelsRemovesOne()
        {
            Start();
            Run(2f, KeyCode.M);
            // The x of 300 lies left of block 0 on the big map, so the pin is clamped to column 0
            // at row 40.
            Send(EventType.MouseDown, new Vector2(300f, ScreenOf(0, 40).y), 1);
            Assert.True(Near(ScreenOf(0, 40), Dots(PinColor, 8f).Single().Rect.center));

            Send(EventType.MouseDown, ScreenOf(60, 40), 1);
            Send(EventType.MouseDown, ScreenOf(65, 40), 1);
            Assert.Equal(3, Dots(PinColor, 8f).Length);
            // The click is one block from the pin at 65 and four from the one at 60, so only the
            // pin at 65 is within twelve pixels and removed.
            Send(EventType.MouseDown, ScreenOf(64, 40), 1);
            Assert.Equal(2, Dots(PinColor, 8f).Length);
        }

        [Fact]
        public void TheBigMapReactsOnceOpenAndKeepsItsZoomInRange()
        {
            Start();
            Run(0.9f, KeyCode.M);
            Send(EventType.ScrollWheel, BigMapCentre, delta: new Vector2(0f, -1f));
            Run(1f);
            Assert.Equal(250.0, Maps(true).Single().Rect.width, 0.01);

            Send(EventType.ScrollWheel, BigMapCentre, delta: new Vector2(0f, -1f));
            // Each notch with a negative y delta widens the map by 25 px, here from 250 to 275.
            Assert.Equal(275.0, Maps(true).Single().Rect.width, 0.01);
            Send(EventType.ScrollWheel, BigMapCentre, delta: new Vector2(0f, 100f));
            // Large deltas clamp the width to 60 px and 1200 px, a zoom of 0.6 to 12 px per block
            // for this 100-block world.
            Assert.Equal(60.0, Maps(true).Single().Rect.width, 0.01);
            Send(EventType.ScrollWheel, BigMapCentre, delta: new Vector2(0f, -100f));
            Assert.Equal(1200.0, Maps(true).Single().Rect.width, 0.01);

            Rect centred = Maps(true).Single().Rect;
            Send(EventType.MouseDown, BigMapCentre);
            Send(EventType.MouseDrag, BigMapCentre + new Vector2(30f, 20f));
            Send(EventType.MouseUp, BigMapCentre + new Vector2(30f, 20f));
            // Dragging moves the map by exactly the mouse offset.
            Assert.True(Near(centred.position + new Vector2(30f, 20f), Maps(true).Single().Rect.position));
            // The centre button restores the position the map had before the drag.
            ClickButton("Центр");
            Assert.True(Near(centred.position, Maps(true).Single().Rect.position));
        }

        [Fact]
        public void BarkWaitsForItsCooldown()
        {
            Start();
            // Rays are counted only in the frame of the press, by their first-frame alpha.
            Run(1f / 60f, KeyCode.B);
            Assert.NotEqual(0, FreshRays());
            Run(0.4f);
            // This press comes 25 frames, about 0.42 s, after the first one and is still inside
            // the cooldown.
            Run(1f / 60f, KeyCode.B);
            Assert.Equal(0, FreshRays());
            Run(0.3f);
            // This press comes 44 frames, about 0.73 s, after the first one, so the cooldown has
            // passed.
            Run(1f / 60f, KeyCode.B);
            Assert.NotEqual(0, FreshRays());
        }

        [Theory]
        [InlineData("no world")]
        [InlineData("world gone")]
        [InlineData("no player")]
        public void OutsideALiveGameBothMapsCloseAndStayClosedOnReturn(string outside)
        {
            Start();
            Run(2f, KeyCode.M);
            if (outside == "no world") WorldGeneration.world = null;
            if (outside == "world gone") World.worldExists = false;
            if (outside == "no player") PlayerCamera.main.body = null;
            // Six frames are enough for both maps to disappear.
            Run(0.1f);
            Assert.Empty(EngineLoop.Textures);

            WorldGeneration.world = World;
            World.worldExists = true;
            PlayerCamera.main.body = Player;
            // After the game is restored and settling has passed, only the minimap returns and the
            // big map stays closed.
            Run(1.5f);
            Assert.Empty(Maps(true));
            Assert.Single(Maps(false));
        }
    }
}
