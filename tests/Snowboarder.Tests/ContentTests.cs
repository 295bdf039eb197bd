/*
 * Loads every content file through the game's own loaders on the shared running game's graphics
 * device, and checks a few drawing rules on that device. Each theory row takes one group of files
 * and gets its own ContentManager, which is unloaded in a finally block. All rows share one static
 * ContentScene, built on first use; each row resets its folder because the levels group points it
 * elsewhere. Drawn renders a callback into an offscreen 1280x720 target, puts the previous targets
 * back and counts the pixels of one colour; the menu-row and avatar tests rely on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Elnevo.Graphics;
using Elnevo.Input;
using Elnevo.Messaging;
using Elnevo.UI;
using Elnevo.Utilities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Xunit;
using Color = Microsoft.Xna.Framework.Color;

namespace Snowboarder.Tests
{
    // A level as the game reads it, from the folder given.
    class ContentScene : GameScene
    {
        /// <summary>
        /// Public so a test can point scene loading at Data/ or Content/Tutorial/ between loads; it
        /// starts on the shipped scenes folder.
        /// </summary>
        public string Path = "Content/Scenes/";

        /// <summary>
        /// The scene gets a 16:9 aspect ratio and its own new InputDispatcher rather than the
        /// game's.
        /// </summary>
        public ContentScene(Game game) : base(game, new InputDispatcher(game), 16.0f / 9.0f) { }

        /// <summary>
        /// Returns Path as it stands at the moment of the call, so setting Path between loads
        /// switches the folder that relative scene names are read from.
        /// </summary>
        protected override string _getScenePath() { return Path; }

        /// <summary>
        /// Exposes the protected ragdoll so a test can reach the rider's body parts after
        /// loadScene.
        /// </summary>
        public Ragdoll Rider { get { return _Ragdoll; } }
    }

    /// <summary>
    /// Every content file, loaded through the game's own loaders on the running game's device:
    /// a missing or malformed file fails its group.
    /// </summary>
    [Collection("Game")]
    public class ContentTests
    {
        readonly GameFixture game;
        /// <summary>
        /// Static because xUnit builds a new ContentTests for every test case, so one scene is
        /// initialised once and reused by every theory row.
        /// </summary>
        static ContentScene Scene;

        /// <summary>
        /// The fixture comes from the "Game" collection, so every test here runs against the same
        /// game and device.
        /// </summary>
        public ContentTests(GameFixture fixture) { game = fixture; }

        static string[] Files(string folder, string pattern)
        {
            // Keeps bare file names, sorted so the order, and with it which file is [0], stays the
            // same from run to run.
            string[] files = Directory.GetFiles(FileFinder.getFullPathTo(folder), pattern).Select(System.IO.Path.GetFileName).OrderBy(f => f).ToArray();
            // An empty or mismatched folder fails here instead of letting the loop over it pass
            // with nothing checked.
            Assert.NotEmpty(files);
            return files;
        }

        // The ids each menu's code casts or switches on, by type where it casts.
        static readonly (string File, int[] Values, int[] Bools, int[] Lists, int[] Plain)[] Menus =
        {
            ("Main", new[] { 10, 11, 12, 26, 27, 61, 62, 63, 64, 65, 66 }, new[] { 16, 45, 46 }, new[] { 20, 40 }, new[] { 2, 3, 5, 6, 13, 14, 15, 31, 32, 33, 34, 77, 97, 99 }),
            ("PauseMenu", new[] { 26, 27 }, new[] { 16, 45, 46 }, new[] { 20, 40 }, new[] { 1, 2, 3, 4 }),
            ("GameOverMenu", new int[0], new int[0], new int[0], new[] { 1, 2, 3, 4 }),
            ("Replay", new int[0], new int[0], new int[0], new[] { 1, 2 }),
            ("TutorialPause", new int[0], new int[0], new int[0], new[] { 1, 2, 3 }),
            ("Poser", new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, new int[0], new int[0], new[] { 96, 97, 98, 99, 100 }),
            ("SpriteViewer", new[] { 12, 500, 501, 504 }, new int[0], new int[0], new[] { 10, 11, 13, 502, 999 }),
        };

        /// <summary>
        /// One row per group, so a broken file fails only its own group and the row name says
        /// which.
        /// </summary>
        [Theory]
        [InlineData("menus")]
        [InlineData("input and font")]
        [InlineData("sprites, ragdolls and poses")]
        [InlineData("levels and tutorial")]
        [InlineData("effects, sounds and songs")]
        [InlineData("textures, Arial and the curve")]
        public void EveryContentFileLoadsThroughTheGamesLoaders(string group)
        {
            Game g = game.Game;
            // A fresh manager rooted at Content, so assets loaded by one group are never served
            // from another group's cache.
            ContentManager content = new ContentManager(g.Services, "Content");
            // Built and initialised lazily on the first row that runs; later rows find it already
            // set.
            if (Scene == null)
            {
                Scene = new ContentScene(g);
                Scene.Initialize();
            }
            ContentScene scene = Scene;
            // Reset on every row, because the levels group leaves Path on the tutorial folder, or
            // on Data/ when it fails partway through.
            scene.Path = "Content/Scenes/";
            try
            {
                switch (group)
                {
                    case "menus":
                        foreach (var m in Menus)
                        {
                            // The loader gets a callback that does nothing and every Navigation
                            // value, so every menu file is read with all navigation allowed.
                            Menu menu = XMLMenuLoader.loadFromXML(FileFinder.getFullPathTo("Content/Menus/" + m.File + ".menu"), (a, b, c) => { },
                                (Menu.Navigation[])Enum.GetValues(typeof(Menu.Navigation)), content);
                            // The menu file name is the failure message, so a null result names
                            // the broken menu.
                            Assert.True(menu != null, m.File);
                            // IsType checks the exact class, so a missing id (null) or an item of
                            // a subclass fails as well.
                            Assert.All(m.Values, id => Assert.IsType<Menu_Value>(menu.findMenu(id)));
                            Assert.All(m.Bools, id => Assert.IsType<Menu_Bool>(menu.findMenu(id)));
                            // The cast throws for an item that is not a drop list, and each list
                            // must offer at least three entries.
                            Assert.All(m.Lists, id => Assert.True(((Menu_DropList)menu.findMenu(id)).ChildCount >= 3));
                            Assert.All(m.Plain, id => Assert.NotNull(menu.findMenu(id)));
                        }
                        break;

                    case "input and font":
                        // Every action the game reads has a control.
                        InputTranslator360 input = new InputTranslator360("./Content/Settings/Input360.xml", 0);
                        XmlDocument map = new XmlDocument();
                        map.Load("Content/Settings/Input360.xml");
                        // Collects the name attribute of each child element of the root; an
                        // element without one gives an empty string.
                        string[] names = map.DocumentElement.ChildNodes.OfType<XmlElement>().Select(e => e.GetAttribute("name")).ToArray();
                        // Subset(superset, subset): every action listed must appear among the
                        // names; extra names and repeats are allowed.
                        Assert.Subset(names.ToHashSet(), new[] { "UP", "DOWN", "LEFT", "RIGHT", "OK", "CANCEL", "A1_X", "A1_Y", "A2_X", "A2_Y", "X", "Y",
                            "DELETE_REPLAY", "SONG_SKIP", "SCORE_FILTER", "RESET", "REPLAY", "PAUSE", "RB", "LB", "LT", "RT", "REPLAY_HUD_TOGGLE",
                            "RESET_REPLAY", "TUT_OK", "BODY_RIGHT", "BODY_LEFT", "SLOWDOWN1", "SLOWDOWN2", "DEBUG", "DEBUG_RESET_CAM" }.ToHashSet());
                        TextureFont font = new TextureFont(FileFinder.getFullPathTo("Content/Fonts/font_main.xml"), g.GraphicsDevice, content);
                        // A positive width at scale 1 shows that both glyphs were found in the
                        // loaded font.
                        Assert.True(font.stringWidth("?X", 1) > 0);
                        break;

                    case "sprites, ragdolls and poses":
                        // Sprites from both folders plus one commented test file. Each one is
                        // built as a node under the scene root at the origin with unit scale, and
                        // must produce vertices.
                        foreach (string file in Files("Content/Sprites", "*.pixelsprite").Select(f => "Content/Sprites/" + f)
                            .Concat(Files("Content/Ragdoll", "*.pixelsprite").Select(f => "Content/Ragdoll/" + f)).Append("Data/GfxCommented.pixelsprite"))
                            Assert.True(new PixelSpriteNode(scene.RootNode, scene, content, file, Vector2.Zero, Vector3.Zero, Vector2.One, 720).GlobalVerts != null, file);
                        // Each rider on the first easy level: its sprites, its physics file and the base pose.
                        foreach (string file in Files("Content/Ragdoll", "*.ragsprite"))
                        {
                            RagdollSpriteDescription desc = new RagdollSpriteDescription(FileFinder.getFullPathTo("Content/Ragdoll/" + file));
                            // A rider description must name its physics file and give exactly 10
                            // body-part sprites.
                            Assert.True(desc.RagdollFile != null && desc.BodyPartSprites.Count == 10, file);
                            // Every rider is tried on the first easy level by sorted name, always
                            // with the same head sprite.
                            scene.loadScene("Easy/" + Files("Content/Scenes/Easy", "*.xml")[0], FileFinder.getFullPathTo("Content/Ragdoll/" + file), "Content/Ragdoll/HEAD-A-MAN01a.pixelsprite", 0, 1, 1);
                            // A body with no physics body would mean the ragdoll file named by the
                            // description was not applied.
                            Assert.True(scene.Rider.getBodyPart(BodyPartType.BP_BODY).PhysicsBody != null, file);
                            // Unloaded before the next rider so only one level is ever loaded at a
                            // time.
                            scene.unloadScene();
                        }
                        foreach (string file in Files("Content/Ragdoll", "*.pose"))
                        {
                            RagdollPose pose = new RagdollPose();
                            pose.load(FileFinder.getFullPathTo("Content/Ragdoll/" + file));
                            // masks adds up each part's mask; value is read but not checked.
                            float value, mask, masks = 0;
                            for (int i = 0; i < (int)BodyPartType.BP_SIZE; i++)
                            {
                                pose.getJointPose((BodyPartType)i, out value, out mask);
                                masks += mask;
                            }
                            // A pose whose masks add up to zero would move no joint, so it counts
                            // as broken.
                            Assert.True(masks > 0, file);
                        }
                        break;

                    case "levels and tutorial":
                        // Each level of the four difficulty folders is loaded and unloaded with
                        // the standard rider; any exception fails the group.
                        foreach (string difficulty in new[] { "Easy", "Medium", "Hard", "Unique" })
                            foreach (string file in Files("Content/Scenes/" + difficulty, "*.xml"))
                            {
                                scene.loadScene(difficulty + "/" + file, FileFinder.getFullPathTo("Content/Ragdoll/Standard.ragsprite"), "Content/Ragdoll/HEAD-A-MAN01a.pixelsprite", 0, 1, 1);
                                scene.unloadScene();
                            }
                        // A curve drawn 3 nearer than its physics (one strip copy) is drawn at that depth.
                        scene.Path = "Data/";
                        // Path now points at Data/, so this name is read from there.
                        scene.loadScene("GfxOffsetZ.xml", FileFinder.getFullPathTo("Content/Ragdoll/Standard.ragsprite"), "Content/Ragdoll/HEAD-A-MAN01a.pixelsprite", 0, 1, 1);
                        // The first spline of the loaded scene, read from the scene's private
                        // _Splines field.
                        PhyicalSpline curve = GameFixture.Get<List<PhyicalSpline>>(scene, "_Splines")[0];
                        scene.Camera.update(0);
                        curve.drawMe(g.GraphicsDevice, new GameTime(), GameFixture.Get<BasicEffect>(scene, "_BasicEffect"), scene.Camera);
                        // M43 is the z translation of an XNA world matrix, so 3 here means the
                        // strip was drawn 3 units off the physics depth.
                        Assert.Equal(3f, GameFixture.Get<Effect>(curve, "_Effect").Parameters["World"].GetValueMatrix().M43);
                        scene.unloadScene();
                        scene.Path = "Content/Tutorial/";
                        // The tutorial loads from its own folder and uses a_Standard.ragsprite
                        // instead of the standard rider.
                        scene.loadScene("tutorial.xml", FileFinder.getFullPathTo("Content/Ragdoll/a_Standard.ragsprite"), "Content/Ragdoll/HEAD-A-MAN01a.pixelsprite", 0, 1, 1);
                        scene.unloadScene();
                        // The steps as TutorialScene.loadScene reads them: series, then steps.
                        XmlDocument steps = new XmlDocument();
                        steps.Load(FileFinder.getFullPathTo("Content/Tutorial/steps.xml"));
                        Assert.Equal("TutorialSteps", steps.DocumentElement.Name);
                        Assert.Equal("Series", steps.DocumentElement.FirstChild.Name);
                        // Each TutorialStep element is passed to the step constructor, so a
                        // malformed step throws here; at least one step must exist.
                        Assert.NotEmpty(steps.DocumentElement.ChildNodes.Cast<XmlElement>().Where(e => e.Name == "TutorialStep")
                            .Select(e => new TutorialScene.TutorialStep(e)).ToList());
                        break;

                    case "effects, sounds and songs":
                        // Loading compiles each effect on the device; a missing or invalid effect
                        // throws.
                        foreach (string effect in new[] { "Levels", "FlatTextureMask", "FlatTexture", "DotParticles", "DirectionalShadow" })
                            content.Load<Effect>("Effects/" + effect);
                        // The engine, wave bank and sound bank stay open together while the cues
                        // are fetched, and the using blocks dispose them in reverse order.
                        using (AudioEngine engine = new AudioEngine("Content/Sounds/PixelBoarder.xgs"))
                        using (WaveBank waves = new WaveBank(engine, "Content/Sounds/PixelBoarder.xwb"))
                        using (SoundBank sounds = new SoundBank(engine, "Content/Sounds/PixelBoarder.xsb"))
                            foreach (string cue in new[] { "MenuClick", "MenuBack", "MenuToggle", "Slide", "Rocket" })
                                sounds.GetCue(cue).SetVariable("Volume", 1);
                        // SongList is a two-dimensional table: each row is one song, and column 0
                        // is the asset name under Songs/.
                        for (int i = 0; i < SongPlayer.SongList.GetLength(0); i++)
                            content.Load<Song>("Songs/" + SongPlayer.SongList[i, 0]);
                        break;

                    default:
                        // Named textures plus every PNG in the folder, trimmed of ".png" by
                        // f[..^4] (for example "logo.png" gives "logo"); a name found both ways is
                        // loaded twice through the same manager.
                        foreach (string texture in new[] { "dither_01", "trans_blue", "trans_blue_pressA", "trans_blue_face", "trans_replaysave", "trans_goodbye",
                            "logo", "video_snow", "padlock", "credits_01", "credits_02", "credits_03", "replay_dial", "replay_numbers", "controller_base",
                            "controller_stick", "controller_triggers", "snowboard", "snowboard_mask", "snowboard_h", "splash_ground", "splash_ground_n",
                            "snow_01", "snow_01_n", "skybox1_bg", "skybox1_clouds" }.Concat(Files("Content/Textures", "*.png").Select(f => f[..^4])))
                            content.Load<Texture2D>("Textures/" + texture);
                        // The Arial sprite font must include the capital A.
                        Assert.Contains('A', content.Load<SpriteFont>("Fonts/Arial").Characters);
                        // The transition curve must end near 1 when evaluated at 1.
                        Assert.True(content.Load<Curve>("Curves/MenuTransitionCurve").Evaluate(1) > 0.9f);
                        break;
                }
            }
            finally
            {
                // Runs even when an assert fails, so no group leaves its assets loaded.
                content.Unload();
            }
        }

        // The pixels of a colour that a draw leaves on a screen-sized target.
        int Drawn(Action draw, Color colour)
        {
            GraphicsDevice device = game.Game.GraphicsDevice;
            // The current targets are saved so the game's own rendering is left as it was after
            // the callback draws offscreen.
            RenderTargetBinding[] was = device.GetRenderTargets();
            using RenderTarget2D target = new RenderTarget2D(device, 1280, 720);
            device.SetRenderTarget(target);
            // Black background, so only pixels the callback draws can match a colour other than
            // black.
            device.Clear(Color.Black);
            try
            {
                draw();
            }
            finally
            {
                // In finally, so a throwing draw still gives the game back its targets; the using
                // then disposes the target at method end, after GetData.
                device.SetRenderTargets(was);
            }
            Color[] pixels = new Color[1280 * 720];
            target.GetData(pixels);
            // Exact colour match, so blended or tinted pixels are not counted.
            return pixels.Count(c => c == colour);
        }

        // The rider screen's rows: the board colours are 24 hues then 6 greys, and an icon list
        // shorter than its row repeats round to fill each of the row's 7 slots.
        [Fact]
        public void MenuRowsShowEachHueAndGreyAndWrapShortIconLists()
        {
            Menu_HSVList colours = new Menu_HSVList("Board Color");
            // The first 30 entries, 24 hues then 6 greys, must all turn into different colours.
            Assert.Equal(30, Enumerable.Range(0, 30).Select(i => colours.HueAt(i).fromHSV(colours.SaturationAt(i), colours.ValueAt(i))).Distinct().Count());

            Game g = game.Game;
            using Texture2D lime = new Texture2D(g.GraphicsDevice, 2, 2);
            // A 2x2 all-lime icon, so the lime pixels counted come only from icons.
            lime.SetData(Enumerable.Repeat(Color.Lime, 4).ToArray());
            // Builds a menu with a single icon row holding items copies of the lime icon, draws it
            // and returns the lime pixel count.
            int Row(int items)
            {
                Menu menu = new Menu("Rider");
                new Menu_IconList("Head", Enumerable.Repeat(new Menu_IconList.IconItem { Name = "A", Icon = lime, IconRect = new Rectangle(0, 0, 2, 2) }, items).ToArray(), menu);
                PixelMenuRenderer r = new PixelMenuRenderer(g, g.GraphicsDevice, new InputDispatcher(g));
                // Taken out of the game's components so the game never updates or draws this
                // renderer itself; it borrows the live menu renderer's font.
                g.Components.Remove(r);
                r.Font = game.Get<PixelMenuRenderer>("menuRenderer").Font;
                r.MyMenu = menu;
                int drawn = Drawn(() => r.Draw(new GameTime()), Color.Lime);
                ((IDisposable)r).Dispose();
                return drawn;
            }
            // One icon repeated round the row must cover as many pixels as seven separate icons,
            // so all 7 slots are filled.
            Assert.Equal(Row(7), Row(1));
        }

        // The avatar view, turned off while still shown, draws nothing and leaves the screen as it was.
        [Fact]
        public void AvatarViewTurnedOffDrawsNothing()
        {
            AvatarImporter view = new AvatarImporter(game.Game);
            view.Initialize();
            // Off, on, then off again, to cover a view switched off while it is still on show.
            view.Enabled = false;
            view.Enabled = true;
            view.Enabled = false;
            // No cornflower-blue pixel may reach the cleared black target.
            Assert.Equal(0, Drawn(() => view.Draw(new GameTime()), Color.CornflowerBlue));
            // Unregisters the view from broadcast messages so it gets none after this test.
            BroadcastManager.removeReceiver(view);
        }
    }
}
