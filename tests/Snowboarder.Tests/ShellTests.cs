using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Elnevo.Audio;
using Elnevo.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Xunit;

namespace Snowboarder.Tests
{
    /// <summary>The main menu's shell: options, music, credits, quit, and the crash screen.</summary>
    [Collection("Game")]
    public class ShellTests : IDisposable
    {
        readonly GameFixture game;
        readonly int cursor;

        public ShellTests(GameFixture fixture)
        {
            game = fixture;
            // The menus repeat a held direction after 0.4 s of frame time; a slow test frame would
            // count as a held press. Frames count as at most 1/30 s, as the game clips its own time.
            game.Game.MaxElapsedTime = TimeSpan.FromSeconds(1 / 30.0);
            cursor = GameFixture.Get<int>(Renderer, "mHilightedMenu");
        }

        public void Dispose()
        {
            // The top menu's cursor back where the test found it: other tests' input messages
            // reach this game's menu too.
            for (int at; (at = GameFixture.Get<int>(Renderer, "mHilightedMenu")) != cursor; )
                Tap(at < cursor ? "D_DOWN" : "D_UP");
            game.Game.MaxElapsedTime = TimeSpan.FromSeconds(0.5);
        }

        MenuRenderer Renderer { get { return game.Get<MenuRenderer>("menuRenderer"); } }

        void Tap(string control)
        {
            game.Pad.Set(control, 1);
            game.Frames(1);
            game.Pad.Set(control, 0);
            game.Frames(1);
        }

        /// <summary>Moves the cursor with the d-pad onto the named item of the open menu; A opens it.</summary>
        void Go(string name, bool press = true)
        {
            Menu open = GameFixture.Get<Menu>(Renderer, "mSelectedMenu");
            int target = 0;
            while (open.getChildAt(target).Name != name)
                target++;
            for (int at = GameFixture.Get<int>(Renderer, "mHilightedMenu"); at != target; at += Math.Sign(target - at))
                Tap(target > at ? "D_DOWN" : "D_UP");
            Assert.Equal(name, Renderer.CurrentSelection.Name);
            if (press)
                Tap("A");
        }

        /// <summary>B until the top menu is open again.</summary>
        void Top()
        {
            for (int i = 0; i < 5 && GameFixture.Get<Menu>(Renderer, "mSelectedMenu") != game.Get<Menu>("menu"); i++)
                Tap("B");
            Assert.True(game.AtMainMenu());
        }

        static float Param(Effect effect, string name) { return effect.Parameters[name].GetValueSingle(); }

        [Fact]
        public void OptionsApplyAtOnceFromThePad()
        {
            float volume = SoundManager.MasterVolume;
            Go("Options");
            Go("Sound");
            Go("Sound Volume", false);
            Tap("D_LEFT");
            Assert.Equal(volume - 0.05f, SoundManager.MasterVolume, 3);
            Tap("D_RIGHT");
            Tap("A");
            Assert.Equal(volume, SoundManager.MasterVolume, 3);
            Tap("B");

            // Rumble off stops the motors; on gives a short pulse that fades out.
            Go("Gameplay");
            Go("Rumble");
            Assert.False(GameSettings.RumbleOn);
            Assert.Equal(0f, game.Pad.RumbleLeft);
            Tap("A");
            Assert.True(GameSettings.RumbleOn);
            Assert.True(game.StepUntil(() => game.Pad.RumbleLeft > 0.4f, 3));
            Assert.True(game.StepUntil(() => game.Pad.RumbleLeft == 0, 30));
            Top();
        }

        // Each option's branch, as the menu renderer triggers the live top menu's item (pad one).
        [Theory]
        [InlineData(10, "Left", 0.93f)]     // screen scale, to the post-process
        [InlineData(11, "Right", 2)]        // offset X
        [InlineData(12, "Left", -2)]        // offset Y
        [InlineData(16, "OK", false)]       // vsync
        [InlineData(21, "OK", 1)]           // 4-bit look: colour bands
        [InlineData(22, "OK", 4)]           // 8-bit
        [InlineData(23, "OK", 8)]           // 16-bit
        [InlineData(27, "Left", 0.375f)]    // music volume (75%) times the player's maximum 0.5
        [InlineData(41, "OK", RagdollPoseResponsiveness.Loose)]
        [InlineData(45, "OK", false)]       // upright assist
        [InlineData(61, "Right", 5f)]       // colour levels
        [InlineData(62, "Left", 250f)]
        [InlineData(63, "Right", 1.05f)]
        [InlineData(64, "Right", 5f)]
        [InlineData(65, "Left", 250f)]
        [InlineData(66, "Right", 0.25f)]    // dither scale; above 0 turns dithering on
        public void EveryOptionAppliesAtOnce(int id, string nav, object expected)
        {
            Menu menu = game.Get<Menu>("menu");
            Effect post = game.Get<Effect>("postProcessEffect");
            GraphicsDeviceManager graphics = game.Get<GraphicsDeviceManager>("graphics");
            Func<object> named = () => id switch
            {
                10 => Param(post, "screenScale"),
                11 => game.Get<int>("offsetX"),
                12 => game.Get<int>("offsetY"),
                16 => graphics.SynchronizeWithVerticalRetrace,
                27 => MediaPlayer.Volume,
                41 => PhysicsConstants.PoseResponsiveness,
                45 => PhysicsConstants.UprightAssist,
                61 => Param(post, "inBlack"),
                62 => Param(post, "inWhite"),
                63 => Param(post, "inGamma"),
                64 => Param(post, "outBlack"),
                65 => Param(post, "outWhite"),
                66 => post.Parameters["ditherOn"].GetValueBoolean() ? Param(post, "ditherScale") : -1f,
                _ => post.Parameters["ColorBands"].GetValueInt32(),
            };
            object before = named();
            Menu item = menu.findMenu(id);
            Menu was = item.ParentMenu is Menu_DropList drop ? drop.SelectedItem : item;
            if (nav == "Left")
                item.triggerLeft(0);
            else if (nav == "Right")
                item.triggerRight(0);
            else
                item.triggerOK(0);
            if (expected is float f)
                Assert.Equal(f, (float)named(), 3);
            else
                Assert.Equal(expected, named());

            // And back: the opposite step, the same switch again, or the drop list's old item; then
            // the reset items for scale and offsets.
            if (nav == "Left")
                item.triggerRight(0);
            else if (nav == "Right")
                item.triggerLeft(0);
            else
                was.triggerOK(0);
            if (id == 10 || id == 11 || id == 12)
                menu.findMenu(id == 10 ? 13 : 14).triggerOK(0);
            Assert.Equal(before is float b ? Math.Round(b, 3) : before, named() is float a ? Math.Round(a, 3) : named());
            Assert.True(game.AtMainMenu());
        }

        [Fact]
        public void SongSkipPlaysAnotherAndShowsItsName()
        {
            // A song plays from the start; BACK skips to another, and its panel slides in and stays 6 s.
            object player = game.Get<object>("songPlayer");
            Assert.True(game.StepUntil(() => MediaPlayer.State == MediaState.Playing, 300));
            int song = GameFixture.Get<int>(player, "_CurrentSong");
            Tap("BACK");
            int next = GameFixture.Get<int>(player, "_CurrentSong");
            Assert.NotEqual(song, next);
            Assert.True(game.StepUntil(() => GameFixture.Get<float>(player, "_TimeToExit") > 5, 120));
            Assert.Equal(GameFixture.Get<Vector2>(player, "_UpperLeftIn"), GameFixture.Get<Vector2>(player, "_UpperLeft"));
            Assert.True(game.StepUntil(() => MediaPlayer.Queue.ActiveSong == GameFixture.Get<Song>(player, "_Song"), 60));
            Assert.True(game.AtMainMenu());
        }

        [Fact]
        public void CreditsPageOnAndCancelReturns()
        {
            Go("Credits");
            Assert.True(game.Get<bool>("onCreditsScreen"));
            Assert.False(Renderer.Visible);
            Tap("A");
            Assert.Equal(1, game.Get<int>("currentCreditTex"));
            // The left stick pages too.
            Tap("LS_X");
            Assert.Equal(2, game.Get<int>("currentCreditTex"));
            Tap("B");
            Assert.False(game.Get<bool>("onCreditsScreen"));
            Assert.True(Renderer.Visible);
            Assert.True(game.AtMainMenu());

            // OK past the last page returns as well.
            Tap("A");
            Tap("A");
            Tap("A");
            Tap("A");
            Assert.False(game.Get<bool>("onCreditsScreen"));
            Assert.True(game.AtMainMenu());
        }

        [Fact]
        public void QuitAsksAndNoReturns()
        {
            Go("Quit");
            PixelMessageBox box = game.Get<PixelMessageBox>("messageBox");
            Assert.True(box.Visible);
            Assert.Equal("Really Quit?", GameFixture.Get<string>(box, "_Message"));
            Tap("B");
            Assert.False(box.Visible);
            Assert.Equal(99, Renderer.CurrentSelection.MenuID);
            Assert.True(game.AtMainMenu());
        }

        [Fact]
        public void PreferencesOfAnUnknownVersionAreSkipped()
        {
            // A file from another version counts as a finished intro but sets nothing.
            string file = Path.Combine(game.Get<Elnevo.Storage.StorageManager>("storageManager").Path, "preferences.bin");
            File.WriteAllBytes(file, new byte[] { 2, 0, 0, 0, 3, (byte)'D', (byte)'N', (byte)'E' });
            float scale = game.Get<float>("screenScale");
            string head = game.Get<string>("headFile");
            try
            {
                Assert.True(game.Game.loadPreferences());
                Assert.Equal(head, game.Get<string>("headFile"));
                Assert.Equal(scale, game.Get<float>("screenScale"));
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>Runs the game with the scripted pad in a child process; true if it ended by itself in time.</summary>
        static bool RunPad(string data, string script, int seconds)
        {
            string pad = Path.Combine(data, "run.pad");
            File.WriteAllText(pad, script);
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "VirtualPad.dll") + "\" \"" + pad + "\"");
            start.Environment["XDG_DATA_HOME"] = data;
            start.RedirectStandardOutput = true;
            using (Process p = Process.Start(start))
            {
                p.BeginOutputReadLine();
                bool ended = p.WaitForExit(seconds * 1000);
                if (!ended)
                    p.Kill(true);
                return ended && p.ExitCode == 0;
            }
        }

        // The splash skipped with A; once the top menu is up (about 6 s, later on a busy machine):
        // B thrice back to it, down to the bottom (Unlock Full Version, in trial; a held direction
        // repeats once a frame), up to Quit, A, A for YES. Tried every 15 s from 20 s, so a busy
        // machine that missed a step quits later.
        static string QuitScript()
        {
            string script = "1 A 1\n1.1 A 0\n";
            for (int t = 20; t < 140; t += 15)
                script += string.Format(CultureInfo.InvariantCulture, "{0} B 1\n{0}.1 B 0\n{0}.5 B 1\n{0}.6 B 0\n{1} B 1\n{1}.1 B 0\n"
                    + "{1}.5 D_DOWN 1\n{2}.5 D_DOWN 0\n{3} D_UP 1\n{3}.1 D_UP 0\n{3}.5 A 1\n{3}.6 A 0\n{4} A 1\n{4}.1 A 0\n", t, t + 1, t + 6, t + 7, t + 8);
            return script + "300 X 0\n";
        }

        [Fact]
        public void AStartReadsThePreferencesBackAndQuitYesSavesThemAndTheScores()
        {
            string data = Directory.CreateTempSubdirectory().FullName;
            try
            {
                // As an earlier session saved them, none at its default: version 1, head, body,
                // board HSV, scale, offsets, look (8-bit), sound and music volumes, pose
                // responsiveness (tight), upright assist, rumble, vsync.
                MemoryStream saved = new MemoryStream();
                using (BinaryWriter w = new BinaryWriter(saved))
                {
                    w.Write(1);
                    w.Write("HEAD-Z-BEAR.pixelsprite");
                    w.Write("z_bear.ragsprite");
                    foreach (float f in new[] { 0.5f, 0.25f, 0.75f, 0.9f })
                        w.Write(f);
                    w.Write(4);
                    w.Write(-6);
                    w.Write((byte)GraphicMode.EightBit);
                    w.Write(0.75f);
                    w.Write(0.6f);
                    w.Write((byte)RagdollPoseResponsiveness.Tight);
                    w.Write(false);
                    w.Write(false);
                    w.Write(false);
                }
                string container = Directory.CreateDirectory(Path.Combine(data, "SavedGames", "PixelBoarderData")).FullName;
                string prefs = Path.Combine(container, "preferences.bin");
                File.WriteAllBytes(prefs, saved.ToArray());
                File.SetLastWriteTimeUtc(prefs, new DateTime(2000, 1, 1));

                Assert.True(RunPad(data, QuitScript(), 400));
                Assert.True(File.GetLastWriteTimeUtc(prefs).Year > 2000);
                Assert.Equal(saved.ToArray(), File.ReadAllBytes(prefs));
                // No scores yet: an empty local and an empty global table.
                Assert.Equal(new byte[8], File.ReadAllBytes(Path.Combine(container, "high_scores.bin")));
            }
            finally
            {
                Directory.Delete(data, true);
            }
        }

        [Fact]
        public void EndingAtTheMainMenuWithoutQuitEndsTheProcess()
        {
            // By 20 s the splash is skipped and a device chosen, so score sharing has started.
            string data = Directory.CreateTempSubdirectory().FullName;
            try
            {
                Assert.True(RunPad(data, "1 A 1\n1.1 A 0\n20 EXIT\n", 120));
            }
            finally
            {
                Directory.Delete(data, true);
            }
        }

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")] static extern IntPtr XGetImage(IntPtr display, IntPtr drawable, int x, int y, uint width, uint height, ulong planes, int format);
        [DllImport("libX11.so.6")] static extern ulong XGetPixel(IntPtr image, int x, int y);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

        /// <summary>The screen's colour at a point, as 0xRRGGBB (the display is 24-bit).</summary>
        static ulong ScreenPixel(int x, int y)
        {
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            try
            {
                return XGetPixel(XGetImage(display, XDefaultRootWindow(display), x, y, 1, 1, ulong.MaxValue, 2), 0, 0) & 0xFFFFFF;
            }
            finally
            {
                XCloseDisplay(display);
            }
        }

        [Fact]
        public void ACrashShowsTheMagentaScreen()
        {
            // The game itself (Program.Main), in a copy of its folder that lacks a texture it loads at start.
            string copy = Directory.CreateTempSubdirectory().FullName;
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(copy, Path.GetRelativePath(AppContext.BaseDirectory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            File.Delete(Path.Combine(copy, "Content/Textures/logo.png"));
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "Snowboarder.dll");
            start.WorkingDirectory = copy;
            start.Environment["XDG_DATA_HOME"] = copy;
            start.RedirectStandardOutput = true;
            try
            {
                using (Process p = Process.Start(start))
                {
                    p.BeginOutputReadLine();
                    // Its window opens over any other; the corner away from the text turns magenta and stays.
                    Stopwatch waited = Stopwatch.StartNew();
                    while (ScreenPixel(4, 700) != 0xFF00FF && !p.HasExited && waited.Elapsed.TotalSeconds < 90)
                        System.Threading.Thread.Sleep(250);
                    bool magenta = ScreenPixel(4, 700) == 0xFF00FF;
                    System.Threading.Thread.Sleep(1000);
                    bool running = !p.HasExited;
                    if (running)
                        p.Kill(true);
                    p.WaitForExit();
                    Assert.True(magenta);
                    Assert.True(running);
                }
            }
            finally
            {
                Directory.Delete(copy, true);
            }
        }
    }
}
