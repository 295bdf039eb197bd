/*
 * Drives the shared game's front end through the virtual pad and reads the game's private fields
 * by reflection: the splash, the main menu, the storage device in Options, the level list with its
 * preview and score filters, the rider screen, and the trial unlock. Most tests begin with ToRoot,
 * which requires the main menu to be up and backs out to its root. They end back on the main menu,
 * through LeaveLevelList or a check with AtMainMenu. Choose moves the cursor with the game's own
 * setSelectedMenu rather than with D-pad taps, so slow frames cannot make the cursor repeat. Tests
 * that change files, score tables or trial mode put them back in finally blocks, because later
 * tests share the same game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Elnevo.Storage;
using Elnevo.Threading;
using Elnevo.Utilities;
using Elnevo.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Xunit;
using Color = Microsoft.Xna.Framework.Color;

namespace Snowboarder.Tests
{
    /// <summary>
    /// Shares the one GameFixture with the other game tests, and xUnit runs the tests of a
    /// collection one at a time, so each test must leave the game on the main menu.
    /// </summary>
    [Collection("Game")]
    public class FrontEndTests
    {
        readonly GameFixture game;

        public FrontEndTests(GameFixture fixture) { game = fixture; }

        /// <summary>
        /// These properties are evaluated on each use, so they always follow the menu and box the
        /// game holds at that moment.
        /// </summary>
        MenuRenderer Renderer => game.Get<MenuRenderer>("menuRenderer");
        Menu Open => GameFixture.Get<Menu>(Renderer, "mSelectedMenu");
        MessageBox Box => game.Get<MessageBox>("messageBox");
        string Container => Path.Combine(game.DataFolder, "SavedGames", "PixelBoarderData");

        /// <summary>
        /// Puts the cursor of the open menu on the first matching item, as the game's own
        /// setSelectedMenu does (a held D-pad repeats when frames are slow), then presses the button.
        /// </summary>
        void Choose(Func<Menu, bool> match, string button = "A")
        {
            // The list is read once, so the index search and the child that is selected both come
            // from the same menu.
            Menu list = Open;
            // First throws InvalidOperationException when no child matches, which fails the test
            // at this point.
            game.Get<PixelMenuRenderer>("menuRenderer").setSelectedMenu(
                list.getChildAt(Enumerable.Range(0, list.ChildCount).First(i => match(list.getChildAt(i)))));
            // One frame on the new selection lets the game react to the moved cursor before any
            // button goes down.
            game.Frames(1);
            // A null button only moves the cursor; the preview and colour tests use this because
            // the move itself is what they check.
            if (button != null)
                game.Press(button);
        }

        void Choose(int id, string button = "A") { Choose(m => m.MenuID == id, button); }

        /// <summary>Back out to the main menu's root (CANCEL there does nothing).</summary>
        void ToRoot()
        {
            Assert.True(game.AtMainMenu());
            // Each B is expected to go up one level; the loop stops only when the open menu has no
            // parent.
            while (Open.ParentMenu != null)
                game.Press("B");
        }

        /// <summary>From the main menu's root into a difficulty's level list.</summary>
        void OpenLevelList(int difficulty)
        {
            // MenuID 1 of the root opens the difficulties, and the second id picks one of them.
            // The level-list test below shows 31 as Easy.
            Choose(1);
            Choose(difficulty);
            // The wait is for the preview flag to be set and the transition to be over, for up to
            // 1200 frames.
            Assert.True(game.StepUntil(() => game.Get<bool>("inScenePreview") && !game.Get<bool>("_transitioning")));
        }

        /// <summary>CANCEL in the level list goes back to the main menu.</summary>
        void LeaveLevelList()
        {
            game.Press("B");
            Assert.False(game.Get<bool>("inScenePreview"));
            ToRoot();
        }

        /// <summary>Pixels of the frame as the game drew it (before the post-process) in a box of the screen (shares 0..1).</summary>
        Color[] Frame(float x0, float y0, float x1, float y1)
        {
            // A frame is run first, so that gameRT holds the current state of the menus.
            game.Frames(1);
            RenderTarget2D rt = game.Get<RenderTarget2D>("gameRT");
            // The shares are scaled and truncated to whole pixels. For example, x0 0.5 on a target
            // 640 wide starts at column 320.
            Rectangle r = new Rectangle((int)(x0 * rt.Width), (int)(y0 * rt.Height), (int)((x1 - x0) * rt.Width), (int)((y1 - y0) * rt.Height));
            Color[] data = new Color[r.Width * r.Height];
            rt.GetData(0, r, data, 0, data.Length);
            return data;
        }

        /// <summary>
        /// An exact pixel of this colour inside the checked box counts as the FULL VERSION ONLY
        /// notice being drawn.
        /// </summary>
        static readonly Color NoticeRed = new Color(255, 45, 45);

        [Fact]
        public void OkSkipsTheSplashToTheMainMenu()
        {
            // The splash runs 5 s unless OK pushes its timer past the end.
            Assert.InRange(game.SplashTimerBeforeOk, 0f, 5f);
            // The fixture pressed OK once while it started, and that press is what pushed the
            // timer to 10 or more.
            Assert.True(game.SplashTimerAfterOk >= 10f);
            Assert.True(game.AtMainMenu());
        }

        [Fact]
        public void CancelAtTheTopMenuStaysOnIt()
        {
            ToRoot();
            Menu root = Open;
            Assert.Null(root.ParentMenu);
            // The highlighted item is kept as well, so the test also proves that B at the root
            // does not move the cursor.
            Menu at = Renderer.CurrentSelection;
            game.Press("B");
            Assert.Same(root, Open);
            Assert.Same(at, Renderer.CurrentSelection);
            Assert.True(game.AtMainMenu());
        }

        [Fact]
        public void StorageDeviceFromOptionsReadsHighScoresBack()
        {
            ToRoot();
            string file = Path.Combine(Container, "high_scores.bin");
            string kept = Path.Combine(game.DataFolder, "kept_scores.bin");
            // The current tables are saved aside, so the finally block can put them back for later
            // tests.
            HighScores.Instance.save(kept);
            // The file as the game writes it: local tables, then global ones; a key, a count, name and score pairs.
            using (BinaryWriter w = new BinaryWriter(File.Create(file)))
            {
                // Local section: one table, its key, 16 rows from p1 with 100 up to p16 with 1600.
                w.Write(1);
                w.Write("05_Little_Jump.xml");
                w.Write(16);
                for (int i = 1; i <= 16; i++) { w.Write("p" + i); w.Write(i * 100); }
                // Global section: one table with two rows for ann, 300 then 200. Reading it back
                // leaves the single row ("ann", 200).
                w.Write(1);
                w.Write("05_Little_Jump.xml");
                w.Write(2);
                w.Write("ann"); w.Write(300);
                w.Write("ann"); w.Write(200);
            }
            try
            {
                Choose(m => m.Name == "Options");
                // Item 77 of Options picks the storage device, and picking it loads
                // high_scores.bin from the container.
                Choose(77);
                Assert.True(game.Get<bool>("_selectedStorageDevice"));
                Assert.StartsWith(game.DataFolder, game.Get<StorageManager>("storageManager").Path);
                // Read back through the table rules: 15 local entries kept (the lowest dropped), one global entry a name.
                List<HighScores.HighScoreTables.Entry> local = HighScores.Instance.scoresForSceneLocal("05_Little_Jump.xml");
                Assert.Equal(15, local.Count);
                Assert.Equal(200, local.Min(e => e.Score));
                Assert.Equal(1600, local.Max(e => e.Score));
                Assert.Equal(new[] { ("ann", 200) }, HighScores.Instance.scoresForSceneGlobal("05_Little_Jump.xml", null).Select(e => (e.Name, e.Score)));
                game.Press("B");
                Assert.Null(Open.ParentMenu);
            }
            finally
            {
                // The saved tables are copied over the test file and loaded, so the scores that
                // other tests see are the ones they had before.
                File.Copy(kept, file, true);
                HighScores.Instance.load(file);
            }
            Assert.True(game.AtMainMenu());
        }

        [Fact]
        public void AfterTheSplashTheCursorStartsOnTutorialOnlyWithoutPreferences()
        {
            ToRoot();
            string prefs = Path.Combine(Container, "preferences.bin");
            SnowboarderGame g = game.Game;
            // As after the splash: the device is chosen again (the stand-in answers at once).
            game.Get<StorageManager>("storageManager").disconnect();
            // The cursor is put on item 1 without a press, so the next check proves that the game
            // itself moved it.
            Choose(1, null);
            g.transitionSplashMenuOutDone();
            Assert.True(game.StepUntil(() => game.Get<StorageManager>("storageManager").Connected));
            // With no preferences.bin in the container, the cursor goes to MenuID 2.
            Assert.Equal(2, Renderer.CurrentSelection.MenuID);
            Assert.True(game.Get<bool>("_selectedStorageDevice"));

            // preferences.bin in the layout the quit writes, here with the game's own settings.
            using (BinaryWriter w = new BinaryWriter(File.Create(prefs)))
            {
                // A version int of 1, two strings, then the settings in the order the quit writes
                // them. The first string comes back as headFile.
                w.Write(1);
                w.Write("DNE");
                w.Write("DNE");
                // The game's own current values are written, so loading the file changes nothing
                // except what is checked.
                w.Write(game.Get<float>("boardHue")); w.Write(game.Get<float>("boardSat")); w.Write(game.Get<float>("boardVal"));
                w.Write(game.Get<float>("screenScale")); w.Write(game.Get<int>("offsetX")); w.Write(game.Get<int>("offsetY"));
                w.Write((byte)game.Get<GraphicMode>("graphicMode"));
                w.Write(GameSettings.SfxVol); w.Write(GameSettings.MusicVol);
                w.Write((byte)PhysicsConstants.PoseResponsiveness); w.Write(PhysicsConstants.UprightAssist);
                w.Write(GameSettings.RumbleOn); w.Write(game.Get<GraphicsDeviceManager>("graphics").SynchronizeWithVerticalRetrace);
            }
            try
            {
                // This second splash-out runs with preferences.bin present, which puts the cursor
                // on MenuID 1.
                g.transitionSplashMenuOutDone();
                Assert.Equal("DNE", game.Get<string>("headFile"));
                Assert.Equal(1, Renderer.CurrentSelection.MenuID);
            }
            finally
            {
                // The file is deleted, so later tests start again with no preferences.
                File.Delete(prefs);
            }
            Assert.True(game.AtMainMenu());
        }

        [Fact]
        public void LevelListShowsNamesPreviewScoresFiltersAndTheTrialGate()
        {
            ToRoot();
            // A single local row for Little Jump feeds the score list, the Local filter and the
            // Easy percentage.
            HighScores.Instance.LocalScores.Tables["05_Little_Jump.xml"] = new List<HighScores.HighScoreTables.Entry> { new("ann", 500) };
            try
            {
                OpenLevelList(31);
                Assert.Equal(new[] { "First Run", "Little Jump  {col:255,255,255}¶", "keep it smooth", "Back" },
                    Enumerable.Range(0, Open.ChildCount).Select(i => Open.getChildAt(i).Name));

                // Moving the cursor renders that level's outline (dark on light) into the preview.
                Choose(1, null);
                // The preview texture appears only after the worker finishes rendering, so frames
                // are stepped until it does.
                Assert.True(game.StepUntil(() => game.Get<Texture2D>("_ScenePreviewTexture") != null));
                Assert.Equal("05_Little_Jump.xml", game.Get<string>("sceneFile"));
                Color[] preview = new Color[160 * 120];
                game.Get<Texture2D>("_ScenePreviewTexture").GetData(preview);
                Assert.Contains(preview, c => c.R < 60 && c.G < 60 && c.B < 60);
                Assert.Contains(preview, c => c.R > 200 && c.G > 200 && c.B > 200);

                // SCORE_FILTER: Local (the table), Global, Friends (only the local gamer's own rows), Local.
                Assert.Equal(new[] { 500 }, game.Get<List<HighScores.HighScoreTables.Entry>>("_scoreEntries").Select(e => e.Score));
                // Each X press moves the filter one step: Local to Global to Friends and back to
                // Local.
                game.Press("X");
                Assert.Equal(ScoreFilter.Global, game.Get<ScoreFilter>("_scoreFilter"));
                Assert.DoesNotContain(game.Get<List<HighScores.HighScoreTables.Entry>>("_scoreEntries"), e => e.Score == 500 && e.Name == "ann");
                game.Press("X");
                Assert.Equal(ScoreFilter.Friends, game.Get<ScoreFilter>("_scoreFilter"));
                SignedInGamer me = Gamer.SignedInGamers[PlayerIndex.One];
                // With no gamer signed in, me is null, and every row must then have a null name.
                Assert.All(game.Get<List<HighScores.HighScoreTables.Entry>>("_scoreEntries"), e => Assert.Equal(me?.Gamertag, e.Name));
                game.Press("X");
                Assert.Equal(ScoreFilter.Local, game.Get<ScoreFilter>("_scoreFilter"));
                // Item 1 is not restricted, so no notice may appear in the box over the preview.
                Assert.DoesNotContain(Frame(0.5f, 0.25f, 0.85f, 0.35f), c => c == NoticeRed);

                // A restricted level: FULL VERSION ONLY over the preview, and OK is refused.
                Choose(2, null);
                // Item 2 is keep it smooth, which the theory at the end lists as restricted in
                // trial.
                Assert.Contains(Frame(0.5f, 0.25f, 0.85f, 0.35f), c => c == NoticeRed);
                game.Press("A");
                game.Frames(10);
                // The refused OK leaves the game in the level list; the rider screen never opens.
                Assert.True(game.Get<bool>("inScenePreview"));
                Assert.False(game.Get<bool>("inCharacterPreview"));
                Assert.True(Guide.IsTrialMode);
                LeaveLevelList();
                // One Easy level of three has a local score.
                Assert.Equal("Easy 33%", Open.findMenu(31).Name);
            }
            finally
            {
                // The seeded row is removed even if an assert failed.
                HighScores.Instance.LocalScores.Tables.Remove("05_Little_Jump.xml");
            }
        }

        [Fact]
        public void LevelPreviewDrawsOnlyAFinishedLoadOfTheSelectedLevel()
        {
            ToRoot();
            // A level of many curves (Little Jump's ground turned in a fan), so that a load takes a while.
            XmlDocument doc = new XmlDocument();
            // The first curve is cloned 399 times, giving 400 curves, and the AABB is widened to
            // 200 by 200 around the origin.
            doc.Load(FileFinder.getFullPathTo("Content/Scenes/Easy/05_Little_Jump.xml"));
            XmlElement curve = (XmlElement)doc.DocumentElement.GetElementsByTagName("Curve")[0];
            ((XmlElement)doc.DocumentElement.GetElementsByTagName("AABB")[0]).SetAttribute("Position", "0 0");
            ((XmlElement)doc.DocumentElement.GetElementsByTagName("AABB")[0]).SetAttribute("Size", "200 200");
            for (int i = 1; i < 400; i++)
                ((XmlElement)doc.DocumentElement.AppendChild(curve.Clone())).SetAttribute("Angle", (i * 0.0157f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Written into the Unique folder, where list 34 shows it as item 2. The finally block
            // deletes it.
            string level = FileFinder.getFullPathTo("Content/Scenes/Unique/99_Test_Fan.xml");
            doc.Save(level);
            try
            {
                OpenLevelList(34);
                Choose(2, null);
                Assert.Equal("99_Test_Fan.xml", game.Get<string>("sceneFile"));
                Assert.True(game.StepUntil(() => game.Get<Texture2D>("_ScenePreviewTexture") != null));
                // calm is the preview drawn while the worker was free; every round must reproduce
                // it exactly.
                Color[] calm = new Color[160 * 120], preview = new Color[calm.Length];
                game.Get<Texture2D>("_ScenePreviewTexture").GetData(calm);
                ManagedThread worker = game.Get<ManagedThread>("_managedThread");
                for (int round = 0; round < 3; round++)
                {
                    // The worker is still busy while the cursor goes up and back to the fan, so two
                    // loads run back to back once it is free; the first to finish is drawn.
                    ManualResetEventSlim busy = new ManualResetEventSlim(), done = new ManualResetEventSlim();
                    // This task blocks the worker until busy is set, so the loads asked for by the
                    // two cursor moves queue up behind it.
                    worker.AddTaskImmediate(new ThreadTask(() => busy.Wait()));
                    Choose(1, null);
                    Choose(2, null);
                    busy.Set();
                    // The wait is on the wall clock, for up to 10 s, because the worker runs on
                    // its own thread and not with the frames.
                    Assert.True(SpinWait.SpinUntil(() => game.Get<bool>("_prevSceneReady"), 10000));
                    game.Frames(1);
                    game.Get<Texture2D>("_ScenePreviewTexture").GetData(preview);
                    Assert.Equal(calm, preview);
                    // done is set only when the worker reaches this task. Waiting on it keeps the
                    // next round from starting while this round's loads are still pending.
                    worker.AddTaskImmediate(new ThreadTask(() => done.Set()));
                    Assert.True(done.Wait(10000));
                    game.Frames(2);
                }
                LeaveLevelList();
            }
            finally
            {
                File.Delete(level);
            }
        }

        /// <summary>The head, body and board textures of the rider in the live preview.</summary>
        (Texture2D head, Texture2D body, Texture2D board) Rider()
        {
            // menuScene holds the live preview's ragdoll; the sprite at index 10 is read as the
            // head.
            object ragdoll = GameFixture.Get<object>(game.Get<object>("menuScene"), "_Ragdoll");
            PixelSpriteNode[] sprites = GameFixture.Get<PixelSpriteNode[]>(ragdoll, "_BodySprites");
            return (sprites[10].SpriteTexture, sprites[(int)BodyPartType.BP_BODY].SpriteTexture,
                GameFixture.Get<PixelSpriteNode>(ragdoll, "_BoardSprite").SpriteTexture);
        }

        [Fact]
        public void RiderScreenChangesPartsInThePreviewAndLocksTrialParts()
        {
            ToRoot();
            OpenLevelList(31);
            // Item 0 of the level list is First Run, and A on it opens the rider screen.
            Choose(0);
            Assert.True(game.StepUntil(() => game.Get<bool>("inCharacterPreview")));
            Menu_IconList heads = (Menu_IconList)Open.findMenu(1000), bodies = (Menu_IconList)Open.findMenu(2000);
            // The head and body lists line up with headFiles and menuFiles, and only the bear
            // files are locked.
            Assert.Equal(game.Get<List<string>>("headFiles").Select(f => f == "HEAD-Z-BEAR.pixelsprite"),
                Enumerable.Range(0, heads.ItemCount).Select(i => heads.getIconItemAt(i).Locked));
            Assert.Equal(game.Get<List<string>>("menuFiles").Select(f => f == "z_bear.ragsprite"),
                Enumerable.Range(0, bodies.ItemCount).Select(i => bodies.getIconItemAt(i).Locked));

            // RIGHT on the head list, then on the body list, rebuilds the rider with the new part.
            var before = Rider();
            // The D_RIGHT button is pressed on the chosen list, so the head changes and the body
            // stays as it was.
            Choose(1000, "D_RIGHT");
            Assert.NotEqual(before.head, Rider().head);
            Assert.Equal(before.body, Rider().body);
            Choose(2000, "D_RIGHT");
            Assert.NotEqual(before.body, Rider().body);

            // The board colour list recolours the board.
            Choose(m => m is Menu_HSVList, null);
            Color[] was = new Color[Rider().board.Width * Rider().board.Height], now = new Color[was.Length];
            Rider().board.GetData(was);
            float hue = game.Get<float>("boardHue");
            game.Press("D_RIGHT");
            Assert.NotEqual(hue, game.Get<float>("boardHue"));
            Rider().board.GetData(now);
            Assert.NotEqual(was, now);

            // A locked head: FULL VERSION ONLY over it and Play! refused.
            Choose(1000, null);
            // The bear head was shown to be locked above, so this loop reaches it.
            while (game.Get<List<string>>("headFiles")[heads.SelectedItem] != "HEAD-Z-BEAR.pixelsprite")
                game.Press("D_RIGHT");
            Assert.Contains(Frame(0.55f, 0, 1, 1), c => c == NoticeRed);
            Choose(m => m.Name == "Play!");
            game.Frames(10);
            Assert.True(game.Get<bool>("inCharacterPreview"));
            // Play! was refused, so the game is still in the rider screen and still counts as on
            // the logo screen.
            Assert.True(game.Get<bool>("onLogoScreen"));

            Choose(m => m.Name == "Back");
            Assert.True(game.StepUntil(() => game.Get<bool>("inScenePreview")));
            Assert.False(game.Get<bool>("inCharacterPreview"));
            LeaveLevelList();
        }

        [Fact]
        public void UnlockNeedsASignedInProfileAndABoughtGameUnlocksAll()
        {
            ToRoot();
            // Item 98 is the unlock item. Its message depends on whether any gamer is signed in.
            Choose(98);
            Assert.True(Box.Visible);
            string said = GameFixture.Get<string>(Box, "_Message");
            Assert.Equal(Gamer.SignedInGamers.Count == 0 ? "This Controller must be signed into a profile to unlock the full game."
                : "This profile must be signed into Xbox Live to unlock the full game.", said);
            game.Press("A");
            Assert.False(Box.Visible);
            game.Frames(5);
            Assert.True(Guide.IsTrialMode);
            Assert.NotNull(Open.findMenu(98));

            // Bought (only a test may say so) while on the main menu: 98 goes, thanks. The game
            // looks for a purchase once it has seen trial mode after its first 8 s.
            Assert.True(game.StepUntil(() => game.Get<bool>("_lastTrialFlag")));
            try
            {
                Guide.IsTrialMode = false;
                Assert.True(game.StepUntil(() => Box.Visible));
                Assert.StartsWith("Thank you", GameFixture.Get<string>(Box, "_Message"));
                Assert.Null(Open.findMenu(98));
                game.Press("A");
                // Trial mode is restored before going to the rider screen, so that a second
                // purchase can be seen there.
                Guide.IsTrialMode = true;
                game.Frames(2);

                // Bought while on the rider screen: the padlocks open.
                OpenLevelList(31);
                Choose(0);
                Assert.True(game.StepUntil(() => game.Get<bool>("inCharacterPreview")));
                Menu_IconList heads = (Menu_IconList)Open.findMenu(1000);
                // At least one head must be locked before the purchase, or the check after it
                // would prove nothing.
                Assert.Contains(Enumerable.Range(0, heads.ItemCount), i => heads.getIconItemAt(i).Locked);
                Guide.IsTrialMode = false;
                Assert.True(game.StepUntil(() => Box.Visible));
                Assert.DoesNotContain(Enumerable.Range(0, heads.ItemCount), i => heads.getIconItemAt(i).Locked);
                game.Press("A");
            }
            finally
            {
                // Trial mode is restored whatever happened, because later tests and the theory
                // expect the trial game.
                Guide.IsTrialMode = true;
            }
            game.Frames(2);
            Choose(m => m.Name == "Back");
            Assert.True(game.StepUntil(() => game.Get<bool>("inScenePreview")));
            LeaveLevelList();
            // Back in trial, the unlock item shows on the main menu again.
            Assert.NotNull(Open.findMenu(98));
        }

        [Theory]
        [InlineData("11_keep_it_smooth.xml", true)]
        [InlineData("HEAD-Z-BEAR.pixelsprite", true)]
        [InlineData("z_bear.ragsprite", true)]
        [InlineData("01_First_Run.xml", false)]
        [InlineData("HEAD-A-MAN01a.pixelsprite", false)]
        [InlineData("a_Standard.ragsprite", false)]
        [InlineData("Standard.ragsprite", false)]
        public void TrialRestrictsTheListedFilesOnly(string file, bool restricted)
        {
            // Only the listed level, head and body files are restricted; files with similar names
            // are not.
            Assert.Equal(restricted, TrialRestrictions.fileIsRestricted(file));
        }
    }
}
