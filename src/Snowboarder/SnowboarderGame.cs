/*
 * Sets up and drives the whole game as a single XNA Game subclass: scenes, managers and renderers
 * are built once in Initialize and then switched on and off, instead of being created and
 * destroyed as the player moves around. The flow is splash, storage connect, top menu, a scene
 * list per difficulty with a spline preview and score table, a character menu, and finally the
 * main scene. Replay, tutorial, poser and pixel-test branches also return to the top menu. Draw
 * renders each frame into an offscreen target, adds overlays chosen by the flags onLogoScreen,
 * inScenePreview, inCharacterPreview and inRepayMenu, and then blits it scaled and offset through
 * a levels and dither shader. Menu camera and layout moves are tweened by startTransition and
 * Update, and screen changes run through Transitioner callbacks. Preferences are written at quit
 * in a fixed binary field order and read back in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using System.Xml;
using System.IO;
using Elnevo.Utilities;
using Elnevo.Input;
using Elnevo.Physics;
using Elnevo.UI;
using Elnevo.Splines;
using Elnevo.Graphics;
using Elnevo.Messaging;
using Elnevo.Threading;
using Elnevo.Storage;
using Elnevo.Audio;

namespace Snowboarder
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class SnowboarderGame : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Created in the constructor. Initialize sets the back buffer size, and every later vsync
        /// change has to be followed by ApplyChanges to take effect.
        /// </summary>
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;

        /// <summary>
        /// Vertex-coloured, unlit effect used only when drawing the scene preview spline lines in
        /// goScenePreviewTexture.
        /// </summary>
        BasicEffect basicEffect;
        /// <summary>
        /// Levels shader that is applied only in the final blit of Draw. Its parameters are pushed
        /// by _updatePostProcessor, so a field change has no visible effect until that method runs.
        /// </summary>
        Effect postProcessEffect;
        /// <summary>
        /// Dither pattern texture that _updatePostProcessor hands to the shader together with the
        /// postDitherOn and postDitherScale values.
        /// </summary>
        Texture2D ditherTex;

        /// <summary>
        /// Current colour preset. _setGraphicMode overwrites the level fields below from it,
        /// preferences store it as a byte, and loadTopLevelMenu selects drop-list item 21 plus its
        /// enum value.
        /// </summary>
        GraphicMode graphicMode = GraphicMode.ThrityTwoBit;

        /// <summary>
        /// Levels settings: input black point, input white point and gamma, then output black and
        /// white points. Menu items 61 to 65 edit them directly, and every _setGraphicMode call
        /// overwrites all five with the preset values.
        /// </summary>
        float postInBlack = 0;
        float postInWhite = 220;
        float postInGamma = 0.9f;
        float postOutBlack = 10;
        float postOutWhite = 255;
        /// <summary>
        /// Dither switch and scale. Menu item 66 turns dithering off exactly when its scale value
        /// is 0, and on for any other value.
        /// </summary>
        bool postDitherOn = false;
        float postDitherScale = 1.0f;

        ///////////////////////////////////////////////////////////////////////
        // TRANSITION EFFECTS
        ///////////////////////////////////////////////////////////////////////
        Texture2D transitionMainTex;
        /// <summary>
        /// transitionMainTex is the iris texture for entering and leaving play. transitionDoneTex
        /// replaces it once a scene has loaded and waits for an OK press. transitionFaceTex is used
        /// for the tutorial, replay and exit transitions.
        /// </summary>
        Texture2D transitionDoneTex;
        Texture2D transitionFaceTex;
        /// <summary>
        /// Read only through the TransitionReplaySaveTex property.
        /// </summary>
        Texture2D transitionReplaySaveTex;

        // for temp cautionary logic
        delegate void OneShotAButton();
        /// <summary>
        /// Armed by loadSceneDone. messageRx runs it on the next OK press and clears it, and it
        /// takes priority over credits paging.
        /// </summary>
        OneShotAButton oneShotAButton = null;

        ///////////////////////////////////////////////////////////////////////
        // Managers
        ///////////////////////////////////////////////////////////////////////
        internal Elnevo.Input.InputDispatcher inputDispatcher;
        /// <summary>
        /// Every storage use follows the same pattern: assign ConnectedCallback, then call
        /// connect(false). The callback receives whether a device is available, and assigning a new
        /// callback replaces the previous one.
        /// </summary>
        Elnevo.Storage.StorageManager storageManager;
        internal SongPlayer songPlayer;

        /// <summary>
        /// Drawn and updated by hand in Draw and Update after the components, so it appears above
        /// the scenes and the transition.
        /// </summary>
        internal PixelMessageBox messageBox;

        ///////////////////////////////////////////////////////////////////////
        // GAME SPECIFIC SCENE MANAGEMENT
        ///////////////////////////////////////////////////////////////////////
        List<string> menuFiles = new List<string>();
        /// <summary>
        /// menuFiles is reused by each list menu. It holds scene file names in the scene list,
        /// .ragsprite body names in the character menu and replay file names in the replay menu,
        /// and is indexed by menu ID or by the list's SelectedItem. headFiles runs parallel to the
        /// head icon list. Both are cleared whenever their menu is rebuilt.
        /// </summary>
        List<string> headFiles = new List<string>();

        /// <summary>
        /// Background worker that runs loadSceneDetails for the scene preview. It is killed
        /// immediately before Exit on both quit paths.
        /// </summary>
        Elnevo.Threading.ManagedThread _managedThread = new Elnevo.Threading.ManagedThread(3);
        /// <summary>
        /// Only used to jitter the video snow source rectangle every frame.
        /// </summary>
        Random rand = new Random();

        /// <summary>
        /// SCENES:
        /// </summary>
        PrivaVikSplashScene splashScene;

        /// <summary>
        /// Gameplay scene, loaded either by goLoadScene or goLoadReplay. The delegates assigned in
        /// Initialize route its exit, menu and high-score requests back to this class.
        /// </summary>
        MainGameScene splineScene;
        TutorialScene tutorialScene;
        RagdollPoserScene poserScene;
        PixelTestScene pixelScene;
        MenuSplineScene menuScene;

        /// <summary>
        /// The logo is drawn at logoPos with the full render-target size, so a position of (0,0)
        /// fills the screen. The start and goal positions feed the tween in Update, and a goal of
        /// (-0.5,-0.5) in screen coordinates moves it off screen.
        /// </summary>
        Texture2D logoTex;
        Vector2 logoStartPos;
        Vector2 logoGoalPos;
        Vector2 logoPos;

        /// <summary>
        /// Credit pages. currentCreditTex selects the page and is kept in range by messageRx.
        /// onCreditsScreen and onLogoScreen choose the background drawn in Draw.
        /// </summary>
        Texture2D[] creditsTex;
        bool onLogoScreen = false;
        bool onCreditsScreen = false;
        int currentCreditTex = 0;

        /// <summary>
        /// GLOBAL SETTINGS:
        /// </summary>
        string sceneFile = null;
        /// <summary>
        /// Selections that survive between menus and across runs through preferences: chosen files,
        /// board colour in HSV and the last replay. sceneFile is also read by the background
        /// preview loader.
        /// </summary>
        string characterFile = null;
        string headFile = null;
        float boardHue = 0f;
        float boardSat = 1f;
        float boardVal = 1f;
        string replayFile = null;

        /// <summary>
        /// Final blit scale, where 1.0 fills the back buffer. Initialize and menu item 13 set it to
        /// 0.94, and it is also passed to the shader.
        /// </summary>
        float screenScale = 1.0f;
        /// <summary>
        /// Holds the menu ID 31 to 34 of the chosen difficulty, not a level index.
        /// _menuIDtoDirectoryName turns it into the scene folder name.
        /// </summary>
        int difficulty = 31;

        int screenWidth;
        /// <summary>
        /// Back buffer size captured in Initialize. offsetX and offsetY shift the final blit by
        /// that many pixels.
        /// </summary>
        int screenHeight;

        int offsetX = 0;
        int offsetY = 0;

        /// <summary>
        /// Menu System Stuff
        /// </summary>
        Menu menu;
        /// <summary>
        /// Two menu renderers. menuRenderer draws the game menus in the texture font, and
        /// debugRenderer draws the poser, pixel and debug menus in the sprite font at a fixed
        /// corner.
        /// </summary>
        DefaultMenuRenderer debugRenderer;
        PixelMenuRenderer menuRenderer;

        TextureFont mainFont;
        SpriteFont spriteFont;

        /// <summary>
        /// render targets
        /// </summary>
        RenderTarget2D gameRT;
        /// <summary>
        /// Render target and matching depth buffer that receive every frame's scene and overlays.
        /// Draw swaps them in and restores the previous depth buffer before the final blit.
        /// halfScreen is used both as the blit position and as the sprite origin, which keeps
        /// scaling centred.
        /// </summary>
        DepthStencilBuffer gameDB;

        /// <summary>
        /// screen scale constants
        /// </summary>
        Vector2 halfScreen;

        /// <summary>
        /// Menu Transition Stuff
        /// </summary>
        Vector2 menuStartPos = Vector2.Zero;
        /// <summary>
        /// Menu tween positions. _ScenePreviewRT and _ScenePreviewTexture hold the current spline
        /// preview, and null shows video snow. selectedMenu is the last selection Update saw, used
        /// to notice cursor moves. The preview flags choose the Draw overlays.
        /// </summary>
        Vector2 menuGoalPos = Vector2.Zero;
        Texture2D _ScenePreviewTexture;
        RenderTarget2D _ScenePreviewRT;
        Texture2D _VideoSnowTexture;
        Texture2D _PadlockTexture;
        bool inScenePreview = false;
        bool inCharacterPreview = false;
        Menu selectedMenu = null;

        /// <summary>
        /// Replay Stuff
        /// </summary>
        bool inRepayMenu = false;

        /// <summary>
        /// Wait for a scene to load after we select it
        /// </summary>
        bool _prevSceneReady = false;

        /// <summary>
        /// Menu transition stuff
        /// </summary>
        bool _transitioning = false;
        /// <summary>
        /// Tween state. Each menu loader sets the goal values, startTransition copies the current
        /// menu, logo and camera values as starts, and Update blends start to goal by the curve
        /// value of _transitionProgress until it reaches 1.
        /// </summary>
        Curve _transitionCurve;
        float _transitionProgress = 0f;
        float _transitionVelocity;
        float _camPitchStart;
        float _camPitchGoal;
        float _camYawStart;
        float _camYawGoal;
        float _camDistStart;
        float _camDistGoal;
        float _camYawVarStart;
        float _camYawVarGoal;
        float _camPitchVarStart;
        float _camPitchVarGoal;
        float _camDistVarStart;
        float _camDistVarGoal;
        Vector3 _camLookStart;
        Vector3 _camLookGoal;

        /// <summary>
        /// input
        /// </summary>
        Elnevo.Input.InputTranslator360[] inputTranslator = new Elnevo.Input.InputTranslator360[4];
        /// <summary>
        /// Pad index 0 to 3 of the player who last drove a menu event, or -1 before any. It is used
        /// for rumble, gamer lookups and the scenes' FirstPlayer.
        /// </summary>
        int _firstPlayer = -1;

        /// <summary>
        /// in menu background stuff
        /// </summary>
        Texture2D _BackTex;
        /// <summary>
        /// _BackTex is a 2x2 white texture tinted per draw for panels and borders. _Font draws the
        /// preview, score and banner text.
        /// </summary>
        TextureFont _Font;

        /// <summary>
        /// the first user option... save device, if found and saved,
        /// will resutl in loading of the users persistent settings.
        /// </summary>
        bool _selectedStorageDevice = false;

        /// <summary>
        /// Trial Time Stuff
        /// </summary>
        bool _lastTrialFlag = false; // used to see if we just exited trial
        /// <summary>
        /// Real seconds since start, summed from the clipped frame time. The trial-mode check in
        /// Update begins only once it passes 8.
        /// </summary>
        float _totalElapsedTime = 0.0f;

        /// <summary>
        /// Score share stuff
        /// </summary>
        ScoreShare _scoreShare;

        /// <summary>
        /// score viewing in preview mode
        /// </summary>
        List<HighScores.HighScoreTables.Entry> _scoreEntries;
        /// <summary>
        /// Scores for sceneFile under the current filter. Rank equals Count minus index, so the
        /// last entry is rank 1. _scoreStart is the index drawn in the top row.
        /// </summary>
        ScoreFilter _scoreFilter = ScoreFilter.Local;
        int _scoreStart = 0;

        /// <summary>
        /// Scroll repeat for the score table. The timer counts down the initial delay, and the
        /// direction is stepped every frame once the timer is at or below zero.
        /// </summary>
        float _rsRepeatTimer = 0.0f;
        int _rsRepeatDir = 0;

        /// <summary>
        /// Vsync is on and IsFixedTimeStep is off, so Update and Draw run once per presented frame
        /// with a variable elapsed time. Update clips that time itself.
        /// </summary>
        public SnowboarderGame()
        {
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";

            graphics.SynchronizeWithVerticalRetrace = true;
            IsFixedTimeStep = false;
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            // Set to preferred display to topscreen
            DisplayMode dm = GraphicsDevice.DisplayMode;
            // Displays wider than 800 pixels get a 1280-wide buffer with height taken from the
            // display aspect ratio. For example, a 1920x1080 mode has aspect 1.777, giving 1280
            // times 0.5625, which is 720. Smaller modes use the native size.
            if (dm.Width > 800)
            {
                graphics.PreferredBackBufferWidth = 1280;
                graphics.PreferredBackBufferHeight = (int)(1280 * (1.0f / GraphicsDevice.DisplayMode.AspectRatio));
            }
            else
            {
                graphics.PreferredBackBufferWidth = GraphicsDevice.DisplayMode.Width;
                graphics.PreferredBackBufferHeight = GraphicsDevice.DisplayMode.Height;
            }

            // Applied before the viewport and presentation parameters are read below, so the
            // coordinate system and render target use the new size.
            graphics.ApplyChanges();

            // Default final-image scale, which leaves a black margin of 3 percent on each side.
            screenScale = 0.94f;

            // LETS ADD TO AVAILABLE COMPONENTS!
            this.Components.Add(new Microsoft.Xna.Framework.GamerServices.GamerServicesComponent(this));

            // init the coordinate stuff
            ScreenCoord.ScreenResolution = new Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height);
            // ScreenCoord maps fractional screen positions plus pixel offsets given in the
            // 1280x720 design space onto the actual viewport.
            ScreenCoord.DesignResolution = new Vector2(1280, 720);

            screenWidth = graphics.GraphicsDevice.PresentationParameters.BackBufferWidth;
            screenHeight = graphics.GraphicsDevice.PresentationParameters.BackBufferHeight;
            // Viewport and back buffer sizes are taken after ApplyChanges, so they agree with each
            // other.
            halfScreen = new Vector2(screenWidth, screenHeight) * 0.5f;

            // init our render target
            gameRT = new RenderTarget2D(
                GraphicsDevice,
                screenWidth,
                screenHeight,
                false,
                GraphicsDevice.PresentationParameters.BackBufferFormat, DepthFormat.Depth24Stencil8, 0, RenderTargetUsage.PreserveContents);

            // gameRT is created just above with PreserveContents at back-buffer size. This depth
            // buffer matches its size, because Draw binds the two together and a size mismatch
            // would not be accepted.
            gameDB = new DepthStencilBuffer(
                GraphicsDevice,
                gameRT.Width,
                gameRT.Height,
                DepthFormat.Depth24Stencil8);

            storageManager = new Elnevo.Storage.StorageManager(this);
            storageManager.ContainerName = "PixelBoarderData";
            // The container name set here is where preferences, high scores and replays are read
            // and written on every later connect.
            Components.Add(storageManager);

            messageBox = new PixelMessageBox(this, "Content/Fonts/font_main.xml");
            // The draw order is set, but Draw also draws the message box by hand when it is
            // visible.
            messageBox.DrawOrder = (int)ComponentDrawOrder.MessageBox;

            inputDispatcher = new Elnevo.Input.InputDispatcher(this);

            // Four translators are built from the same input XML, one per pad index, and all are
            // registered with the shared dispatcher.
            for (int ip = 0; ip < 4; ip++)
            {
                inputTranslator[ip] = new InputTranslator360("./Content/Settings/Input360.xml", ip);
                inputDispatcher.setTranslator(ip, inputTranslator[ip]);
            }

            inputDispatcher.UpdateOrder = (int)ComponentUpdateOrder.InputDispatcher;
            Components.Add(inputDispatcher);

            // Every scene is built with this viewport aspect ratio.
            float aspectRatio = (float)GraphicsDevice.Viewport.Width / (float)GraphicsDevice.Viewport.Height;

            /// Load the "scenes" before adding them to components so load function
            /// is called!
            splashScene = new PrivaVikSplashScene(this, inputDispatcher, aspectRatio);
            // Only the splash scene starts enabled and visible. The other scenes are added as
            // components so they get their load calls, but stay off until the menu flow switches
            // them on.
            splashScene.DrawOrder = (int)ComponentDrawOrder.Scene;
            Components.Add(splashScene);
            splashScene.Visible = true;
            splashScene.Enabled = true;

            splineScene = new MainGameScene(this, inputDispatcher, aspectRatio);
            splineScene.DrawOrder = (int)ComponentDrawOrder.Scene;
            Components.Add(splineScene);
            splineScene.Visible = false;
            splineScene.Enabled = false;

            // These delegates are how the gameplay scene asks the game to exit, show or hide
            // menus, and check or save a high score. The tutorial reuses the same menu handler.
            splineScene.ExitDelegateFunction = splineSceneExit;
            splineScene.ShowHideDebugMenuFunction = splineSceneShowHideDebug;
            splineScene.ShowHideMenuFunction = splineSceneShowMenu;
            splineScene.HighScoreCheckFunction = sceneCheckHighScore;
            splineScene.SaveHighScoreFunction = sceneSaveHighScore;

            tutorialScene = new TutorialScene(this, inputDispatcher, aspectRatio);
            tutorialScene.DrawOrder = (int)ComponentDrawOrder.Scene;
            Components.Add(tutorialScene);
            tutorialScene.Visible = false;
            tutorialScene.Enabled = false;
            tutorialScene.ExitDelegateFunction = tutorialSceneExit;
            tutorialScene.ShowHideMenuFunction = splineSceneShowMenu;

            poserScene = new RagdollPoserScene(this, inputDispatcher, aspectRatio, null);
            poserScene.DrawOrder = (int)ComponentDrawOrder.Scene;
            Components.Add(poserScene);
            poserScene.Visible = false;
            poserScene.Enabled = false;

            pixelScene = new PixelTestScene(this, inputDispatcher, aspectRatio);
            pixelScene.DrawOrder = (int)ComponentDrawOrder.Scene;
            Components.Add(pixelScene);
            pixelScene.Visible = false;
            pixelScene.Enabled = false;
            pixelScene.ExitDelegateFunction = pixelSceneExit;
            pixelScene.ShowHideDebugMenuFunction = spriteSceneShowHideDebug;

            menuScene = new MenuSplineScene(this, inputDispatcher, aspectRatio);
            menuScene.DrawOrder = (int)ComponentDrawOrder.Scene;
            Components.Add(menuScene);
            menuScene.Visible = false;
            menuScene.Enabled = false;

            // Registers messageRx for all message categories. Input messages from the dispatcher
            // reach this class here.
            BroadcastManager.registerReceiver(this, (int)MessageCategories.ALL, messageRx);

            // menuRenderer and debugRenderer start hidden. loadTopLevelMenu enables menuRenderer,
            // and the poser and pixel scenes enable debugRenderer.
            menuRenderer = new PixelMenuRenderer(this, GraphicsDevice, inputDispatcher);
            menuRenderer.DrawOrder = (int)ComponentDrawOrder.Menu;
            menuRenderer.Enabled = false;
            menuRenderer.Visible = false;

            debugRenderer = new DefaultMenuRenderer(this, GraphicsDevice, inputDispatcher);
            debugRenderer.DrawOrder = 4;
            debugRenderer.Enabled = false;
            debugRenderer.Visible = false;

            // The logo starts off screen. Its goal stays there until loadTopLevelMenu sets it to
            // (0,0) and starts a tween.
            logoPos = ScreenCoord.toScreen(new ScreenCoord(-0.5f, -0.5f));
            logoGoalPos = logoPos;

            // Init our sound engine
            SoundManager.Initialize("Content/Sounds/PixelBoarder.xgs",
                "Content/Sounds/PixelBoarder.xwb",
                "Content/Sounds/PixelBoarder.xsb");

            // Add song player
            songPlayer = new SongPlayer(this);
            songPlayer.DrawOrder = (int)ComponentDrawOrder.MediaPlayer;
            // The song banner slides between the on-screen position IN and the off-screen position
            // OUT. Both are anchored near the bottom of the screen and raised 116 design pixels.
            songPlayer.PositionIN = ScreenCoord.toScreen(new ScreenCoord(0.05f, 0.95f, 0.0f, -116.0f));
            songPlayer.PositionOUT = ScreenCoord.toScreen(new ScreenCoord(-0.5f, 0.95f, 0.0f, -116.0f));
            Components.Add(songPlayer);

            // load our highscores (we don't really need to wait for storage here... accessing will need to)
            HighScores scores = new HighScores(this);
            Components.Add(scores);

            // connect to live and upload scores
            _scoreShare = new ScoreShare();
            _scoreShare.SessionType = NetworkSessionType.PlayerMatch;

            // XNA's Game.Initialize initializes the added components and calls LoadContent, so
            // everything above must exist before this call.
            base.Initialize();

            // Opens the first frame with an iris-in over the splash scene.
            Transitioner.goTransition(new TransitionEffect_IrisIn(), null);
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
            // Create a new SpriteBatch, which can be used to draw textures.
            spriteBatch = new SpriteBatch(GraphicsDevice);
            // Vertex colour on and lighting off, so the spline lines in the preview appear in the
            // exact colour stored with each curve.
            basicEffect = new BasicEffect(this.GraphicsDevice);
            basicEffect.VertexColorEnabled = true;
            basicEffect.LightingEnabled = false;

            // The shader and dither texture are loaded before _updatePostProcessor runs, because
            // that method writes into this effect.
            postProcessEffect = Content.Load<Effect>("Effects/Levels");
            ditherTex = Content.Load<Texture2D>("Textures/dither_01");
            _updatePostProcessor();
            
            // load our general font early
            _Font = new TextureFont(
                                FileFinder.getFullPathTo("Content/Fonts/font_main.xml"),
                                GraphicsDevice,
                                Content);

            // allow song player to use it...
            songPlayer.Font = _Font;

            // Transitioner draws its iris through a masking effect, and textures can be swapped
            // later for each kind of transition.
            Transitioner.LoadContent(this.Content, this.GraphicsDevice, "Effects/FlatTextureMask");
            transitionMainTex = Content.Load<Texture2D>("Textures/trans_blue");
            transitionDoneTex = Content.Load<Texture2D>("Textures/trans_blue_pressA");
            transitionFaceTex = Content.Load<Texture2D>("Textures/trans_blue_face");
            transitionReplaySaveTex = Content.Load<Texture2D>("Textures/trans_replaysave");

            // Starts with the face texture, which is the texture used for the startup iris.
            Transitioner.Texture = transitionFaceTex;

            logoTex = Content.Load<Texture2D>("Textures/logo");
            _VideoSnowTexture = Content.Load<Texture2D>("Textures/video_snow");
            _PadlockTexture = Content.Load<Texture2D>("Textures/padlock");

            // Exactly three credit pages. messageRx compares against creditsTex.Length when
            // paging.
            creditsTex = new Texture2D[3];
            creditsTex[0] = Content.Load<Texture2D>("Textures/credits_01");
            creditsTex[1] = Content.Load<Texture2D>("Textures/credits_02");
            creditsTex[2] = Content.Load<Texture2D>("Textures/credits_03");

            spriteFont = Content.Load<SpriteFont>("Fonts/Arial");
            // A second TextureFont instance for the menu renderer, separate from _Font.
            mainFont = new TextureFont("Content/Fonts/font_main.xml", GraphicsDevice, Content);

            menuRenderer.Font = mainFont;
            debugRenderer.Font = spriteFont;

            // A 2x2 all-white texture that Draw stretches and tints into the translucent preview
            // panel and its white border bars.
            _BackTex = new Texture2D(GraphicsDevice, 2, 2, false, SurfaceFormat.Color);
            Color[] data = { Color.White, Color.White, Color.White, Color.White };
            _BackTex.SetData(data);

            // The content curve maps tween progress to a blend factor. Menu moves and the song
            // player's slide use it.
            _transitionCurve = Content.Load<Curve>("Curves/MenuTransitionCurve");
            songPlayer.TransitionCurve = _transitionCurve;

            // all scenes should be done loading, now synchronize them all with device
            // Load Up our menu object .XTH
            base.LoadContent();

            // Runs after base.LoadContent, so the message box, splash scene and graphic mode see
            // loaded component content. The 32-bit preset then overwrites the initial level
            // fields.
            messageBox.Initialize(); // only the Visible is set in Init...

            // force a refresh of scenes any other scene objects
            splashScene.initScene(); // this starts a storage device check... and eventually goes to the start menu.

            // make sure we have the correct "state" with regards to graphic mode
            _setGraphicMode(GraphicMode.ThrityTwoBit);

            songPlayer.PlaySong(12, false); // 12 is the first menu song... we start it early...
        }

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// Local to SnowBoarder Game, not base game...
        /// </summary>
        protected override void UnloadContent()
        {
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            // update time stuff
            float seconds = Math.Min((float)gameTime.ElapsedRealTime.TotalSeconds, 1.0f / 30.0f); // clip to 30fps
            // Frame time is capped at 1/30 s. A 0.1 s hitch counts as 0.0333 s, so tweens, rumble
            // decay and timers slow down for that frame instead of jumping.
            _totalElapsedTime += seconds; // floating points are accurate to µs scale!! (they are not as accurate as double)

            /// update the rumbles...
            if (_firstPlayer >= 0 && _firstPlayer <= 4 )
            {
                // The current strength is sent to the pad, then reduced linearly and clamped to
                // 0..1. For example, strength 0.5 with decay 2.0 reaches 0 after 0.25 s.
                if (GameSettings.RumbleOn)
                {
                    GamePad.SetVibration(((Microsoft.Xna.Framework.PlayerIndex)_firstPlayer), GameSettings.RumbleLeft, GameSettings.RumbleRight);
                    GameSettings.RumbleLeft = MathHelpers.clipToLimits(GameSettings.RumbleLeft - GameSettings.RumbleLeftDecay * seconds, 0, 1.0f);
                    GameSettings.RumbleRight = MathHelpers.clipToLimits(GameSettings.RumbleRight - GameSettings.RumbleRightDecay * seconds, 0, 1.0f);
                }
            }
            
            // make sure update the transition before we update anything else!
            if (_transitioning)
            {
                // Progress moves at 1/duration per second. On the last frame it can pass 1.0 by up
                // to one step before the flag clears.
                _transitionProgress += _transitionVelocity * seconds;

                // Each value is start plus (goal minus start) times the curve value. With curve
                // 0.5, a menu x of 100 moving to 500 is drawn at 300. All values share one curve
                // sample, so they arrive together.
                menuRenderer.UpperLeft = menuStartPos + (menuGoalPos - menuStartPos) * _transitionCurve.Evaluate(_transitionProgress);
                logoPos = logoStartPos + (logoGoalPos - logoStartPos) * _transitionCurve.Evaluate(_transitionProgress);

                // Menu camera pitch, yaw and distance follow the same curve, so the 3D background
                // moves in step with the menu panel.
                menuScene.CamPitch = _camPitchStart + (_camPitchGoal - _camPitchStart) * _transitionCurve.Evaluate(_transitionProgress);
                menuScene.CamYaw = _camYawStart + (_camYawGoal - _camYawStart) * _transitionCurve.Evaluate(_transitionProgress);
                menuScene.CamDist = _camDistStart + (_camDistGoal - _camDistStart) * _transitionCurve.Evaluate(_transitionProgress);

                // The random sway limits are blended the same way, which lets one menu settle the
                // camera while another lets it wander more.
                menuScene.MaxYawVariance = _camYawVarStart + (_camYawVarGoal - _camYawVarStart) * _transitionCurve.Evaluate(_transitionProgress);
                menuScene.MaxPitchVariance = _camPitchVarStart + (_camPitchVarGoal - _camPitchVarStart) * _transitionCurve.Evaluate(_transitionProgress);
                menuScene.MaxDistVariance = _camDistVarStart + (_camDistVarGoal - _camDistVarStart) * _transitionCurve.Evaluate(_transitionProgress);
                menuScene.CamLookOffset = _camLookStart + (_camLookGoal - _camLookStart) * _transitionCurve.Evaluate(_transitionProgress);

                // The tween stops once progress reaches 1. Values computed on that frame are left
                // in place as the final state.
                if (_transitionProgress >= 1.0f)
                    _transitioning = false;
            }

            // The menu renderer moves the cursor on its own, so scene-list cursor moves are found
            // by comparing the current selection with the last one seen.
            if (inScenePreview == true)
            {
                if (selectedMenu != menuRenderer.CurrentSelection)
                {
                    selectedMenu = menuRenderer.CurrentSelection;
                    sceneMenuSelectionChange(true);
                }

                // we were NOT done loading the previous scene... just wait until hte call to sceneMenuSelectionChanged gets
                // a song Loaded... will play Sound... and then call the goScenePreviewTexture();
                // The lock keeps a load from handing over new lists while they are drawn.
                lock (_prev_Lock)
                {
                    // The preview is rendered under the same lock the loader uses to hand over its
                    // lists, so they cannot be swapped during the draw. goScenePreviewTexture
                    // clears the ready flag, so each finished load is rendered once.
                    if (_prevSceneReady)
                    {
                        goScenePreviewTexture();
                    }
                }
            }

            // Components update after the tween values are written, so renderers and scenes use
            // this frame's positions.
            base.Update(gameTime);

            /// update the message box...
            if (messageBox.Enabled)
                messageBox.Update(gameTime);

            // make sure to update the sound system last!
            SoundManager.Update();
            // Stays false during the first 8 seconds, so no trial change is detected then.
            bool trial = false;

            // see if we left the demo...
            if (_totalElapsedTime > 8.0f)
            {
                // Only a change from trial to full calls _boughtFullVersion, and only once,
                // because _lastTrialFlag then follows it. A game that starts as the full version
                // never triggers it, since the flag starts false.
                trial = Guide.IsTrialMode;
                if (trial != _lastTrialFlag && trial == false)
                {
                    _boughtFullVersion();
                }

                _lastTrialFlag = trial;
            }

            // After the 0.4 s delay set in messageRx, the score list steps one entry per frame
            // while a direction is held. moveScoreStart clears the direction when it hits either
            // end.
            if (_rsRepeatTimer > 0)
                _rsRepeatTimer -= seconds;
            else
            {
                if (_rsRepeatDir != 0)
                    moveScoreStart(_rsRepeatDir);
            }

            // WARNING: This code is here to potentially "address" the texture crash bugs when switching back and forth between levels...
            GraphicsDevice.Textures[0] = null; // WARNING this seems to be a pretty critical fix for our texture swtiching crash!!
            GraphicsDevice.Textures[1] = null; // WARNING this seems to be a pretty critical fix for our texture swtiching crash!!

            // update the transition effect happens last... so it is the "frontmost" object
            Transitioner.update(seconds);
        }

        /// <summary>
        /// Runs when trial mode ends. On the top menu it removes the buy item with ID 98 and moves
        /// the cursor to item 1. In the character menu it unlocks every icon in the head list
        /// (1000) and body list (2000). A thank-you box is shown in either case.
        /// </summary>
        protected void _boughtFullVersion()
        {
            if (onLogoScreen == true)
            {
                // shutdown the buy menu... unlock all levels, tell them Thank you!
                Menu bitem = menu.findMenu(98);
                // The buy item exists only if loadTopLevelMenu added it in trial mode.
                if (bitem != null)
                {
                    menu.removeChild(bitem);
                    menuRenderer.setSelectedMenu(menu.findMenu(1));
                }
            }

            if (inCharacterPreview == true)
            {
                // unlock all characters and heads...
                Menu_IconList hm = (Menu_IconList)menu.findMenu(1000);
                if (hm != null)
                {
                    for (int i = 0; i < hm.ItemCount; i++)
                    {
                        // Each icon item is read, changed and written back with setItem, so the
                        // list keeps the unlocked copy.
                        Menu_IconList.IconItem item = hm.getIconItemAt(i);
                        item.Locked = false;
                        hm.setItem(i, item);
                    }
                }

                Menu_IconList bm = (Menu_IconList)menu.findMenu(2000);
                if (bm != null)
                {
                    for (int i = 0; i < bm.ItemCount; i++)
                    {
                        Menu_IconList.IconItem item = bm.getIconItemAt(i);
                        item.Locked = false;
                        bm.setItem(i, item);
                    }
                }
            }
            // The box's only button plays the click sound through messageBoxOKSound.
            messageBox.show("Thank you for purchasing \nthe full game!", "OK", null, null, null,
                new MessageBoxAction(messageBoxOKSound));
        }

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {
            // Set our render target!!
            DepthStencilBuffer oldDB = GraphicsDevice.DepthStencilBuffer;
            // All scene and overlay drawing below goes into gameRT with its own depth buffer. The
            // previous depth buffer is kept and restored before the final blit.
            GraphicsDevice.SetRenderTarget(0, gameRT);
            GraphicsDevice.DepthStencilBuffer = gameDB;

            GraphicsDevice.Clear(Color.CornflowerBlue);
            // Components draw first, so the logo, credits and preview overlays drawn afterwards
            // sit on top of the scenes.
            base.Draw(gameTime);

            // extra background if something is needed
            if (onLogoScreen == true)
            {
                // The logo covers the whole target offset by logoPos, so tweening logoPos slides
                // the full-screen image in or out.
                spriteBatch.Begin();
                spriteBatch.Draw(logoTex, new Rectangle((int)logoPos.X, (int)logoPos.Y, gameRT.Width, gameRT.Height), Color.White);
                spriteBatch.End();
            }
            else if (onCreditsScreen == true)
            {
                // Credits are drawn with point sampling, so the pixel-art pages stay sharp when
                // stretched to the target size.
                spriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.None, Matrix.Identity);
                GraphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
                
                spriteBatch.Draw(creditsTex[currentCreditTex], new Rectangle(0, 0, gameRT.Width, gameRT.Height), Color.White);
                spriteBatch.End();
            }

            if (inScenePreview == true)
            {
                spriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.None, Matrix.Identity);
                GraphicsDevice.SamplerStates[0] = SamplerState.PointClamp;

                // Preview panel spanning 0.5 to 0.85 of the width and 0.1 to 0.9 of the height,
                // filled with black at 65% opacity.
                Rectangle backRect = ScreenCoord.toRectangle(
                    new ScreenCoord(0.5f, 0.1f),
                    new ScreenCoord(0.85f, 0.9f));

                spriteBatch.Draw(_BackTex, backRect,
                    new Color(0, 0, 0, 0.65f));

                // border top x 6
                spriteBatch.Draw(_BackTex, 
                    new Rectangle(backRect.Left, backRect.Top, (int)(6 * ScreenCoord.ResConvertFactor.X), backRect.Height), Color.White);
                // With the bar above, four white bars 6 design pixels thick outline the panel:
                // left edge, right edge, top and bottom. Each is scaled by the resolution factor
                // on its own axis.
                spriteBatch.Draw(_BackTex,
                    new Rectangle((int)(backRect.Right - 6 * ScreenCoord.ResConvertFactor.X),
                        backRect.Top, (int)(6 * ScreenCoord.ResConvertFactor.X), backRect.Height), Color.White);
                spriteBatch.Draw(_BackTex,
                    new Rectangle(backRect.Left, backRect.Top,backRect.Width, (int)(6 * ScreenCoord.ResConvertFactor.Y)), Color.White);
                spriteBatch.Draw(_BackTex,
                    new Rectangle(backRect.Left, (int)(backRect.Bottom - 6 * ScreenCoord.ResConvertFactor.Y), backRect.Width, (int)(6 * ScreenCoord.ResConvertFactor.Y)), Color.White);

                // The upper half of the panel, inset by 12 pixels, shows the rendered spline
                // preview once it exists.
                if (_ScenePreviewTexture != null)
                {
                    spriteBatch.Draw(_ScenePreviewTexture,
                        ScreenCoord.toRectangle(
                        new ScreenCoord(0.5f, 0.1f, 12, 12),
                        new ScreenCoord(0.85f, 0.5f, -12, -12)), Color.White);
                }
                else
                {
                    // Until a preview is ready, a 160x120 window at a random offset inside the
                    // snow texture is drawn at partial alpha. The offset changes every frame, so
                    // the image flickers.
                    spriteBatch.Draw(_VideoSnowTexture,
                       ScreenCoord.toRectangle(
                       new ScreenCoord(0.5f, 0.1f, 12, 12),
                       new ScreenCoord(0.85f, 0.5f, -12, -12)), new Rectangle(rand.Next(160), rand.Next(120), 160, 120), new Color(255, 255, 255, 120));
                }

                // The sprite batch is closed before the texture font begins its own pass.
                spriteBatch.End();

                // draw score data...
                _Font.begin();
                // The score text is drawn with point sampling, like the pixel art.
                GraphicsDevice.SamplerStates[0] = SamplerState.PointClamp;

                // the header...
                string temp = "== ";
                // The header names the active filter. Local, Global and Friends are cycled by the
                // SCORE_FILTER input.
                if (_scoreFilter == ScoreFilter.Local)
                    temp += "LOCAL ";
                else if (_scoreFilter == ScoreFilter.Global)
                    temp += "GLOBAL ";
                else
                    temp += "FRIENDS ";
                temp += "SCORES ==";

                // Every text item here is drawn twice: first a translucent dark copy shifted right
                // as a shadow, then the coloured copy on top.
                _Font.drawString(ref temp,
                    ScreenCoord.toScreen(new ScreenCoord(0.5f, 0.53f, 12.0f + 4 * ScreenCoord.ResConvertFactor.X, 0.0f)),
                    new Vector2(4,4) * ScreenCoord.ResConvertFactor,
                    new Color(0, 0, 0, 100), true);

                _Font.drawString(ref temp,
                    ScreenCoord.toScreen(new ScreenCoord(0.5f, 0.53f, 12.0f, 0.0f)),
                    new Vector2(4, 4) * ScreenCoord.ResConvertFactor,
                    Color.LimeGreen, true);

                // the footer....
                temp = "Х {col:65,65,255}Change Filter" +
                    "  {col:255,255,255}╓ {col:50,50,50}Scroll Scores";
                // The footer shows the controls for the filter and scroll inputs. Its shadow and
                // main copy differ only in offset and colour.
                _Font.drawString(ref temp,
                    ScreenCoord.toScreen(new ScreenCoord(0.5f, 0.9f, 3.0f * ScreenCoord.ResConvertFactor.X, 16.0f)),
                    new Vector2(3, 3) * ScreenCoord.ResConvertFactor,
                    new Color(0, 0, 0, 100), true);
                _Font.drawString(ref temp,
                    ScreenCoord.toScreen(new ScreenCoord(0.5f, 0.9f, 0.0f, 16.0f)),
                    new Vector2(3, 3) * ScreenCoord.ResConvertFactor,
                    Color.White, false);

                // Scores appear only after a scene has been picked in this session.
                if (sceneFile != null)
                {
                    if (_scoreEntries != null && _scoreEntries.Count > 0)
                    {
                        // The signed-in player's gamertag, used to highlight their own rows in
                        // red. It stays empty if no gamer is found for that pad.
                        string myName = "";
                        SignedInGamer gamer = Gamer.SignedInGamers[(PlayerIndex)_firstPlayer];
                        if (gamer != null)
                        {
                            myName = gamer.Gamertag;
                        }
                        // Up to 8 rows are drawn, from _scoreStart downward in index. With 12
                        // entries and _scoreStart at 11, rows are indices 11 to 4, ranks 1 to 8.
                        // Shorter lists end early when the index goes below 0.
                        for (int i = 0; i < 8; i++)
                        {
                            int r = _scoreStart - i;
                            if (r < 0)
                                break;

                            string name = _scoreEntries[r].Name;
                            // Entries are stored worst-first, so the last index is rank 1.
                            int rank = _scoreEntries.Count - r;

                            // draw rank
                            _Font.drawString(rank.ToString() ,
                                ScreenCoord.toScreen(new ScreenCoord(0.5f, 0.59f + i * 0.04f, 12.0f + 3 * ScreenCoord.ResConvertFactor.X, 0.0f)),
                                new Vector2(3,3) * ScreenCoord.ResConvertFactor,
                                new Color(0, 0, 0, 100), true);
                            _Font.drawString(rank.ToString(),
                                ScreenCoord.toScreen(new ScreenCoord(0.5f, 0.59f + i * 0.04f, 12.0f, 0.0f)),
                                new Vector2(3, 3) * ScreenCoord.ResConvertFactor,
                                (name == myName) ? new Color(255, 45, 45) : new Color(222, 222, 222), true);


                            // draw name
                            float width = _Font.stringWidth(ref name, 3.0f * ScreenCoord.ResConvertFactor.X);
                            // Names wider than 0.18 of the screen are squeezed on X only. For
                            // example, a width of 300 pixels against a limit of 230 gives a scale
                            // of about 0.77. Shorter names keep scale 1 and are never stretched.
                            float maxWidth = ScreenCoord.toScreen(new ScreenCoord(0.18f, 0.0f)).X;
                            float scale = maxWidth / width;

                            if (scale > 1.0f)
                                scale = 1.0f;

                            _Font.drawString(ref name,
                                ScreenCoord.toScreen(new ScreenCoord(0.55f, 0.59f + i * 0.04f, 12.0f + 3 * ScreenCoord.ResConvertFactor.X, 0.0f)),
                                new Vector2(3 * scale, 3) * ScreenCoord.ResConvertFactor,
                                new Color(0, 0, 0, 100), true);
                            _Font.drawString(ref name,
                                ScreenCoord.toScreen(new ScreenCoord(0.55f, 0.59f + i * 0.04f, 12.0f, 0.0f)),
                                new Vector2(3 * scale, 3) * ScreenCoord.ResConvertFactor,
                                (name == myName) ? new Color(255, 45, 45) : new Color(222, 222, 222), true);

                            // draw score
                            int score = _scoreEntries[r].Score;
                            // Scores sit in a third column at 0.75 of the width, with the same
                            // shadow and highlight scheme.
                            string num = score.ToString();

                            _Font.drawString(ref num,
                                ScreenCoord.toScreen(new ScreenCoord(0.75f, 0.59f + i * 0.04f, 3 * ScreenCoord.ResConvertFactor.X, 0.0f)),
                                new Vector2(3, 3) * ScreenCoord.ResConvertFactor,
                                new Color(0, 0, 0, 100), true);
                            _Font.drawString(ref num,
                                ScreenCoord.toScreen(new ScreenCoord(0.75f, 0.59f + i * 0.04f)),
                                new Vector2(3, 3) * ScreenCoord.ResConvertFactor,
                                (name == myName) ? new Color(255, 45, 45) : new Color(222, 222, 222), true);
                          
                        }
                    }

                    // if this is a trial mode... convert restricted files to plain "FULL VERSION ONLY" text!
                    if (Guide.IsTrialMode == true && TrialRestrictions.fileIsRestricted(sceneFile) == true)
                    {
                        // In trial mode a restricted scene gets a red banner over its preview,
                        // matching sceneMenuSelected, which refuses that scene.
                        _Font.drawStringCentered("FULL VERSION ONLY",
                            ScreenCoord.toScreen(new ScreenCoord(0.675f, 0.3f, 4 * ScreenCoord.ResConvertFactor.X, 0.0f)),
                            new Vector2(4, 4) * ScreenCoord.ResConvertFactor,
                            new Color(0, 0, 0, 100), true);

                        _Font.drawStringCentered("FULL VERSION ONLY",
                            ScreenCoord.toScreen(new ScreenCoord(0.675f, 0.3f)),
                            new Vector2(4, 4) * ScreenCoord.ResConvertFactor,
                            new Color(255, 45, 45), true);
                    }
                }

                _Font.end();
            }
            else if (inCharacterPreview == true )
            {
                // In trial mode this reads the current head and body selections every frame and
                // stores them into headFile and characterFile as a side effect. Restricted parts
                // get a banner.
                if (Guide.IsTrialMode == true)
                {
                    // check that selected characters and heads are "Playable"...
                    Menu_IconList hmenu = (Menu_IconList)menu.findMenu(1000);
                    Menu_IconList bmenu = (Menu_IconList)menu.findMenu(2000);
                    characterFile = menuFiles[bmenu.SelectedItem];
                    headFile = headFiles[hmenu.SelectedItem];

                    bool isCharRestrict = TrialRestrictions.fileIsRestricted(characterFile);
                    bool isHeadRestrict = TrialRestrictions.fileIsRestricted(headFile);
                    if (isCharRestrict == true || isHeadRestrict == true)
                    {
                        // draw "full version only" in place of the body part!
                        _Font.begin();
                        GraphicsDevice.SamplerStates[0] = SamplerState.PointClamp;

                        if (isCharRestrict == true)
                        {
                            Vector2 ep = menuScene.getRagdollBodyPartPos(BodyPartType.BP_BODY);
                            // The ragdoll part's world position is projected to screen pixels with
                            // the menu camera's matrices, so the banner follows the moving body.
                            Vector3 c3 = GraphicsDevice.Viewport.Project(new Vector3(ep, 0),
                                menuScene.Camera.ProjectionMatrix, menuScene.Camera.ViewMatrix, Matrix.Identity);

                            _Font.drawStringCentered("FULL VERSION ONLY",
                                new Vector2(c3.X, c3.Y) + new Vector2(3.0f * ScreenCoord.ResConvertFactor.X, 10 * ScreenCoord.ResConvertFactor.Y),
                                new Vector2(3, 3) * ScreenCoord.ResConvertFactor,
                                new Color(0, 0, 0, 100), true);

                            // The body banner sits 10 design pixels below the body point, and the
                            // head banner 5 pixels above the head point.
                            _Font.drawStringCentered("FULL VERSION ONLY",
                                new Vector2(c3.X, c3.Y) + new Vector2(0.0f, 10 * ScreenCoord.ResConvertFactor.Y),
                                new Vector2(3, 3) * ScreenCoord.ResConvertFactor,
                                new Color(255, 45, 45), true);
                        }

                        if (isHeadRestrict == true)
                        {
                            Vector2 ep = menuScene.getRagdollBodyPartPos(BodyPartType.BP_HEAD);
                            Vector3 c3 = GraphicsDevice.Viewport.Project(new Vector3(ep, 0),
                                menuScene.Camera.ProjectionMatrix, menuScene.Camera.ViewMatrix, Matrix.Identity);

                            _Font.drawStringCentered("FULL VERSION ONLY",
                                new Vector2(c3.X, c3.Y) + new Vector2(3.0f * ScreenCoord.ResConvertFactor.X, -5 * ScreenCoord.ResConvertFactor.Y),
                                new Vector2(3, 3) * ScreenCoord.ResConvertFactor,
                                new Color(0, 0, 0, 100), true);

                            _Font.drawStringCentered("FULL VERSION ONLY",
                                new Vector2(c3.X, c3.Y) + new Vector2(0.0f, -5 * ScreenCoord.ResConvertFactor.Y),
                                new Vector2(3, 3) * ScreenCoord.ResConvertFactor,
                                new Color(255, 45, 45), true);
                        }
                        _Font.end();
                    }
                }
            }
            else if (inRepayMenu == true && menuRenderer.CurrentSelection.MenuID >= 0)
            {
                // The delete hint appears only while a real replay is selected. The Back item has
                // ID -1.
                _Font.begin();
                GraphicsDevice.SamplerStates[0] = SamplerState.PointClamp;

                string temp = "Ү {col:255,255,0}DELETE REPLAY";
                _Font.drawStringCentered(ref temp,
                    ScreenCoord.toScreen(new ScreenCoord(0.5f, 0.75f, 4 * ScreenCoord.ResConvertFactor.X, 0.0f)),
                                new Vector2(4, 4) * ScreenCoord.ResConvertFactor,
                                new Color(0, 0, 0, 100), true);

                _Font.drawStringCentered(ref temp,
                    ScreenCoord.toScreen(new ScreenCoord(0.5f, 0.75f)),
                                new Vector2(4, 4) * ScreenCoord.ResConvertFactor,
                                Color.White);
                _Font.end();
            }

            // draw the transition effect last
            Transitioner.draw(GraphicsDevice);

            // Drawn after the transition, so a message box stays visible even while the screen is
            // covered.
            if (messageBox.Visible)
                messageBox.Draw(gameTime);

            // Finally Set our render target!!
            GraphicsDevice.SetRenderTarget(0, null);

            // reset our depth stencil buffer...
            GraphicsDevice.DepthStencilBuffer = oldDB;

            // Black clear outside the scaled image gives the margins around the game picture.
            GraphicsDevice.Clear(Color.Black);
            // Blending is off for the blit, and the shader's first pass is active around the
            // sprite draw, so the levels and dither pass applies to every pixel of the game image.
            spriteBatch.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, SaveStateMode.None);
            postProcessEffect.Begin();
            postProcessEffect.CurrentTechnique.Passes[0].Begin();
            // The image is placed at the screen centre plus the offsets, with the centre as its
            // origin. At 1280x720 and scale 0.94 it becomes 1203x676, centred at (640+offsetX,
            // 360+offsetY).
            spriteBatch.Draw(gameRT.GetTexture(), new Rectangle((int)halfScreen.X + offsetX, 
                (int)halfScreen.Y + offsetY, (int)(screenWidth * screenScale), (int)(screenHeight * screenScale)),
                new Rectangle(0, 0, screenWidth, screenHeight), Color.White, 0.0f, halfScreen, SpriteEffects.None, 0.0f);
            postProcessEffect.CurrentTechnique.Passes[0].End();
            postProcessEffect.End();
            spriteBatch.End();
        }

        /// <summary>
        /// Receives every broadcast message and handles named input messages. It returns true when
        /// an input was used up here and false otherwise.
        /// </summary>
        public bool messageRx(Message m)
        {
            if (m.MessageType == (int)MessageTypes.Input)
            {
                InputDispatcher.InputMessage im = (InputDispatcher.InputMessage)m;
                // An OK press first runs any armed one-shot action. Otherwise, on the credits
                // screen it turns the page, and after the last of the 3 pages it returns to the
                // menu and logo.
                if (im.Name == "OK" && im.ValueBool == true)
                {
                    if (oneShotAButton != null)
                    {
                        oneShotAButton();
                        oneShotAButton = null;
                    }
                    else if (onCreditsScreen == true)
                    {
                        currentCreditTex++;
                        if (currentCreditTex >= creditsTex.Length)
                        {
                            // exit to main menu again...
                            menuRenderer.Visible = true;
                            menuRenderer.Enabled = true;
                            onCreditsScreen = false;
                            onLogoScreen = true;
                        }
                        SoundManager.Play("MenuClick");
                        return true;
                    }
                }
                else if (im.Name == "CANCEL" && im.ValueBool == true)
                {
                    // Cancel leaves the credits from any page. currentCreditTex is reset only when
                    // credits are opened again.
                    if (onCreditsScreen == true)
                    {
                        // exit to main menu again...
                        menuRenderer.Visible = true;
                        menuRenderer.Enabled = true;
                        onCreditsScreen = false;
                        onLogoScreen = true;
                        SoundManager.Play("MenuBack");

                        return true;
                    }
                }
                else if (im.Name == "DELETE_REPLAY" && im.ValueBool == true)
                {
                    // Deleting asks for confirmation only in the replay list, on a real replay
                    // item and with no box already open. deleteReplayConfirmation does the work.
                    if (inRepayMenu == true)
                    {
                        if (menuRenderer.CurrentSelection.MenuID >= 0)
                        {
                            if (messageBox.Visible == false)
                            {
                                messageBox.show("Really delete this replay?", "YES", "NO", null, null,
                                    new MessageBoxAction(deleteReplayConfirmation));

                                return true;
                            }
                        }
                    }
                }
                else if (im.Name == "SONG_SKIP" && im.ValueBool == true)
                {
                    // Song skipping works from any screen, and the input is not marked as handled.
                    songPlayer.GoNextSong();
                }
                else if (im.Name == "A1_X")
                {
                    // check edge trigger vs. hold
                    if (Math.Abs(im.ValueFloat) >= 0.8f && Math.Abs(im.OldValueFloat) < 0.8f)
                    {
                        // Acts only on the frame the stick crosses 0.8. Moving from 0.5 to 0.9
                        // pages once, while holding at 0.95 does nothing more. Paging past either
                        // end is clamped and plays the back sound.
                        if (onCreditsScreen)
                        {
                            currentCreditTex += im.ValueFloat > 0.0f ? 1 : -1;
                            if (currentCreditTex < 0)
                            {
                                currentCreditTex = 0;
                                SoundManager.Play("MenuBack");
                            }
                            else if (currentCreditTex >= creditsTex.Length)
                            {
                                currentCreditTex = creditsTex.Length - 1;
                                SoundManager.Play("MenuBack");
                            }
                            else
                            {
                                SoundManager.Play("MenuClick");
                            }
                        }
                    }
                }
                else if (im.Name == "A2_Y" )
                {
                    // The first crossing of 0.8 scrolls one step and arms a 0.4 s delay before
                    // repeat. Letting go below 0.8 stops the repeat. A positive value raises
                    // _scoreStart, toward rank 1.
                    if (this.menuScene.Enabled && inScenePreview)
                    {
                        if (Math.Abs(im.ValueFloat) >= 0.8f && Math.Abs(im.OldValueFloat) < 0.8f)
                        {
                            // scroll up the list... only once...
                            moveScoreStart(Math.Sign(im.ValueFloat));
                            _rsRepeatTimer = 0.4f;
                        }
                        else if (Math.Abs(im.ValueFloat) < 0.8f && Math.Abs(im.OldValueFloat) >= 0.8f)
                        {
                            _rsRepeatDir = 0;
                        }
                    }
                }
                else if (im.Name == "SCORE_FILTER" && im.ValueBool == true)
                {
                    // Each press cycles Local, Global, Friends and back to Local, then reloads the
                    // table from the top.
                    if (this.menuScene.Enabled && inScenePreview)
                    {
                        // toggle our filter
                        if (_scoreFilter == ScoreFilter.Local)
                            _scoreFilter = ScoreFilter.Global;
                        else if (_scoreFilter == ScoreFilter.Global)
                            _scoreFilter = ScoreFilter.Friends;
                        else if (_scoreFilter == ScoreFilter.Friends)
                            _scoreFilter = ScoreFilter.Local;

                        updateScores();

                        SoundManager.Play("MenuClick");
                    }
                }
            }
            // Messages that were not used up are reported unhandled, including OK presses with
            // nothing to do.
            return false;
        }

        /// <summary>
        /// Moves the top row by dir and clamps it. The low clamp is min(8, Count-1): with 20
        /// entries, moving from 8 to 7 snaps back to 8. With 5 entries every move snaps to 4. The
        /// high clamp is Count-1. Hitting either bound plays the back sound and stops the repeat.
        /// </summary>
        private void moveScoreStart(int dir)
        {
            if (_scoreEntries == null)
                return;

            if (_scoreEntries.Count > 0 )
            {
                _scoreStart += dir;
                if (_scoreStart < 8)
                {
                    _scoreStart = Math.Min(8, _scoreEntries.Count - 1);
                    SoundManager.Play("MenuBack");
                    _rsRepeatDir = 0;
                    return;
                }
                else if (_scoreStart > _scoreEntries.Count - 1)
                {
                    _scoreStart = _scoreEntries.Count - 1;
                    SoundManager.Play("MenuBack");
                    _rsRepeatDir = 0;
                    return;
                }

                // Within bounds, the direction is kept so Update keeps scrolling while the stick
                // is held.
                _rsRepeatDir = dir;
            }
            else
            {
                // An empty list sets the top row to -1, so the Draw loop shows no rows.
                _scoreStart = -1;
                _rsRepeatDir = 0; // done...
            }
        }

        /// <summary>
        /// Shuts down the splash scene and asks for a storage device. loadScoresCallback continues
        /// the start-up flow whether or not one connects.
        /// </summary>
        public void transitionSplashMenuOutDone()
        {
            splashScene.Enabled = false;
            splashScene.Visible = false;
            splashScene.unloadScene();

            // enable storage device selection
            storageManager.ConnectedCallback = loadScoresCallback;
            storageManager.connect(false);
        }

        /// <summary>
        /// Loads scores and preferences when storage is available, builds the top menu, and opens
        /// it with an iris-in. A trial player, or one with no saved preferences, gets menu item 2
        /// preselected. topLevelMenuEvent treats item 2 as the tutorial.
        /// </summary>
        private void loadScoresCallback(bool got_connected)
        {
            // if the full version, show the offer the first time...
            bool finishedIntro = !Guide.IsTrialMode;

            if( got_connected )
            {
                // load our scores from the connected container
                HighScores.Instance.load(
                    System.IO.Path.Combine(storageManager.Path, "high_scores.bin"));

                // Remembers that a device was chosen, so high-score saves and the quit save will
                // reconnect to it.
                _selectedStorageDevice = true;

                // Returns true only if a preferences file existed, so a first run still gets the
                // tutorial preselected.
                finishedIntro = loadPreferences();
                
                // Score sharing starts only with storage, since the downloaded scores are saved to
                // it.
                _scoreShare.begin();
            }
            else
            {
                _selectedStorageDevice = false;
            }

            // The top menu is built even without storage. Settings then come from defaults and no
            // scores are loaded.
            loadTopLevelMenu();

            // This is the on-time offering to buy the full version if the user
            // that just exited the intro/tutorial....
            if (finishedIntro == false)
            {
                menuRenderer.setSelectedMenu(menu.findMenu(2));
            }

            // let the song player know that we need to show the state of things...
            // since the buildup of this display can  cause song loading to lag.
            songPlayer.showCurrentSong();

            // The completion callback is empty, so nothing extra happens when the iris finishes.
            Transitioner.goTransition(new TransitionEffect_IrisIn(), transitionSplashMenuInDone);
        }

        /// <summary>
        /// This function will return true when scene entry is OK... and will return score
        /// </summary>
        /// <returns></returns>
        public bool loadPreferences()
        {
            // Returns true if the file exists, even when reading fails partway or the version is
            // unknown. In that case only the fields read before the failure change. Default
            // volumes of 0.8 apply only when there is no file.
            string fileName = System.IO.Path.Combine(storageManager.Path, "preferences.bin");
            if (System.IO.File.Exists(fileName))
            {
                try
                {
                    using System.IO.BinaryReader reader = new System.IO.BinaryReader(System.IO.File.Open(fileName, System.IO.FileMode.Open));
                    int version = reader.ReadInt32();
                    // The first int is the format version. Only version 1.0 is understood, and any
                    // other value reads nothing more.
                    switch (version)
                    {
                        case (int)GamePreferencesVersion.Pref_v_1_0:
                            _loadPreferences_v_1_0(reader);
                            break;
                    }
                    reader.Close();
                }
                catch (Exception e) { }

                return true;
            }

            // init some constants
            GameSettings.SfxVol = 0.8f;
            SoundManager.MasterVolume = GameSettings.SfxVol;
            GameSettings.MusicVol = 0.8f;
            songPlayer.Volume = GameSettings.MusicVol;

            return false;
        }

        /// <summary>
        /// Reads the fields in exactly the order quitGameConnected writes them: head, body, board
        /// HSV, scale, offsets, graphic mode, volumes, pose responsiveness, upright assist, rumble
        /// and vsync. Adding a field means changing both methods in step.
        /// </summary>
        protected void _loadPreferences_v_1_0(System.IO.BinaryReader reader)
        {
            // The writer stores "DNE" for a missing choice. That name matches no file, so the
            // character menu then preselects nothing.
            headFile = reader.ReadString();
            characterFile = reader.ReadString();

            boardHue = reader.ReadSingle();
            boardSat = reader.ReadSingle();
            boardVal = reader.ReadSingle();

            screenScale = reader.ReadSingle();
            offsetX = reader.ReadInt32();
            offsetY = reader.ReadInt32();

            {
                // set graphic mode?
                byte gm = reader.ReadByte();
                // Restoring the graphic mode also resets all level fields to that mode's preset.
                _setGraphicMode((GraphicMode)gm);
            }

            // set sfx volume!!
            GameSettings.SfxVol = reader.ReadSingle();
            SoundManager.MasterVolume = GameSettings.SfxVol;

            GameSettings.MusicVol = reader.ReadSingle();
            songPlayer.Volume = GameSettings.MusicVol;

            // physics constants...
            byte pref = reader.ReadByte();
            PhysicsConstants.PoseResponsiveness = (RagdollPoseResponsiveness)pref;
            PhysicsConstants.UprightAssist = reader.ReadBoolean();

            // rumble code on or off
            GameSettings.RumbleOn = reader.ReadBoolean();

            // wait for retrace
            bool retrace = reader.ReadBoolean();
            // The device is reset only when the stored vsync value differs from the current one.
            if( graphics.SynchronizeWithVerticalRetrace != retrace )
            {
                graphics.SynchronizeWithVerticalRetrace = retrace;
                graphics.ApplyChanges();
            }
        }

        public void transitionSplashMenuInDone()
        {
        }

        /// <summary>
        /// Rebuilds the top menu from XML every time it is shown, replacing the previous tree. It
        /// fills labels and setting widgets from current state, adds the buy item in trial mode,
        /// sets the camera and layout goals, saves any downloaded scores and starts a one-second
        /// tween.
        /// </summary>
        private void loadTopLevelMenu()
        {
            Menu.Navigation[] navs = new Menu.Navigation[]
            {
                Menu.Navigation.OK,
                Menu.Navigation.Cancel,
                Menu.Navigation.Left,
                Menu.Navigation.Right,
                Menu.Navigation.Up,
                Menu.Navigation.Down
            };

            // loads our top level menu
            menu = XMLMenuLoader.loadFromXML(FileFinder.getFullPathTo("Content/Menus/Main.menu"),
                topLevelMenuEvent, navs, Content);

            // LOAD "percentages" for the difficulty menu option
            for (int i = 31; i <= 34; i++)
            {
                // Items 31 to 34 get a completion label. For example, 3 cleared scenes out of 12
                // in the Easy folder gives (int)25.0 and the label "Easy 25%". The XML must define
                // these IDs, since the result of findMenu is used without a null check.
                Menu difficultyMenu = menu.findMenu(i);
                int total = 0;
                int done = 0;

                _countCompletedLevels("Content/Scenes/" + _menuIDtoDirectoryName(i),
                    out total, out done);

                difficultyMenu.Name = _menuIDtoDirectoryName(i) + " " +
                    (int)(((float)done / (float)total) * 100.0f) + "%";
            }

            // init our main menu renderer
            menuRenderer.MyMenu = menu;
            // The top menu takes over the main renderer, and the debug renderer is turned off in
            // case a poser or pixel scene left it on.
            menuRenderer.Enabled = true;
            menuRenderer.Visible = true;

            // The widget casts that follow need items 20, 10, 11, 12, 26, 27, 40, 45, 46 and 16 of
            // these types in the XML. Drop-list children are numbered base plus enum value,
            // matching the decoding in topLevelMenuEvent. Volumes are shown as 0 to 100.
            debugRenderer.Enabled = false;
            debugRenderer.Visible = false;

            // LETS INIT THE SCREEN OPTIONS!!!
            ((Menu_DropList)menu.findMenu(20)).setSelectedItem(21 + (int)GraphicMode);
            ((Menu_Value)menu.findMenu(10)).Value = screenScale;
            ((Menu_Value)menu.findMenu(11)).Value = offsetX;
            ((Menu_Value)menu.findMenu(12)).Value = offsetY;

            // SOUND SLIDERS!!
            ((Menu_Value)menu.findMenu(26)).Value = GameSettings.SfxVol * 100.0f;
            ((Menu_Value)menu.findMenu(27)).Value = GameSettings.MusicVol * 100.0f;

            // PHYSICS CONSTANTS...
            ((Menu_DropList)menu.findMenu(40)).setSelectedItem(41 + (int)PhysicsConstants.PoseResponsiveness);
            ((Menu_Bool)menu.findMenu(45)).Setting = PhysicsConstants.UprightAssist;
            ((Menu_Bool)menu.findMenu(46)).Setting = GameSettings.RumbleOn;

            // INIT RETRACE FLAG
            ((Menu_Bool)menu.findMenu(16)).Setting = graphics.SynchronizeWithVerticalRetrace;

            // The trial-only buy item gets ID 98, the ID that topLevelMenuEvent and
            // _boughtFullVersion look for. It is given the same handler for its four navigation
            // events.
            if (Guide.IsTrialMode == true)
            {
                // add BUY NOW item...
                Menu bItem = new Menu("Unlock Full Version", menu, 98);
                bItem.addEvent(topLevelMenuEvent, Menu.Navigation.OK);
                bItem.addEvent(topLevelMenuEvent, Menu.Navigation.Cancel);
                bItem.addEvent(topLevelMenuEvent, Menu.Navigation.Up);
                bItem.addEvent(topLevelMenuEvent, Menu.Navigation.Down);
            }

            // Top-menu layout goals: the menu panel left of centre, the logo on screen, and a
            // gently swaying orbit camera.
            menuGoalPos = ScreenCoord.toScreen(new ScreenCoord(0.4f, 0.5f, 0.0f, 0.0f));
            onLogoScreen = true;
            logoGoalPos = new Vector2(0, 0);

            // The menu background scene is re-initialised every time the top menu returns.
            menuScene.initScene();
            menuScene.Visible = true;
            menuScene.Enabled = true;

            _camPitchGoal = -5.0f;
            _camYawGoal = -10;
            _camDistGoal = 6.0f;
            _camLookGoal = new Vector3(0.0f, 0.0f, 0);

            _camDistVarGoal = 2.0f;
            _camPitchVarGoal = 2.5f;
            _camYawVarGoal = 5;

            // Clears any scene preview so the next scene list starts with snow.
            _ScenePreviewTexture = null;

            // save the scores here if they were downloaded (we can skip if no scores were recorded...) 
            if (_scoreShare.ScoresReceived == true && storageManager.Connected )
            {
                // Saves are locked on HighScores.Instance, like every other save site. A failed
                // save is ignored and the in-memory scores stay as they are.
                lock (HighScores.Instance)
                {
                    try
                    {
                        HighScores.Instance.save(
                            System.IO.Path.Combine(storageManager.Path, "high_scores.bin"));
                    }
                    catch (Exception e) { }
                }
            }

            // Starts a one-second blend from the current layout and camera to the goals set above.
            startTransition(1.0f);
        }

        /// <summary>
        /// Maps the difficulty menu IDs to scene folder names. Any other ID gives "ERR".
        /// </summary>
        private string _menuIDtoDirectoryName(int id)
        {
            if (id == 31)
                return "Easy";
            if (id == 32)
                return "Medium";
            if (id == 33)
                return "Hard";
            if (id == 34)
                return "Unique";

            return "ERR";
        }

        /// <summary>
        /// Counts the scene XML files in a folder, and those whose file name is a key in the local
        /// score tables. Tables are keyed by file name only, so equal names in two folders count as
        /// completed in both.
        /// </summary>
        private void _countCompletedLevels(string path, out int total, out int completed)
        {
            DirectoryInfo sceneDirInfo = new DirectoryInfo(FileFinder.getFullPathTo(path));
            FileInfo[] sceneFileInfo = sceneDirInfo.GetFiles("*.xml");

            total = sceneFileInfo.Length;
            completed = 0;

            foreach (FileInfo f in sceneFileInfo)
            {
                if( HighScores.Instance.LocalScores.Tables.ContainsKey( f.Name) )
                {
                    completed++;
                }
            }
        }

        /// <summary>
        /// Single handler for every item of the top menu. It branches on menu ID and navigation
        /// direction, then plays one sound for the direction. It also records which pad generated
        /// the event as the first player.
        /// </summary>
        private void topLevelMenuEvent(Menu m, Menu.Navigation nav, int player)
        {
            _firstPlayer = player;

            // check difficulty choice, "OK" event
            if (m.MenuID >= 31 && m.MenuID <= 34 && nav == Menu.Navigation.OK)
            {
                // Remembers the difficulty ID and swaps the same renderer over to that folder's
                // scene list.
                difficulty = m.MenuID;
                loadSceneMenu();
            }
            else if (m.MenuID == 2 && nav == Menu.Navigation.OK) // tutorial...
            {
                // The tutorial is entered through an iris-out, and transitionMenuTutorialOutDone
                // loads it once the screen is covered.
                Transitioner.Texture = transitionFaceTex;
                Transitioner.goTransition(new TransitionEffect_IrisOut(), transitionMenuTutorialOutDone);
            }
            else if (m.MenuID == 3 && nav == Menu.Navigation.OK)
            {
                loadReplayMenu();
            }
            else if (m.MenuID == 5 && nav == Menu.Navigation.OK)
            {
                loadPoseScene();
            }
            else if (m.MenuID == 6 && nav == Menu.Navigation.OK)
            {
                loadPixelScene();
            }
            else if (m.MenuID == 99 && nav == Menu.Navigation.OK)
            {
                messageBox.show("Really Quit?",
                "YES", "NO", null, null,
                new MessageBoxAction(quitGameConfirmation));
            }
            else if (m.MenuID == 97 && nav == Menu.Navigation.OK) // credits...
            {
                menuRenderer.Visible = false;
                menuRenderer.Enabled = false;
                onCreditsScreen = true;
                currentCreditTex = 0;
                onLogoScreen = false;
            }
            else if (m.MenuID == 98 && nav == Menu.Navigation.OK) // buy full version... special
            {
                // Buying needs a gamer signed in on the pad that pressed OK, signed into Live and
                // allowed to purchase. Each failed condition shows its own message box.
                bool signedIn = false;
                for (int i = 0; i < Gamer.SignedInGamers.Count; i++)
                {
                    if (Gamer.SignedInGamers[i].PlayerIndex == (PlayerIndex)player)
                    {
                        // found our controller user... 
                        signedIn = true;

                        // check to see if pay option is available for an local users of controller with this player number...
                        if (Gamer.SignedInGamers[i].IsSignedInToLive)
                        {
                            // check to see if this profile is allowed to purchase content
                            if (Gamer.SignedInGamers[i].Privileges.AllowPurchaseContent)
                            {
                                Guide.ShowMarketplace((PlayerIndex)player);
                                // Moves the clock past the 8-second threshold, so the trial-state
                                // check runs on the first Update after the marketplace returns.
                                _totalElapsedTime = 10.0f; // IMMEDIATELY quit the to top level menu screen on return...
                            }
                            else
                            {
                                // display message box...
                                messageBox.show("This profile is not allowed to purchase content!", "OK", null, null, null,
                                    new MessageBoxAction(messageBoxOKSound));
                            }
                        }
                        else
                        {
                            // display message box...
                            messageBox.show("This profile must be signed into Xbox Live to unlock the full game.", "OK", null, null, null,
                                new MessageBoxAction(messageBoxOKSound));
                        }
                    }
                }
                if (signedIn == false)
                {
                    messageBox.show("This Controller must be signed into a profile to unlock the full game.", "OK", null, null, null,
                        new MessageBoxAction(messageBoxOKSound));
                }
            }
            else if (m.MenuID == 10) // screen scale ... value item
            {
                // Value items act on any navigation, not just OK, so adjusting the slider changes
                // the image immediately.
                screenScale = ((Menu_Value)m).Value;
                _updatePostProcessor();
            }
            else if (m.MenuID == 11)
            {
                offsetX = (int)((Menu_Value)m).Value;
            }
            else if (m.MenuID == 12)
            {
                offsetY = (int)((Menu_Value)m).Value;
            }
            else if (m.MenuID == 13 && nav == Menu.Navigation.OK)
            {
                // Resetting the scale also moves the slider back to match it.
                screenScale = 0.94f;
                _updatePostProcessor();
                ((Menu_Value)menu.findMenu(10)).Value = screenScale;
            }
            else if (m.MenuID == 14 && nav == Menu.Navigation.OK)
            {
                offsetX = 0;
                offsetY = 0;
                ((Menu_Value)menu.findMenu(11)).Value = offsetX;
                ((Menu_Value)menu.findMenu(12)).Value = offsetY;
            }
            else if (m.MenuID == 15 && nav == Menu.Navigation.OK)
            {
                // Returns the cursor to this item's parent menu.
                menuRenderer.setSelectedMenu(m.ParentMenu);
            }
            else if (m.MenuID == 16 && nav == Menu.Navigation.OK)
            {
                // immediately change retrace flag option...
                graphics.SynchronizeWithVerticalRetrace = ((Menu_Bool)m).Setting;
                // The new vsync flag only takes effect after ApplyChanges.
                graphics.ApplyChanges();
            }
            else if (m.MenuID == 20 && nav == Menu.Navigation.Cancel)
            {
                // Selected drop-list children 21 to 24 map to the four graphic modes in order. The
                // same IDs are also handled below when they are picked with OK.
                Menu_DropList drop = (Menu_DropList)m;
                switch (drop.SelectedItem.MenuID)
                {
                    case 21:
                        _setGraphicMode(GraphicMode.FourBit);
                        break;
                    case 22:
                        _setGraphicMode(GraphicMode.EightBit);
                        break;
                    case 23:
                        _setGraphicMode(GraphicMode.SixteenBit);
                        break;
                    case 24:
                        _setGraphicMode(GraphicMode.ThrityTwoBit);
                        break;
                }
            }
            else if (m.MenuID == 21 && nav == Menu.Navigation.OK)
            {
                _setGraphicMode(GraphicMode.FourBit);
            }
            else if (m.MenuID == 22 && nav == Menu.Navigation.OK)
            {
                _setGraphicMode(GraphicMode.EightBit);
            }
            else if (m.MenuID == 23 && nav == Menu.Navigation.OK)
            {
                _setGraphicMode(GraphicMode.SixteenBit);
            }
            else if (m.MenuID == 24 && nav == Menu.Navigation.OK)
            {
                _setGraphicMode(GraphicMode.ThrityTwoBit);
            }
            else if (m.MenuID == 26) // sfx volume
            {
                // Sliders run from 0 to 100, so a value of 80 becomes 0.8. The effects volume
                // plays a sample on left and right so the new level can be heard.
                GameSettings.SfxVol = ((Menu_Value)m).Value / 100.0f;
                SoundManager.MasterVolume = GameSettings.SfxVol;

                if (nav == Menu.Navigation.Left || nav == Menu.Navigation.Right)
                    SoundManager.Play("MenuToggle");
            }
            else if (m.MenuID == 27) // musc volume
            {
                GameSettings.MusicVol = ((Menu_Value)m).Value / 100.0f;
                songPlayer.Volume = GameSettings.MusicVol;
            }
            else if (m.MenuID == 40 && nav == Menu.Navigation.Cancel)
            {
                // Drop-list child IDs 41 to 43 become responsiveness values 0 to 2. For example,
                // ID 42 becomes 1.
                Menu_DropList drop = (Menu_DropList)m;
                PhysicsConstants.PoseResponsiveness = (RagdollPoseResponsiveness)(drop.SelectedItem.MenuID - 41);
            }
            else if (m.MenuID >= 41 && m.MenuID <= 43 && nav == Menu.Navigation.OK)
            {
                PhysicsConstants.PoseResponsiveness = (RagdollPoseResponsiveness)(m.MenuID - 41);
            }
            else if (m.MenuID == 45 && nav == Menu.Navigation.OK)
            {
                PhysicsConstants.UprightAssist = ((Menu_Bool)m).Setting;
            }
            else if (m.MenuID == 46 && nav == Menu.Navigation.OK)
            {
                // Turning rumble off zeroes every connected pad, because Update stops sending
                // vibration once the setting is off. Turning it on gives a short pulse on the left
                // motor that fades over 0.25 s.
                GameSettings.RumbleOn = ((Menu_Bool)m).Setting;
                if (GameSettings.RumbleOn == false)
                {
                    // shut off all rumble!(may be some left over if rumble was just turned off...)
                    for (int i = 0; i < 4; i++)
                    {
                        if (GamePad.GetState((PlayerIndex)i).IsConnected)
                        {
                            GamePad.SetVibration((PlayerIndex)i, 0, 0);
                        }
                    }
                }
                else
                {
                    GameSettings.RumbleLeft = 0.5f;
                    GameSettings.RumbleLeftDecay = 2.0f;
                }
            }
            else if (m.MenuID == 61)
            {
                // Items 61 to 66 adjust the levels shader directly. The next graphic mode change
                // overwrites them.
                postInBlack = ((Menu_Value)m).Value;
                _updatePostProcessor();
            }
            else if (m.MenuID == 62)
            {
                postInWhite = ((Menu_Value)m).Value;
                _updatePostProcessor();
            }
            else if (m.MenuID == 63)
            {
                postInGamma = ((Menu_Value)m).Value;
                _updatePostProcessor();
            }
            else if (m.MenuID == 64)
            {
                postOutBlack = ((Menu_Value)m).Value;
                _updatePostProcessor();
            }
            else if (m.MenuID == 65)
            {
                postOutWhite = ((Menu_Value)m).Value;
                _updatePostProcessor();
            }
            else if (m.MenuID == 66)
            {
                postDitherScale = ((Menu_Value)m).Value;
                // A dither scale of exactly 0 turns dithering off, and any other value turns it
                // on.
                if (postDitherScale == 0)
                    postDitherOn = false;
                else
                    postDitherOn = true;

                _updatePostProcessor();
            }
            else if (m.MenuID == 77 && nav == Menu.Navigation.OK)
            {
                // attempt to log in... disconnect should have already happened
                storageManager.disconnect();
                // Reconnects storage from the menu. mainMenuStorageConnected then reloads scores
                // and resumes sharing.
                storageManager.ConnectedCallback = mainMenuStorageConnected;
                storageManager.connect(false);
            }

            // One sound per navigation kind is played after the item's own work, including items
            // that already played their own sound.
            if (nav == Menu.Navigation.Up || nav == Menu.Navigation.Down)
            {
                SoundManager.Play("MenuToggle");
            }
            else if (nav == Menu.Navigation.OK)
            {
                SoundManager.Play("MenuClick");
            }
            else if (nav == Menu.Navigation.Cancel)
            {
                SoundManager.Play("MenuBack");
            }
        }

        /// <summary>
        /// Sets the colour preset. ColorBands is 1, 4, 8 or 30, and each mode has its own level
        /// values. Only the 4-bit and 8-bit modes dither. Any value other than the first three
        /// falls into the 32-bit branch, including an unexpected byte from preferences.
        /// </summary>
        public void _setGraphicMode(GraphicMode gm)
        {
            graphicMode = gm;

            if (graphicMode == GraphicMode.FourBit)
            {
                postProcessEffect.Parameters["ColorBands"].SetValue(1);

                postInBlack = 45;
                postInWhite = 255;
                postInGamma = 0.8f;
                postOutBlack = 0;
                postOutWhite = 248;

                // The dither scale is 1 for 4-bit and 0.25 for 8-bit.
                postDitherOn = true;
                postDitherScale = 1;
            }

            else if (graphicMode == GraphicMode.EightBit)
            {
                postProcessEffect.Parameters["ColorBands"].SetValue(4);

                postInBlack = 15;
                postInWhite = 255;
                postInGamma = 1.0f;
                postOutBlack = 6;
                postOutWhite = 255;

                postDitherOn = true;
                postDitherScale = 0.25f;
            }

            else if (graphicMode == GraphicMode.SixteenBit)
            {
                postProcessEffect.Parameters["ColorBands"].SetValue(8);

                postInBlack = 0;
                postInWhite = 255;
                postInGamma = 1.0f;
                postOutBlack = 0;
                postOutWhite = 255;

                // 16-bit and 32-bit turn dithering off and leave the dither scale as it was.
                postDitherOn = false;
            }

            else
            {
                postProcessEffect.Parameters["ColorBands"].SetValue(30);

                postInBlack = 0;
                postInWhite = 255;
                postInGamma = 1.0f;
                postOutBlack = 0;
                postOutWhite = 255;

                postDitherOn = false;
            }

            // Pushes the new levels to the shader, so the preset shows on the next Draw.
            _updatePostProcessor();
        }

        /// <summary>
        /// Transfers settings to the post processing
        /// </summary>
        private void _updatePostProcessor()
        {
            // Copies every post-process field into the shader. These names must match parameters
            // declared in the Effects/Levels shader. It has to run after any field change, because
            // Draw does not push values itself.
            postProcessEffect.Parameters["inBlack"].SetValue(postInBlack);
            postProcessEffect.Parameters["inWhite"].SetValue(postInWhite);
            postProcessEffect.Parameters["inGamma"].SetValue(postInGamma);
            postProcessEffect.Parameters["outBlack"].SetValue(postOutBlack);
            postProcessEffect.Parameters["outWhite"].SetValue(postOutWhite);

            postProcessEffect.Parameters["ditherTex"].SetValue(ditherTex);
            postProcessEffect.Parameters["ditherOn"].SetValue(postDitherOn);
            postProcessEffect.Parameters["ditherScale"].SetValue(postDitherScale);

            postProcessEffect.Parameters["screenScale"].SetValue(screenScale);
        }

        /// <summary>
        /// Handles a storage reconnect from the menu. On success it reloads scores and resumes
        /// sharing, otherwise it marks that no device is in use.
        /// </summary>
        private void mainMenuStorageConnected(bool got_connected)
        {
            if (got_connected)
            {
                // load our scores from the connected container
                HighScores.Instance.load( System.IO.Path.Combine(storageManager.Path, "high_scores.bin") );
                _selectedStorageDevice = true;

                // resume scores on connect.... to deal with after disconnect, etc.
                _scoreShare.begin();
            }
            else
            {
                _selectedStorageDevice = false;
            }
        }

        /// <summary>
        /// Runs once the goodbye iris covers the screen. With a device chosen, it reconnects and
        /// quitGameConnected saves before exiting. Without one, it stops the worker thread and song
        /// player and exits at once.
        /// </summary>
        private void transitionQuitGameDone()
        {
            _scoreShare.stop();

            if (_selectedStorageDevice == true)
            {
                storageManager.ConnectedCallback = quitGameConnected;
                storageManager.connect(false);
            }
            else
            {
                _managedThread.KillImmediately();
                songPlayer.KillMe();
                Exit();
            }
        }

        /// <summary>
        /// Button 0 is the first button, "YES".
        /// </summary>
        private void quitGameConfirmation(int ret)
        {
            if (ret == 0) // YES!!
            {
                // The goodbye texture is loaded only when quitting is confirmed.
                Texture2D goodByeTex = Content.Load<Texture2D>("Textures/trans_goodbye");
                Transitioner.Texture = goodByeTex;
                Transitioner.goTransition(new TransitionEffect_IrisOut(), transitionQuitGameDone);
                SoundManager.Play("MenuClick");
            }
            else
            {
                SoundManager.Play("MenuBack");
            }
        }

        /// <summary>
        /// Shared handler for single-button boxes: whichever button closes them plays the click
        /// sound.
        /// </summary>
        private void messageBoxOKSound(int ret)
        {
            SoundManager.Play("MenuClick");
        }

        /// <summary>
        /// Writes preferences and scores if the device connects. It exits in every case, even when
        /// a save throws.
        /// </summary>
        private void quitGameConnected(bool got_connected)
        {
            if( got_connected )
            {
                // save all out settings!
                try
                {
                    string fileName = "preferences.bin";
                    using System.IO.BinaryWriter writer = new System.IO.BinaryWriter(
                        File.Open(System.IO.Path.Combine(storageManager.Path, fileName), System.IO.FileMode.Create));

                    // our format version
                    writer.Write((int)GamePreferencesVersion.Pref_v_1_0);

                    // Null choices are stored as "DNE" so the reader always finds a string at this
                    // position.
                    writer.Write(headFile != null ? headFile : "DNE");
                    writer.Write(characterFile != null ? characterFile : "DNE");
                    
                    // board color
                    writer.Write(boardHue);
                    writer.Write(boardSat);
                    writer.Write(boardVal);
                    
                    // screen scale and offsets
                    writer.Write(screenScale);
                    writer.Write(offsetX);
                    writer.Write(offsetY);

                    // graphics mode
                    writer.Write((byte)graphicMode);

                    // write sfx volume level...
                    writer.Write(GameSettings.SfxVol);
                    writer.Write(GameSettings.MusicVol);

                    writer.Write((byte)PhysicsConstants.PoseResponsiveness);
                    writer.Write(PhysicsConstants.UprightAssist);
                    writer.Write(GameSettings.RumbleOn);
                    writer.Write(graphics.SynchronizeWithVerticalRetrace);

                    writer.Close();
                }
                catch (Exception e)
                {
                }

                // Scores are saved on every quit with a device, whether or not they changed.
                try
                {
                    // always write the high score file during quit...
                    lock (HighScores.Instance)
                    {
                        HighScores.Instance.save(
                            System.IO.Path.Combine(storageManager.Path, "high_scores.bin"));
                    }
                }
                catch (Exception e)
                {
                }
            }

            // The worker thread and song player are stopped before Exit on this path too.
            _managedThread.KillImmediately();
            songPlayer.KillMe();
            Exit();
        }

        /// <summary>
        /// Builds the scene list for the chosen difficulty from its XML files, sorted by
        /// MyFileSorter. Labels drop the first three characters and the extension and turn
        /// underscores into spaces. For example, "01_Big_Jump.xml" shows as "Big Jump". Scenes with
        /// a local score get an extra coloured mark.
        /// </summary>
        private void loadSceneMenu()
        {
            menuFiles.Clear();

            menu = new Menu("SCENES");
            DirectoryInfo sceneDirInfo = new DirectoryInfo(FileFinder.getFullPathTo("Content/Scenes/" + _menuIDtoDirectoryName(difficulty)));
            FileInfo[] sceneFileInfo = sceneDirInfo.GetFiles("*.xml");

            Array.Sort<FileInfo>(
                sceneFileInfo,
                new MyFileSorter());

            int count = 0;
            foreach (FileInfo str in sceneFileInfo)
            {
                string sceneName = str.Name.Substring(3,str.Name.LastIndexOf(".") - 3).Replace("_", " ");
                if (HighScores.Instance.LocalScores.Tables.ContainsKey(str.Name))
                {
                    sceneName = sceneName + "  {col:255,255,255}¶";
                }

                // Item IDs run 0 to n-1 and index menuFiles. OK and Cancel on any scene both go to
                // sceneMenuSelected.
                Menu m = new Menu(sceneName, menu, count++);
                m.addEvent(sceneMenuSelected, Menu.Navigation.OK);
                m.addEvent(sceneMenuSelected, Menu.Navigation.Cancel);

                menuFiles.Add(str.Name);
            }
            {
                // Back gets ID -1, which the preview, score and delete code treat as "no file".
                Menu m = new Menu("Back", menu, -1);
                m.addEvent(sceneMenuExit, Menu.Navigation.OK);
            }

            
            // init our main menu renderer
            menuRenderer.MyMenu = menu;

            // The camera moves almost straight overhead and farther out for the list screens.
            _camPitchGoal = -85;
            _camYawGoal = 0;
            _camDistGoal = 15;
            _camLookGoal = new Vector3(0.0f, 0.0f, 0);

            _camDistVarGoal = 2.0f;
            _camPitchVarGoal = 2.5f;
            _camYawVarGoal = 5;

            menuGoalPos = ScreenCoord.toScreen(new ScreenCoord(0.15f, 0.3f,0.0f,0.0f));
            logoGoalPos = ScreenCoord.toScreen(new ScreenCoord(-0.5f, -0.5f));

            // Priming selectedMenu stops Update from treating the first frame as a cursor move.
            // The first preview is started directly below.
            inScenePreview = true;
            _ScenePreviewTexture = null;
            selectedMenu = menuRenderer.CurrentSelection;

            // kick off `first` preview before even selecting choice...
            sceneMenuSelectionChange(false);

            // The layout and camera blend to the list goals over one second.
            startTransition(1.0f);
        }

        /// <summary>
        /// Starts loading the preview for the highlighted scene and refreshes its scores. On Back,
        /// the snow comes back but sceneFile and the table keep the previous scene.
        /// </summary>
        private void sceneMenuSelectionChange(bool playSound)
        {
            _ScenePreviewTexture = null;
            if (menuRenderer.CurrentSelection.MenuID < 0)
                return; // no scene loads or displays while on the Back selection
            // Clearing the ready flag before sceneFile changes keeps Update from rendering a
            // finished older load under the new selection.
            _prevSceneReady = false;

            // The worker reads sceneFile when it starts and compares it again before handing over,
            // so a quick run of cursor moves keeps only the last load.
            sceneFile = menuFiles[menuRenderer.CurrentSelection.MenuID];

            // now in background we need to load the scene details so it doesn't lag...
            _managedThread.AddTaskImmediate(new ThreadTask(loadSceneDetails, null, 0));

            if (playSound == true)
                SoundManager.Play("MenuToggle");

            // The score table switches at once, without waiting for the preview.
            updateScores();
        }

        /// <summary>
        /// Loads the current filter's entries for sceneFile and puts rank 1 in the top row. An
        /// empty list gives -1, which draws no rows.
        /// </summary>
        private void updateScores()
        {
            if (sceneFile == null)
                return;

            switch (_scoreFilter)
            {
                case ScoreFilter.Local:
                    _scoreEntries = HighScores.Instance.scoresForSceneLocal(sceneFile);
                    break;

                case ScoreFilter.Global:
                    _scoreEntries = HighScores.Instance.scoresForSceneGlobal(sceneFile, null);
                    break;

                case ScoreFilter.Friends:
                    {
                        // make a list of friends and ourself...
                        List<string> list = new List<string>();
                        // Friends mode builds a name list of the first player plus, when signed
                        // into Live, every friend. It passes that list to the global query, while
                        // plain Global passes null.
                        SignedInGamer gamer = Gamer.SignedInGamers[(PlayerIndex)_firstPlayer];
                        if (gamer != null)
                        {
                            list.Add(gamer.Gamertag);
                            if (gamer.IsSignedInToLive == true)
                            {
                                // allow friends on first player...
                                FriendCollection friendList = gamer.GetFriends();
                                foreach (FriendGamer friend in friendList)
                                {
                                    list.Add(friend.Gamertag);
                                }
                            }
                        }
                        _scoreEntries = HighScores.Instance.scoresForSceneGlobal(sceneFile, list);
                    }
                    break;
            }

            _scoreStart = _scoreEntries.Count - 1;
        }

        /// <summary>
        /// Preview data shared between the worker and Update, replaced as a whole set under
        /// _prev_Lock. The index-aligned lists give each curve's spline, position, angle and
        /// colour. The world centre and size frame the view.
        /// </summary>
        List<BezierSpline2D> _prev_Splines = new List<BezierSpline2D>();
        List<Vector2> _prev_SplinePos = new List<Vector2>();
        List<float> _prev_SplineRot = new List<float>();
        List<Color> _prev_SplineColors = new List<Color>();
        Vector2 _prev_worldCenter = Vector2.Zero;
        Vector2 _prev_worldSize = Vector2.One;
        object _prev_Lock = new object();

        /// <summary>
        /// This function actually only loads the small amount of detail to show scene preview...
        /// it is called in it's own thread for the scene preview
        /// </summary>
        private void loadSceneDetails()
        {
            // New lists are built here rather than clearing the old ones, and handed over at the
            // end under _prev_Lock, only if the selection is still this scene. The main thread
            // renders from the fields under the same lock once _prevSceneReady is set.
            string loadFile = sceneFile;
            // worldCenter and worldSize start from the last preview, so a scene without
            // WorldLimits keeps the previous framing.
            List<Color> splineColors = new List<Color>();
            List<Vector2> splinePos = new List<Vector2>();
            List<float> splineRot = new List<float>();
            List<BezierSpline2D> splines = new List<BezierSpline2D>();
            Vector2 worldCenter = _prev_worldCenter;
            Vector2 worldSize = _prev_worldSize;

            // try to open the scene xml file and load everything up..
            XmlDocument doc = new XmlDocument();
            // The file is read from the current difficulty's folder using the name captured above,
            // not the field.
            doc.Load(FileFinder.getFullPathTo("Content/Scenes/" + _menuIDtoDirectoryName(difficulty) + "/" + loadFile));

            XmlElement sceneElement = doc.DocumentElement;
            // A root element other than Scene ends the load without marking it ready, so the snow
            // stays up.
            if (sceneElement.Name != "Scene")
            {
                Console.WriteLine("SCENE ERROR!");
                return;
            }

            // FIRST Find and load bounding boxes... world limits...
            XmlNodeList aabbs = sceneElement.GetElementsByTagName("AABB");
            // GetElementsByTagName searches the whole tree. If several boxes are typed
            // WorldLimits, the last one wins.
            foreach( XmlElement e in aabbs)
            {
                // The WorldLimits box sets the preview framing. If a scene has none, the values
                // from the last preview remain.
                if (e.GetAttribute("Type") == "WorldLimits" )
                {
                    worldCenter = XmlValueParser.parseVector2(e, "Position");
                    worldSize = XmlValueParser.parseVector2(e,"Size");
                }
            }

            foreach (XmlElement e in sceneElement.ChildNodes)
            {
                if (e.Name == "Curve")
                {
                    // Only direct child Curve elements are read. IntroCamera curves are skipped,
                    // and Rail curves are drawn red while the rest are black.
                    bool isRail = false;
                    bool isIntro = false;

                    // we are not loading rails, but we still need to know if a curve is a rail or not...
                    if (e.HasAttribute("Type") == true)
                    {
                        if (e.GetAttribute("Type") == "Rail")
                        {
                            isRail = true;
                        }
                        if (e.GetAttribute("Type") == "IntroCamera")
                        {
                            isIntro = true;
                        }
                    }

                    if (isIntro == false)
                    {
                        // Load up a spline... and set it up...
                        BezierSpline2D newSpline = new BezierSpline2D(e);
                        // The four lists each gain one entry per drawn curve, which keeps their
                        // indices aligned for the draw loop.
                        splines.Add(newSpline);

                        // display positions
                        splinePos.Add(XmlValueParser.parseVector2(e, "Position"));
                        splineRot.Add(XmlValueParser.parseFloat(e, "Angle"));

                        splineColors.Add(isRail == true ? Color.Red : Color.Black);
                    }
                }
            }

            // The handover and the ready flag are set together under the lock, so Update never
            // sees a half-replaced set.
            lock (_prev_Lock)
            {
                // A newer selection has its own load queued; this one is dropped.
                if (loadFile != sceneFile)
                    return;
                _prev_SplineColors = splineColors;
                _prev_SplinePos = splinePos;
                _prev_SplineRot = splineRot;
                _prev_Splines = splines;
                _prev_worldCenter = worldCenter;
                _prev_worldSize = worldSize;
                _prevSceneReady = true;
            }
        }

        private void goScenePreviewTexture()
        {
            // A 160x120 target is created for each preview. It matches the snow window and the 4:3
            // panel area.
            // The previous preview's target is released first.
            if (_ScenePreviewRT != null)
                _ScenePreviewRT.Dispose();
            // The projection below is off-centre around the world centre, with the size as a
            // half-extent. For example, center (0,0) and size (100,75) view x from -100 to 100 and
            // y from -75 to 75.
            RenderTarget2D previewRT = _ScenePreviewRT = new RenderTarget2D(GraphicsDevice, 160, 120, false, SurfaceFormat.Color, DepthFormat.Depth24);
            DepthStencilBuffer previewDB = new DepthStencilBuffer(GraphicsDevice, previewRT.Width, previewRT.Height, DepthFormat.Depth24);

            // The current target (the back buffer during Update) and the depth buffer are saved and
            // restored afterwards, so the main frame is not disturbed.
            RenderTarget2D oldRT = (RenderTarget2D)GraphicsDevice.GetRenderTarget(0);
            GraphicsDevice.SetRenderTarget(0, previewRT);
            DepthStencilBuffer oldDB = GraphicsDevice.DepthStencilBuffer;
            GraphicsDevice.DepthStencilBuffer = previewDB;

            // The preview background is near-opaque white, so black and red lines stand out.
            GraphicsDevice.Clear(new Color(255, 255, 255, 225));

            Matrix View_Matrix = Matrix.CreateLookAt(new Vector3(0.0f, 0.0f, 10.0f),
                new Vector3(0, 0, 0), Vector3.Up);

            Matrix Projection_Matrix = Matrix.CreateOrthographicOffCenter(
                _prev_worldCenter.X - _prev_worldSize.X,
                _prev_worldCenter.X + _prev_worldSize.X,
                _prev_worldCenter.Y - _prev_worldSize.Y,
                _prev_worldCenter.Y + _prev_worldSize.Y,
                0.1f,100.0f);

            // Each spline is drawn twice, the second copy shifted down by worldSize.Y/120. With
            // 2*worldSize.Y spread over 120 pixels that is half a pixel, which thickens the lines.
            for (int i = 0; i < _prev_Splines.Count; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    // Each curve is rotated by its angle about its own origin and then moved to
                    // its position, the same placement the scene file gives it.
                    Matrix World_Matrix = Matrix.CreateRotationZ(_prev_SplineRot[i]) *
                        Matrix.CreateTranslation(new Vector3(_prev_SplinePos[i], 0) + (j == 1 ?
                        new Vector3(0, -_prev_worldSize.Y/120, 0) : Vector3.Zero) );

                
                    basicEffect.World = World_Matrix;
                    basicEffect.View = View_Matrix;
                    basicEffect.Projection = Projection_Matrix;
                    basicEffect.Begin();
                    basicEffect.CurrentTechnique.Passes[0].Begin();

                    SplineBlitter.drawSplineLine(GraphicsDevice, _prev_Splines[i],
                        10, false, _prev_SplineColors[i]);

                    basicEffect.CurrentTechnique.Passes[0].End();
                    basicEffect.End();
                }
            }

            // Restores the saved target and depth buffer, so the rest of the frame draws where it
            // was going before.
            GraphicsDevice.SetRenderTarget(0, oldRT);

            GraphicsDevice.DepthStencilBuffer = oldDB;

            _ScenePreviewTexture = previewRT.GetTexture();

            // Clearing the flag makes this a one-time render per finished load.
            _prevSceneReady = false;
        }

        /// <summary>
        /// OK records the chosen scene. A restricted scene in trial mode is refused with the back
        /// sound. Otherwise the game leaves the preview and opens the character menu. Cancel
        /// returns to the top menu with the cursor on the difficulty that was chosen.
        /// </summary>
        private void sceneMenuSelected(Menu menu, Menu.Navigation nav, int player)
        {
            if (nav == Menu.Navigation.OK)
            {
                // load character menu...
                sceneFile = menuFiles[menu.MenuID];

                // if trial mode and "restricted"... bail...
                if( Guide.IsTrialMode == true && TrialRestrictions.fileIsRestricted(sceneFile) == true)
                {
                    // invalid scene file... do nothing bit the Cancel sound...
                    SoundManager.Play("MenuBack");
                    return;
                }

                inScenePreview = false;
                loadCharacterMenu();
                SoundManager.Play("MenuClick");
            }
            else
            {
                // go back to top menu
                loadTopLevelMenu();
                // find larger menu and select character/scene was on before the Back option...
                menuRenderer.setSelectedMenu(this.menu.findMenu(this.difficulty));

                inScenePreview = false;
                SoundManager.Play("MenuBack");
            }
        }

        /// <summary>
        /// Builds the character menu: a head icon list from .pixelsprite files, a body icon list
        /// from .ragsprite files, a board colour list, then Play! and Back. In trial mode,
        /// restricted items are locked. Saved choices are preselected. It ends by loading the
        /// preview ragdoll and board colour without sound.
        /// </summary>
        private void loadCharacterMenu()
        {
            menuFiles.Clear();
            headFiles.Clear();

            menu = new Menu("CHARACTER");
            DirectoryInfo heading = new DirectoryInfo(FileFinder.getFullPathTo("Content/Ragdoll"));
            FileInfo[] headinginfo = heading.GetFiles("*.pixelsprite");

            Array.Sort<FileInfo>(
                headinginfo,
                new MyFileSorter());


            Menu_IconList headList = new Menu_IconList("Head");
            // IDs 1000 and 2000 are how Draw, _boughtFullVersion and the selection handlers find
            // the head and body lists.
            headList.MenuID = 1000; // HARDCODED :(
            // Head icons are drawn flipped on both axes.
            headList.IconEffects = SpriteEffects.FlipHorizontally | SpriteEffects.FlipVertically;
            headList.LockTexture = _PadlockTexture;
            
            menu.addChild(headList);

            // Left and Right change the head and reload the ragdoll. Up and Down only play a
            // sound. OK plays and Cancel backs out.
            headList.addEvent(characterMenuHeadSelectionChange, Menu.Navigation.Left);
            headList.addEvent(characterMenuHeadSelectionChange, Menu.Navigation.Right);
            headList.addEvent(characterMenuExit, Menu.Navigation.Cancel);
            headList.addEvent(characterMenuSelected, Menu.Navigation.OK);
            headList.addEvent(characterMenuToggle, Menu.Navigation.Up);
            headList.addEvent(characterMenuToggle, Menu.Navigation.Down);

            int count = 0;
            foreach (FileInfo str in headinginfo)
            {
                XmlDocument d = new XmlDocument();
                d.Load(str.FullName);
                XmlElement headElem = d.DocumentElement;

                Menu_IconList.IconItem icon = new Menu_IconList.IconItem();
                icon.Locked = false;
                icon.Name = headElem.GetAttribute("name");
                // Only element children are read. Texture gives the icon image, and Settings gives
                // the icon's source rectangle.
                foreach (XmlElement e in headElem.ChildNodes.OfType<XmlElement>())
                {
                    if (e.Name == "Texture")
                    {
                        icon.Icon = Content.Load<Texture2D>("Textures/" + e.GetAttribute("name"));

                    }
                    else if (e.Name == "Settings")
                    {
                        icon.IconRect = XmlValueParser.parseRectangle(e, "diffuserect");
                    }
                }

                // set head locked if in trial mode, and not starter head
                if (Guide.IsTrialMode == true && TrialRestrictions.fileIsRestricted(str.Name) == true)
                {
                    icon.Locked = true;
                }

                headList.addIconItem(icon);
                headFiles.Add(str.Name);

                // init selection
                if (str.Name == headFile)
                {
                    // The stored headFile is preselected when its file name is found. "DNE" or a
                    // missing file leaves the list's default.
                    headList.setSelectedItem(count);
                }

                count++;
            }

            // Bodies come from the same folder as heads, as .ragsprite files, sorted the same way.
            heading = new DirectoryInfo(FileFinder.getFullPathTo("Content/Ragdoll"));
            headinginfo = heading.GetFiles("*.ragsprite");

            Array.Sort<FileInfo>(
                headinginfo,
                new MyFileSorter());

            Menu_IconList charList = new Menu_IconList("Body");
            charList.MenuID = 2000; // HARDCODED :(
            charList.LockTexture = _PadlockTexture;

            menu.addChild(charList);

            charList.addEvent(characterMenuSelectionChange, Menu.Navigation.Left);
            charList.addEvent(characterMenuSelectionChange, Menu.Navigation.Right);
            charList.addEvent(characterMenuExit, Menu.Navigation.Cancel);
            charList.addEvent(characterMenuSelected, Menu.Navigation.OK);
            charList.addEvent(characterMenuToggle, Menu.Navigation.Up);
            charList.addEvent(characterMenuToggle, Menu.Navigation.Down);
            count = 0;
            foreach (FileInfo str in headinginfo)
            {
                RagdollSpriteDescription desc = new RagdollSpriteDescription(str.FullName);

                Menu_IconList.IconItem icon = new Menu_IconList.IconItem();
                icon.Name = desc.Name;
                // The icon shows the body part's region of the sprite's diffuse texture.
                icon.Icon = Content.Load<Texture2D>(desc.diffuseTex);
                icon.IconRect = desc.BodyPartSprites[BodyPartType.BP_BODY].diffuseRect;
                icon.Locked = false;

                if (Guide.IsTrialMode == true && TrialRestrictions.fileIsRestricted(str.Name) == true)
                {
                    icon.Locked = true;
                }
                charList.addIconItem(icon);
                menuFiles.Add(str.Name);

                // init selection
                if (str.Name == characterFile)
                {
                    charList.setSelectedItem(count);
                }

                count++;
            }

            {
                // The board colour list is attached to the character menu through its constructor.
                Menu_HSVList boardList = new Menu_HSVList("Board Color",menu);
                boardList.IconSize = 32;
                boardList.IconDrawCount = 9;

                boardList.addEvent(characterMenuBoardColorChange, Menu.Navigation.Left);
                boardList.addEvent(characterMenuBoardColorChange, Menu.Navigation.Right);
                boardList.addEvent(characterMenuExit, Menu.Navigation.Cancel);
                boardList.addEvent(characterMenuSelected, Menu.Navigation.OK);
                boardList.addEvent(characterMenuToggle, Menu.Navigation.Up);
                boardList.addEvent(characterMenuToggle, Menu.Navigation.Down);

                // Opens on the stored board colour.
                boardList.setSelectedItem(boardHue, boardSat, boardVal);

                {
                    // Play! and Back both have ID -1. Play! uses the same OK handler as the lists,
                    // which reads the choices from the lists themselves.
                    Menu m = new Menu("Play!", menu, -1);
                    m.addEvent(characterMenuSelected, Menu.Navigation.OK);
                    m.addEvent(characterMenuExit, Menu.Navigation.Cancel);
                    m.addEvent(characterMenuToggle, Menu.Navigation.Up);
                    m.addEvent(characterMenuToggle, Menu.Navigation.Down);

                    {
                        Menu m2 = new Menu("Back", menu, -1);
                        m2.addEvent(characterMenuExit, Menu.Navigation.OK);
                        m2.addEvent(characterMenuExit, Menu.Navigation.Cancel);
                        m2.addEvent(characterMenuToggle, Menu.Navigation.Up);
                        m2.addEvent(characterMenuToggle, Menu.Navigation.Down);

                        // init our main menu renderer
                        menuRenderer.MyMenu = menu;

                        // The camera tilts up and close and is aimed off to the side, with little
                        // sway, to frame the ragdoll.
                        _camPitchGoal = 25;
                        _camYawGoal = -10;
                        _camDistGoal = 6;
                        _camLookGoal = new Vector3(-2.0f, -4.0f, 0);

                        _camDistVarGoal = 1.0f;
                        _camPitchVarGoal = 1.0f;
                        _camYawVarGoal = 1;

                        menuGoalPos = ScreenCoord.toScreen(new ScreenCoord(0.15f, 0.15f, 0.0f, 0.0f));
                        logoGoalPos = ScreenCoord.toScreen(new ScreenCoord(-0.5f, -0.5f));

                        _ScenePreviewTexture = null;
                        // The two calls below use player -1, so the initial ragdoll and board
                        // colour load without a toggle sound.
                        selectedMenu = menuRenderer.CurrentSelection;

                        // init with current selection characteristics
                        characterMenuSelectionChange(charList, Menu.Navigation.Left, -1);
                        characterMenuBoardColorChange(boardList, Menu.Navigation.Left, -1);

                        startTransition(1.0f);
                        // Draw uses this flag for the trial banners, and _boughtFullVersion uses
                        // it to decide whether to unlock icons.
                        inCharacterPreview = true;
                    }
                }
            }
        }

        /// <summary>
        /// OK from any item reads both icon lists through the character menu. In trial mode it
        /// refuses restricted parts. Otherwise it starts the iris-out into play. Any other
        /// navigation unloads the preview ragdoll and returns to the scene list.
        /// </summary>
        private void characterMenuSelected(Menu menu, Menu.Navigation nav, int player)
        {
            _firstPlayer = player;

            if (nav == Menu.Navigation.OK)
            {
                // Load the game....
                Menu_IconList headList = (Menu_IconList)menu.ParentMenu.findMenu(1000);
                Menu_IconList charList = (Menu_IconList)menu.ParentMenu.findMenu(2000);

                // The choices are stored here, so they are the ones goLoadScene and the quit save
                // use.
                characterFile = menuFiles[charList.SelectedItem];
                headFile = headFiles[headList.SelectedItem];

                if (Guide.IsTrialMode == true)
                {
                    // Can't select restricted heads or characters...
                    if (TrialRestrictions.fileIsRestricted(characterFile) == true
                        || TrialRestrictions.fileIsRestricted(headFile) == true)
                    {
                        // invalid scene file... do nothing bit the Cancel sound...
                        SoundManager.Play("MenuBack");
                        return;
                    }
                }

                // The preview and logo flags are cleared before the iris starts, so their overlays
                // stop at once.
                onLogoScreen = false;
                inCharacterPreview = false;
                Transitioner.Texture = transitionMainTex;
                Transitioner.goTransition(new TransitionEffect_IrisOut(), transitionMenuGameOutDone);

                SoundManager.Play("MenuClick");
            }
            else
            {
                inCharacterPreview = false;

                // kill our character...?
                menuScene.unloadRagdoll();

                // go back to scene preview selection
                loadSceneMenu();
                SoundManager.Play("MenuBack");
            }
        }

        /// <summary>
        /// Cancel path: drops the preview ragdoll and rebuilds the scene list for the same
        /// difficulty, without a sound of its own.
        /// </summary>
        private void characterMenuExit(Menu menu, Menu.Navigation nav, int player)
        {
            inCharacterPreview = false;

            // kill our character...?
            menuScene.unloadRagdoll();

            // go back to scene preview selection
            loadSceneMenu();
        }

        /// <summary>
        /// Up and Down need no work here beyond the sound. The renderer moves the cursor.
        /// </summary>
        private void characterMenuToggle(Menu menu, Menu.Navigation nav, int player)
        {
            SoundManager.Play("MenuToggle");
        }

        /// <summary>
        /// A body change unloads and reloads the whole preview ragdoll with the new body and the
        /// current head, then reapplies the board colour. Player -1 means it was called from code,
        /// so no sound plays.
        /// </summary>
        private void characterMenuSelectionChange(Menu menu, Menu.Navigation nav, int player)
        {
            // kill our character...
            menuScene.unloadRagdoll();

            Menu_IconList m = (Menu_IconList)menu;
            Menu_IconList hm = (Menu_IconList)menu.ParentMenu.findMenu(1000);

            menuScene.loadRagdoll(menuFiles[m.SelectedItem],headFiles[hm.SelectedItem]);
            menuScene.setRagdollBoardColor(boardHue, boardSat, boardVal);

            if (player != -1)
                SoundManager.Play("MenuToggle");
        }

        /// <summary>
        /// Mirror of the body handler, with the lists swapped: this list supplies the head and list
        /// 2000 the body.
        /// </summary>
        private void characterMenuHeadSelectionChange(Menu menu, Menu.Navigation nav, int player)
        {
            // kill our character...
            menuScene.unloadRagdoll();

            Menu_IconList m = (Menu_IconList)menu;
            Menu_IconList hm = (Menu_IconList)menu.ParentMenu.findMenu(2000);

            menuScene.loadRagdoll(menuFiles[hm.SelectedItem], headFiles[m.SelectedItem]);
            menuScene.setRagdollBoardColor(boardHue, boardSat, boardVal);

            if (player != -1)
                SoundManager.Play("MenuToggle");
        }

        /// <summary>
        /// Hue is used as given. Saturation and value of exactly 1.0 become 0.3, and any other
        /// value has 1 taken off. For example, a saturation of 1.5 gives 0.5.
        /// </summary>
        private void characterMenuBoardColorChange(Menu menu, Menu.Navigation nav, int player)
        {
            Menu_HSVList bhm = (Menu_HSVList)menu;
            boardHue = bhm.Hue;
            boardSat = bhm.Saturation != 1.0f ? bhm.Saturation - 1.0f : 0.3f;
            boardVal = bhm.Value != 1.0f ? bhm.Value - 1.0f : 0.3f;
            menuScene.setRagdollBoardColor(boardHue, boardSat, boardVal);

            if (player != -1)
                SoundManager.Play("MenuToggle");
        }

        /// <summary>
        /// Runs while the iris covers the screen. It hides the menu, unloads the menu background
        /// scene and clears the preview state, then loads the chosen level.
        /// </summary>
        private void transitionMenuGameOutDone()
        {
            menuRenderer.Enabled = false;
            menuRenderer.Visible = false;

            menuScene.unloadScene();
            menuScene.Enabled = false;
            menuScene.Visible = false;
            onLogoScreen = false;
            inScenePreview = false;
            _ScenePreviewTexture = null;

            goLoadScene();
        }

        /// <summary>
        /// Same teardown as the game path, ending in the tutorial instead.
        /// </summary>
        private void transitionMenuTutorialOutDone()
        {
            menuRenderer.Enabled = false;
            menuRenderer.Visible = false;

            menuScene.unloadScene();
            menuScene.Enabled = false;
            menuScene.Visible = false;
            onLogoScreen = false;
            inScenePreview = false;
            _ScenePreviewTexture = null;

            loadHowToPlay();
        }

        /// <summary>
        /// Loads the scene from the difficulty folder. The body path is full and the head path
        /// stays relative. The scene is shown but left disabled until the player presses OK.
        /// </summary>
        private void goLoadScene()
        {
            splineScene.unloadScene();
            splineScene.loadScene(_menuIDtoDirectoryName(difficulty) + "/" + sceneFile,
                FileFinder.getFullPathTo("Content/Ragdoll/" + characterFile), "Content/Ragdoll/" + headFile,
                boardHue, boardSat, boardVal);
            splineScene.Visible = true;
            splineScene.Enabled = false;
            splineScene.FirstPlayer = _firstPlayer;

            // loadSceneDone ignores its two arguments.
            loadSceneDone(0, 0);
        }

        /// <summary>
        /// Advances to the next scene in the sorted folder list and starts the transition that
        /// reloads it. It returns false at the last scene, for a restricted trial scene (restoring
        /// sceneFile), or when the current file is not found.
        /// </summary>
        public bool goNextLevel()
        {
            DirectoryInfo sceneDirInfo = new DirectoryInfo(FileFinder.getFullPathTo("Content/Scenes/" + _menuIDtoDirectoryName(difficulty)));
            FileInfo[] sceneFileInfo = sceneDirInfo.GetFiles("*.xml");
            // In the level list's order (GetFiles gives the file system's order).
            Array.Sort<FileInfo>(sceneFileInfo, new MyFileSorter());
            int currentEntry = -1;
            for (int i = 0; i < sceneFileInfo.Length; i++)
            {
                if (sceneFileInfo[i].Name == sceneFile)
                {
                    currentEntry = i;
                    break;
                }
            }
            string sceneLast = sceneFile;
            if (currentEntry != -1)
            {
                // The next scene is the following entry in the MyFileSorter order, the same order
                // the scene list shows.
                if (currentEntry < sceneFileInfo.Length - 1 )
                {
                    sceneFile = sceneFileInfo[currentEntry +1].Name;

                    // IN a trial mode scenario... and SEE if this level is RAN for trial mode....
                    if (Guide.IsTrialMode == true && TrialRestrictions.fileIsRestricted(sceneFile) == true )
                    {
                        sceneFile = sceneLast;
                        return false;
                    }
                    else
                    {
                        Transitioner.Texture = transitionMainTex;
                        Transitioner.goTransition(new TransitionEffect_IrisOut(), transitionMenuGameOutDone);
                        return true;
                    }
                }
                else
                    return false; // No next level
            }
            
            // this will prolly never go off because it will still load the correct game.
            // but we will not resume the correct index for next "go to level"
            return false;
        }

        private bool sceneCheckHighScore(int score)
        {
            // Checked against the current sceneFile, which is the scene that was loaded.
            return HighScores.Instance.IsHighScore(sceneFile, score);
        }

        /// <summary>
        /// Adds the score locally. Only a new high score is sent to the global table, and only when
        /// the first player is signed into Live. With a device chosen, it then reconnects so the
        /// score file is saved.
        /// </summary>
        private void sceneSaveHighScore(int score, string name)
        {
            // update high score file
            bool newHighScore = HighScores.Instance.AddScoreLocal(sceneFile, score, name);

            // We can send "new high scores" to live...
            if (newHighScore)
            {
                SignedInGamer gamer = Gamer.SignedInGamers[(PlayerIndex)_firstPlayer];
                if (gamer != null && gamer.IsSignedInToLive == true)
                {
                    HighScores.Instance.AddScoreGlobal(sceneFile, score, name);
                }
            }

            if (_selectedStorageDevice == true)
            {
                storageManager.ConnectedCallback = sceneSaveHighScoreConnected;
                storageManager.connect(false);
            }
        }

        private void sceneSaveHighScoreConnected(bool got_connected)
        {
            // The save runs only on a successful connect. A failure is ignored and the in-memory
            // table keeps the score.
            if (got_connected == true)
            {
                // save new highscores...
                try
                {
                    lock (HighScores.Instance)
                    {
                        HighScores.Instance.save(
                            System.IO.Path.Combine(storageManager.Path, "high_scores.bin"));
                    }
                }
                catch (Exception e)
                {
                }
            }
        }

        /// <summary>
        /// Replaces the iris texture with the "ready" one and arms the one-shot OK action, so the
        /// next OK press starts play.
        /// </summary>
        private void loadSceneDone(int taskId, int tasksLeft)
        {
            // temp until we have a good loading indicator...
            oneShotAButton = loadSceneDonePressedA;
            Transitioner.Texture = transitionDoneTex;
        }

        /// <summary>
        /// Opens the iris, enables the loaded scene and moves the song player on. It then forces a
        /// garbage collection, after the load and before play begins.
        /// </summary>
        private void loadSceneDonePressedA()
        {
            Transitioner.goTransition(new TransitionEffect_IrisIn(), loadSceneDoneResetTransitioner);
            splineScene.Enabled = true;
            songPlayer.GoNextSong(); // will continue the next song after the scene...
            System.GC.Collect();
        }

        /// <summary>
        /// After the iris opens, the normal gameplay texture is restored for the next transition.
        /// </summary>
        private void loadSceneDoneResetTransitioner()
        {
            Transitioner.Texture = transitionMainTex;
        }

        /// <summary>
        /// Back from the scene list: rebuilds the top menu and reselects the difficulty that was in
        /// use.
        /// </summary>
        private void sceneMenuExit(Menu menu, Menu.Navigation nav, int player)
        {
            inScenePreview = false;

            loadTopLevelMenu();
            // find larger menu and select character/scene was on before the Back option...
            menuRenderer.setSelectedMenu(this.menu.findMenu(this.difficulty));
            _ScenePreviewTexture = null;

            SoundManager.Play(nav == Menu.Navigation.OK ? "MenuClick" : "MenuBack");
        }

        /// <summary>
        /// REPLAY MENU STUFF
        /// </summary>
        private void loadReplayMenu()
        {
            // Replays live on the storage device, so the list is built only in the connect
            // callback. If no device connects, nothing changes.
            storageManager.ConnectedCallback = loadReplayConnected;
            storageManager.connect(false);
        }

        /// <summary>
        /// Lists *.replay files in the storage folder by reading each header: an int version and
        /// then a name string. The name becomes the menu label, and the file name goes into
        /// menuFiles.
        /// </summary>
        private void loadReplayConnected(bool got_connected)
        {
            if( got_connected )
            {
                menuFiles.Clear();

                menu = new Menu("REPLAYS");

                DirectoryInfo replayFiles = new DirectoryInfo(storageManager.Path);
                FileInfo[] repFiles = replayFiles.GetFiles("*.replay");

                int count = 0;
                foreach (FileInfo str in repFiles)
                {
                    using BinaryReader reader = new BinaryReader(File.Open(str.FullName, FileMode.Open));
                    int version;
                    string repName;
                    try
                    {
                        version = reader.ReadInt32();
                        repName = reader.ReadString();
                    }
                    catch (Exception)
                    {
                        // A short or damaged file is left out of the list.
                        continue;
                    }

                    // IDs count only files that were listed, so a skipped damaged file does not
                    // misalign the IDs with menuFiles.
                    Menu m = new Menu(repName, menu, count++);
                    m.addEvent(replayMenuSelected, Menu.Navigation.OK);
                    m.addEvent(replayMenuSelected, Menu.Navigation.Cancel);
                    m.addEvent(replayMenuSelected, Menu.Navigation.Up);
                    m.addEvent(replayMenuSelected, Menu.Navigation.Down);

                    menuFiles.Add(str.Name);
                    reader.BaseStream.Close();
                }
                {
                    Menu m = new Menu("Back", menu, -1);
                    m.addEvent(replayMenuExit, Menu.Navigation.OK);
                    m.addEvent(replayMenuExit, Menu.Navigation.Cancel);
                    m.addEvent(replayMenuExit, Menu.Navigation.Up);
                    m.addEvent(replayMenuExit, Menu.Navigation.Down);

                    // init our main menu renderer
                    menuRenderer.MyMenu = menu;

                    // The same overhead camera as the scene list, with the menu a little further
                    // right.
                    _camPitchGoal = -85;
                    _camYawGoal = 0;
                    _camDistGoal = 15;
                    _camLookGoal = new Vector3(0.0f, 0.0f, 0);

                    _camDistVarGoal = 2.0f;
                    _camPitchVarGoal = 2.5f;
                    _camYawVarGoal = 5;

                    menuGoalPos = ScreenCoord.toScreen(new ScreenCoord(0.2f, 0.3f, 0.0f, 0.0f));
                    logoGoalPos = ScreenCoord.toScreen(new ScreenCoord(-0.5f, -0.5f));

                    startTransition(1.0f);
                    // Enables the delete-replay input and hint.
                    inRepayMenu = true;
                }
                
            }
        }

        /// <summary>
        /// OK stores the chosen file and starts the face-texture iris toward the replay. Cancel
        /// returns to the top menu. Up and Down only play the toggle sound.
        /// </summary>
        private void replayMenuSelected(Menu menu, Menu.Navigation nav, int player)
        {
            if (nav == Menu.Navigation.OK)
            {
                // load character menu...
                replayFile = menuFiles[menu.MenuID];

                Transitioner.Texture = transitionFaceTex;
                Transitioner.goTransition(new TransitionEffect_IrisOut(), transitionMenuReplayOutDone);

                SoundManager.Play("MenuClick");
                inRepayMenu = false;
            }
            else if (nav == Menu.Navigation.Cancel)
            {
                loadTopLevelMenu();
                SoundManager.Play("MenuBack");
                inRepayMenu = false;
            }
            else
            {
                SoundManager.Play("MenuToggle");
            }
        }

        /// <summary>
        /// OK and Cancel on Back both return to the top menu with their own sound. Other directions
        /// only toggle.
        /// </summary>
        private void replayMenuExit(Menu menu, Menu.Navigation nav, int player)
        {
            if (nav == Menu.Navigation.OK || nav == Menu.Navigation.Cancel)
            {
                // go back to top menu
                loadTopLevelMenu();
                SoundManager.Play(nav == Menu.Navigation.OK ? "MenuClick" : "MenuBack");

                inRepayMenu = false;
            }
            else
            {
                SoundManager.Play("MenuToggle");
            }
        }

        /// <summary>
        /// Button 0 confirms. The file named by the highlighted item is deleted, and on success the
        /// list is rebuilt through a fresh storage connect. Errors and a missing file each show
        /// their own box.
        /// </summary>
        private void deleteReplayConfirmation(int ret)
        {
            if (ret == 0) // YES!!
            {
                // delete the "replay" file as shown in the menu selection for the curren
                string path = Path.Combine(storageManager.Path, menuFiles[menuRenderer.CurrentSelection.MenuID]);

                if (System.IO.File.Exists(path) == true)
                {
                    try
                    {
                        System.IO.File.Delete(path);
                    }
                    catch (Exception e)
                    {
                        messageBox.show("Error deleting file!", "OK", null, null, null,
                            new MessageBoxAction(messageBoxOKSound));
                        SoundManager.Play("MenuBack");
                        return;
                    }

                    // OK, no exceptions thrown... update our replay menu...
                    loadReplayMenu();
                    messageBox.show("Replay deleted.", "OK", null, null, null,
                            new MessageBoxAction(messageBoxOKSound));
                    SoundManager.Play("MenuClick");

                    return;
                }
                else
                {
                    messageBox.show("Error: file does not exist!", "OK", null, null, null,
                            new MessageBoxAction(messageBoxOKSound));
                    SoundManager.Play("MenuBack");
                }
            }
            else
            {
                SoundManager.Play("MenuBack");
            }
        }

        /// <summary>
        /// Runs under the iris: hides the menu and its background scene, then loads the replay.
        /// </summary>
        private void transitionMenuReplayOutDone()
        {
            menuRenderer.Enabled = false;
            menuRenderer.Visible = false;

            menuScene.unloadScene();
            menuScene.Enabled = false;
            menuScene.Visible = false;
            onLogoScreen = false;

            goLoadReplay();
        }

        private void goLoadReplay()
        {
            // The replay scene is enabled at once, unlike a normal level, which waits for an OK
            // press.
            splineScene.loadReplay(Path.Combine( storageManager.Path, replayFile) );
            splineScene.Visible = true;
            splineScene.Enabled = true;
            splineScene.FirstPlayer = _firstPlayer;

            loadReplayDone(0, 0);
        }

        private void loadReplayDone(int taskId, int tasksLeft)
        {
            // The arguments are ignored. The iris opens immediately and a collection is forced
            // after the load.
            Transitioner.goTransition(new TransitionEffect_IrisIn(), null);

            System.GC.Collect();
        }

        /// <summary>
        /// STUFF TO SHARE COMMON LOAD WITH SCENES
        /// </summary>
        private void loadHowToPlay()
        {
            // The tutorial always uses its fixed scene, body and head, with board hue 0 and full
            // saturation and value.
            tutorialScene.loadScene("tutorial.xml",
                FileFinder.getFullPathTo("Content/Ragdoll/a_Standard.ragsprite"), "Content/Ragdoll/HEAD-A-MAN01a.pixelsprite",
                0, 1.0f, 1.0f);
            tutorialScene.Visible = true;
            tutorialScene.Enabled = true;
            tutorialScene.FirstPlayer = _firstPlayer;

            // The arguments are ignored. The done handler opens the iris and forces a collection.
            loadHowToPlayDone(0, 0);
        }

        private void loadHowToPlayDone(int taskId, int tasksLeft)
        {
            Transitioner.goTransition(new TransitionEffect_IrisIn(), null);

            System.GC.Collect();
        }

        /// <summary>
        /// Pose screen specific functions...
        /// </summary>
        private void loadPoseScene()
        {
            // Switches to the poser scene, with its own menu from Poser.menu shown by the debug
            // renderer in the top-left corner. Menu events go to the poser scene, and item 99 also
            // gets poserMenuExit.
            poserScene.Enabled = true;
            poserScene.Visible = true;
            menuRenderer.Enabled = false;
            menuRenderer.Visible = false;

            menuScene.unloadScene();
            menuScene.Enabled = false;
            menuScene.Visible = false;

            // create the menu....
            Menu.Navigation[] navs = new Menu.Navigation[]
            {
                Menu.Navigation.OK,
                Menu.Navigation.Left,
                Menu.Navigation.Right
            };

            // loads our top level menu
            menu = XMLMenuLoader.loadFromXML(FileFinder.getFullPathTo("Content/Menus/Poser.menu"),
                poserScene.menuEvent, navs, Content);

            // tell menu to renderer
            debugRenderer.MyMenu = menu;
            debugRenderer.Enabled = true;
            debugRenderer.Visible = true;
            debugRenderer.UpperLeft = new Vector2(20, 20);

            menu.findMenu(99).addEvent(
                poserMenuExit, Menu.Navigation.OK);

            // set our menu in the game's class!
            poserScene.Menu = menu;

            // and init
            poserScene.initScene();
            onLogoScreen = false;
        }

        /// <summary>
        /// Only OK on item 99 unloads the poser and rebuilds the top menu.
        /// </summary>
        private void poserMenuExit(Menu menu, Menu.Navigation nav, int player)
        {
            if( nav == Menu.Navigation.OK )
            {
                poserScene.unloadScene();
                poserScene.Enabled = false;
                poserScene.Visible = false;

                loadTopLevelMenu();
            }
        }

        /// <summary>
        /// PIXEL SCENE STUFF
        /// </summary>
        private void loadPixelScene()
        {
            // Switches straight to the pixel test scene with no transition, and shows the debug
            // renderer for its menu.
            pixelScene.Enabled = true;
            pixelScene.Visible = true;
            pixelScene.initScene();
            onLogoScreen = false;

            menuRenderer.Enabled = false;
            menuRenderer.Visible = false;

            menuScene.unloadScene();
            menuScene.Enabled = false;
            menuScene.Visible = false;

            debugRenderer.Enabled = true;
            debugRenderer.Visible = true;
            debugRenderer.UpperLeft = new Vector2(20, 20);
        }

        /// <summary>
        /// Called by the pixel scene itself. It unloads the scene and goes straight back to the top
        /// menu.
        /// </summary>
        private void pixelSceneExit()
        {
            pixelScene.unloadScene();
            pixelScene.Enabled = false;
            pixelScene.Visible = false;

            loadTopLevelMenu();
        }


        /// <summary>
        /// STUFF TO SHARE COMMON LOAD WITH SCENES
        /// </summary>
        private void splineSceneExit()
        {
            // The gameplay exit irises out with the face texture. transitionExitGameDone unloads
            // the scene and rebuilds the menu before irising back in.
            Transitioner.Texture = transitionFaceTex;
            Transitioner.goTransition(new TransitionEffect_IrisOut(), transitionExitGameDone);
        }

        private void tutorialSceneExit()
        {
            // Uses whatever texture the Transitioner currently holds.
            Transitioner.goTransition(new TransitionEffect_IrisOut(), transitionExitTutorialDone);
        }

        /// <summary>
        /// Teardown and menu rebuild happen while the screen is covered, and only then does the
        /// iris open.
        /// </summary>
        private void transitionExitGameDone()
        {
            splineScene.unloadScene();
            splineScene.Enabled = false;
            splineScene.Visible = false;

            loadTopLevelMenu();
           
            Transitioner.goTransition(new TransitionEffect_IrisIn(), null);
        }

        private void transitionExitTutorialDone()
        {
            tutorialScene.unloadScene();
            tutorialScene.Enabled = false;
            tutorialScene.Visible = false;

            loadTopLevelMenu();

            Transitioner.goTransition(new TransitionEffect_IrisIn(), null);
        }

        /// <summary>
        /// Shows the given menu in the debug renderer, or hides it and drops the menu.
        /// </summary>
        private void splineSceneShowHideDebug(bool show, Menu menu)
        {
            if (show == true)
            {
                debugRenderer.MyMenu = menu;
                debugRenderer.Enabled = true;
                debugRenderer.Visible = true;
            }
            else
            {
                debugRenderer.Enabled = false;
                debugRenderer.Visible = false;
                debugRenderer.MyMenu = null;
            }
        }

        /// <summary>
        /// Repeat state is reset before either branch. Clearing the menu on hide removes the
        /// cursor.
        /// </summary>
        private void splineSceneShowMenu(bool show, Menu menu)
        {
            menuRenderer.resetRepeat();

            if (show == true)
            {
                menuRenderer.MyMenu = menu;
                menuRenderer.Enabled = true;
                menuRenderer.Visible = true;
            }
            else
            {
                menuRenderer.Enabled = false;
                menuRenderer.Visible = false;
                menuRenderer.MyMenu = null; // kills cursor upon exit...
            }
        }

        /// <summary>
        /// Same behaviour as splineSceneShowHideDebug, used by the pixel scene.
        /// </summary>
        private void spriteSceneShowHideDebug(bool show, Menu menu)
        {
            if (show == true)
            {
                debugRenderer.MyMenu = menu;
                debugRenderer.Enabled = true;
                debugRenderer.Visible = true;
            }
            else
            {
                debugRenderer.Enabled = false;
                debugRenderer.Visible = false;
                debugRenderer.MyMenu = null;
            }
        }

        /// <summary>
        /// Starts a tween of the given length in seconds from the current values to the goals set
        /// beforehand. A duration of 1 gives velocity 1, so progress reaches 1 after one second of
        /// clipped time. A duration of 0 would make the velocity infinite.
        /// </summary>
        public void startTransition(float duration)
        {
            _transitioning = true;
            _transitionProgress = 0f;
            _transitionVelocity = 1.0f / duration;

            logoStartPos = logoPos;
            menuStartPos = menuRenderer.UpperLeft;
            _camPitchStart = menuScene.CamPitch;
            _camYawStart = menuScene.CamYaw;
            _camDistStart = menuScene.CamDist;
            _camLookStart = menuScene.CamLookOffset;
            _camYawVarStart = menuScene.MaxYawVariance;
            _camPitchVarStart = menuScene.MaxPitchVariance;
            _camDistVarStart = menuScene.MaxDistVariance;
        }

        /// <summary>
        /// For having the game use a menu...
        /// </summary>
        public Vector2 MenuGoalPos
        {
            // Sets only the goal. A running tween reads it every frame, so it changes course at
            // once.
            set { menuGoalPos = value; }
        }
        public Vector2 MenuPos
        {
            // Places the menu directly. A running tween overwrites it on the next Update.
            set { this.menuRenderer.UpperLeft = value; }
        }

        /// <summary>
        /// Changes apply immediately, and the current value is what the quit save writes.
        /// </summary>
        public bool SyncWithRetrace
        {
            get { return graphics.SynchronizeWithVerticalRetrace; }
            set 
            {
                graphics.SynchronizeWithVerticalRetrace = value;
                graphics.ApplyChanges();
            }
        }

        public GraphicMode GraphicMode
        {
            get { return graphicMode; }
        }

        /// <summary>
        /// Moves the cursor only once a menu has been built.
        /// </summary>
        public void setSelectedMenu(Menu m)
        {
            if (menu != null)
                menuRenderer.setSelectedMenu(m);
        }

        public Texture2D TransitionFaceTex
        {
            get { return transitionFaceTex; }
        }

        /// <summary>
        /// Returns the main game transition texture.
        /// </summary>
        public Texture2D TransitionHelpTex
        {
            get { return transitionMainTex; }
        }
        public Texture2D TransitionReplaySaveTex
        {
            get { return transitionReplaySaveTex; }
        }
    }
}
