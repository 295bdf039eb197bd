/*
 * Runs one snowboarding level. loadScene reads an XML scene into a Box2D world of ground splines,
 * rails, sensors, pickups and catapults plus a ragdoll rider, and unloadScene tears it down again.
 * Each frame sceneUpdate turns capped real time into fixed 100 Hz physics steps. Each step applies
 * pad input to the rider's pose, steps the world, then sorts that step's contacts into ground,
 * crash, pickup and trigger events that drive air time, flip and style scoring. Drawing renders
 * sprite depth from the sun into a float target, hands that map to the splines, then draws sky,
 * scene tree, sprites, particles and texts. Subclasses join through empty virtual hooks and the
 * menu and exit delegates.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

using Box2DX.Common;
using Box2DX.Collision;
using Box2DX.Dynamics;

using Elnevo.Audio;
using Elnevo.Graphics;
using Elnevo.Input;
using Elnevo.Messaging;
using Elnevo.Physics;
using Elnevo.Scene;
using Elnevo.Splines;
using Elnevo.UI;
using Elnevo.Utilities;

namespace Snowboarder
{
    /// <summary>
    /// The riding itself: a level read from XML, its physics world, the rider, and the hooks
    /// MainGameScene and TutorialScene build on. Physics runs in fixed steps while
    /// _allowPhysicsUpdate says so.
    /// </summary>
    abstract class GameScene : SceneView2D, SnowScene
    {
        //
        // DELEGATES
        //
        public delegate void ExitDelegate();
        public delegate void ShowHideMenu(bool show, Menu menu);
        public delegate void ShowHideDebugMenu(bool show, Menu menu);

        /// <summary>
        /// These stay null until set through the write-only properties at the end; unloadScene
        /// checks the debug one for null before calling it.
        /// </summary>
        protected ExitDelegate _ExitDelegate = null;
        protected ShowHideMenu _ShowHideMenuDelegate = null;
        ShowHideDebugMenu _ShowHideDebugMenuDelegate = null;

        // STATE
        protected int _FirstPlayer = 0;
        /// <summary>
        /// While false, as under a menu, _controlRagdoll reads no pad input and messageRx ignores
        /// DEBUG.
        /// </summary>
        protected bool _OnTop = true;
        protected bool _Paused = false;
        protected bool _DebugON = false;
        /// <summary>
        /// Cleared by _killRagdoll on a head or torso hit and set again by _resetLevel; while false
        /// the rider gets no control and no pickup, trigger or scoring handling.
        /// </summary>
        protected bool _RagdollAlive = false;

        // RENDERING
        protected SnowboarderCam _ChaseCam;
        protected TextureFont _Font;
        protected SpriteBatch _SB;
        protected Matrix _SunView, _SunProjection;
        Effect _PixelEffect, _SplineEffect;
        PixelBatch _PB;
        SkyBox _Skybox;
        RenderTarget2D _SunRT;
        Texture2D _SunMap;
        /// <summary>
        /// Width and height of the square shadow depth target.
        /// </summary>
        int _SunBufferSize = 1024;
        Color _SunColor = new Color(255, 235, 235, 255);
        float _SunEnergy = 1.0f;
        Color _AmbientColor = new Color(35, 35, 35, 255);
        float _FogStart = 50.0f, _FogEnd = 100.0f;

        // LEVEL
        protected string _SceneFile, _RagFile, _HeadFile;
        protected float _BoardHue, _BoardSat, _BoardVal;
        protected BezierSpline2D _IntroSpline = null;
        protected Vector2 _IntroSplinePos = Vector2.Zero;
        protected float _IntroSplineRot = 0.0f;
        protected List<Catapult> _Catapults = new List<Catapult>();
        protected List<PixelSpriteNode> _Pickups = new List<PixelSpriteNode>();
        /// <summary>
        /// Index into _Pickups of the last rocket taken, or -1 since the last reset.
        /// </summary>
        protected int _GrabbedPickup = -1;
        protected SortedList<float, int> _PickupKeyframes = new SortedList<float, int>();
        List<PhyicalSpline> _Splines = new List<PhyicalSpline>();
        List<SpriteSpline> _RailSprites = new List<SpriteSpline>();
        /// <summary>
        /// _WorldSize holds half extents: the Box2D world spans center minus size to center plus
        /// size, so the defaults give -100 to 100 on each axis.
        /// </summary>
        Vector2 _WorldCenter = Vector2.Zero, _WorldSize = new Vector2(100.0f, 100.0f);

        // PHYSICS
        protected Box2DX.Dynamics.World _World = null;
        protected Ragdoll _Ragdoll = null;
        protected Vector2 _RagdollSpawnPos = Vector2.Zero;
        GamePhysicsContactListener _ContactListener = new GamePhysicsContactListener();
        /// <summary>
        /// Real time not yet spent on physics; below one step once sceneUpdate's loop ends.
        /// </summary>
        float _PhysicsElapsed;
        /// <summary>
        /// Fixed step of 0.01 s, 100 steps a second; _handleInAir also uses it as the step length.
        /// </summary>
        float _PhysicsUpdate = 1.0f / 100.0f;
        RagdollPose _RagdollPose;
        RagdollPose _RagdollPoseGoal;
        float _RocketTimer = 0.0f;
        float _PickupSpin = 0.0f;
        /// <summary>
        /// Reused each step to hold the distinct non-ground sensors the rider touched.
        /// </summary>
        List<object> _SensorsHit = new List<object>();

        // JUMPS AND SCORE
        protected float _RagdollCurrentTimer = 0.0f;
        protected int _RagdollJumpFlipCount = 0;
        protected float _StylePointsAccumulated = 0.0f;
        protected int _CurrentScore = 0, _DisplayScore = 0;
        protected float _DisplayScoreCountSpeed = 300.0f;
        /// <summary>
        /// Ground state after the previous step, compared with the new one to spot landings and
        /// takeoffs.
        /// </summary>
        bool _RagdollOnGround = false;
        /// <summary>
        /// Rotation in radians summed over the current jump; its sign follows the turn direction.
        /// </summary>
        float _RagdollAirRotation = 0.0f;
        /// <summary>
        /// Shorter airborne spells count as bumps and score nothing.
        /// </summary>
        const float _MinJumpAirtime = 0.5f;

        // SCREEN TEXT AND REPLAY TEXT
        protected int _MaxScreenTexts = 8;
        /// <summary>
        /// Fixed pool of _MaxScreenTexts slots; a slot is free while its Life is zero or less.
        /// </summary>
        protected ScreenText[] _ScreenTexts;
        protected SortedList<float, List<TextKeyframe>> _TextKeyframes = new SortedList<float, List<TextKeyframe>>();
        /// <summary>
        /// Texts shown since the last reset, as keyframes; cleared by _resetLevel.
        /// </summary>
        protected List<TextKeyframe> _addedText = new List<TextKeyframe>();
        protected TextKeyframe _StyleTextKey = null;

        // EFFECTS
        protected SnowParticleManager _ParticleManager;
        protected Cue _RagdollSlideCue, _RocketCue;
        protected Elnevo.Threading.ManagedThread _managedThread = new Elnevo.Threading.ManagedThread(3);

        /// <summary>
        /// The chase camera starts as the active camera, every text slot is filled up front so the
        /// update and draw loops can use each one without null checks, and messageRx is registered
        /// for input messages.
        /// </summary>
        public GameScene(Microsoft.Xna.Framework.Game game, InputDispatcher dispatch, float aspect)
            : base(game, dispatch, null, aspect)
        {
            _ChaseCam = new SnowboarderCam(null, aspect);
            _ChaseCam.Enabled = true;
            _Camera = _ChaseCam;

            _ScreenTexts = new ScreenText[_MaxScreenTexts];
            for (int i = 0; i < _MaxScreenTexts; i++)
                _ScreenTexts[i] = new ScreenText();

            BroadcastManager.registerReceiver(this, (int)MessageCategories.Input, messageRx);
        }

        /// <summary>
        /// Needs the graphics device, so effects, batches and the shadow target are made here;
        /// loadScene uses _PB and _ParticleManager, so it must run after this.
        /// </summary>
        protected override void LoadContent()
        {
            base.LoadContent();

            _PixelEffect = Game.Content.Load<Effect>("Effects/DotParticles");
            _SplineEffect = Game.Content.Load<Effect>("Effects/DirectionalShadow");

            _PB = new PixelBatch(_PixelEffect, GraphicsDevice.Viewport.Height);
            // SurfaceFormat.Single stores one float per texel, which holds the depth the shadow
            // pass writes.
            _SunRT = new RenderTarget2D(Game.GraphicsDevice, _SunBufferSize, _SunBufferSize, false, SurfaceFormat.Single, DepthFormat.Depth24);
            _Skybox = new SkyBox(Game, "Textures/skybox1_bg", "Textures/skybox1_clouds", 500.0f);

            _SB = new SpriteBatch(GraphicsDevice);
            _Font = new TextureFont("Content/Fonts/font_main.xml", GraphicsDevice, Content);

            _ParticleManager = new SnowParticleManager(this, GraphicsDevice.Viewport.Height);
            _ParticleManager.LoadContent(GraphicsDevice, Content);

            // The light direction feeds both the shading and buildSunMatrices.
            _BasicEffect.DirectionalLight0.Direction = Vector3.Normalize(new Vector3(-2, -4, -1));
            _BasicEffect.DirectionalLight0.DiffuseColor = _SunColor.ToVector3() * _SunEnergy;
        }

        #region scene loading

        /// <summary>
        /// The lists it fills are only emptied by unloadScene, so that must run between two loads.
        /// The XML is read in two passes: the world bounds first, then each direct child of the
        /// root builds its part.
        /// </summary>
        public virtual void loadScene(string sceneFile, string characterFile, string headFile, float boardHue, float boardSat, float boardVal)
        {
            _SceneFile = sceneFile;
            _RagFile = characterFile;
            _HeadFile = headFile;
            _BoardHue = boardHue;
            _BoardSat = boardSat;
            _BoardVal = boardVal;

            // Flags go back to a playing state before the new level is built.
            _OnTop = true;
            _Paused = false;
            _DebugON = false;
            _ChaseCam.Enabled = true;
            _IntroSpline = null;

            XmlDocument doc = new XmlDocument();
            // The path is _getScenePath() plus the given name, so subclasses can read from another
            // folder.
            doc.Load(FileFinder.getFullPathTo(_getScenePath() + sceneFile));
            XmlElement root = doc.DocumentElement;

            // The world is sized from the WorldLimits box, so it is found before anything is built.
            foreach (XmlElement e in root.GetElementsByTagName("AABB"))
            {
                if (e.GetAttribute("Type") == "WorldLimits")
                {
                    _WorldCenter = XmlValueParser.parseVector2(e, "Position");
                    _WorldSize = XmlValueParser.parseVector2(e, "Size");
                }
            }

            AABB worldAABB = new AABB();
            worldAABB.LowerBound.Set(_WorldCenter.X - _WorldSize.X, _WorldCenter.Y - _WorldSize.Y);
            worldAABB.UpperBound.Set(_WorldCenter.X + _WorldSize.X, _WorldCenter.Y + _WorldSize.Y);
            // The last argument lets resting bodies sleep in Box2D.
            _World = new Box2DX.Dynamics.World(worldAABB, new Vec2(0.0f, PhysicsConstants.Gravity), true);
            // The listener collects each step's contacts for _physicsStep to sort.
            _World.SetContactListener(_ContactListener);

            // Pixel and particle batches get the same bounds, with 100 as the depth extent.
            _PB.WorldLimits = new Vector3(_WorldSize, 100.0f);
            _PB.WorldCenter = new Vector3(_WorldCenter, 0.0f);
            _ParticleManager.WorldLimits = new Vector3(_WorldSize, 100.0f);
            _ParticleManager.WorldCenter = new Vector3(_WorldCenter, 0.0f);

            // Only direct children are read here; each recognised element name builds one object,
            // and other names are ignored.
            foreach (XmlElement e in root.ChildNodes)
            {
                if (e.Name == "Curve")
                {
                    string type = e.GetAttribute("Type");
                    // The intro camera curve has no physics; only its spline, offset and angle are
                    // stored.
                    if (type == "IntroCamera")
                    {
                        _IntroSpline = new BezierSpline2D(e);
                        _IntroSplinePos = XmlValueParser.parseVector2(e, "Position");
                        _IntroSplineRot = XmlValueParser.parseFloat(e, "Angle");
                    }
                    else if (type == "Rail")
                    {
                        // A rail collides like the ground but is drawn as a line of dots.
                        PhyicalSpline rail = new PhyicalSpline(Game, RootNode, this, Content, e, _World, 20, 0.1f, 1.0f, _SplineEffect, "Textures/snow_01", 10, 0.1f, false);
                        // With the metal material, the board on a rail sets onGround but not
                        // onSnow in _physicsStep, so it gets no slide sound, rumble or spray.
                        rail.Material = SplineMaterials.Metal;
                        _Splines.Add(rail);
                        _RailSprites.Add(new SpriteSpline(Game, RootNode, this, e, _PixelEffect, GraphicsDevice.Viewport.Height, 10.0f));
                    }
                    else
                    {
                        // 20 divisions: the edge chain's float loop fills its array exactly for it.
                        _Splines.Add(new PhyicalSpline(Game, RootNode, this, Content, e, _World, 20, 0.1f, 1.0f, _SplineEffect, "Textures/snow_01", 10, 0.1f, true));
                    }
                }
                else if (e.Name == "Spawn")
                {
                    // With several Spawn elements the last position stands.
                    _RagdollSpawnPos = XmlValueParser.parseVector2(e, "Position");
                }
                else if (e.Name == "AABB" && e.GetAttribute("Type") == "EndTrigger")
                {
                    PolygonDef box = new PolygonDef();
                    // Box2D's SetAsBox takes half widths, so Size acts as half extents here, like
                    // WorldLimits.
                    box.SetAsBox(XmlValueParser.parseVector2(e, "Size").X, XmlValueParser.parseVector2(e, "Size").Y);
                    // The string user data marks the end; both the rider's body and board can set
                    // it off.
                    _addSensor("EndTrigger", XmlValueParser.parseVector2(e, "Position"), box, PhysicsCategories.Trigger, PhysicsCategories.BoarderBody | PhysicsCategories.BoarderBoard);
                }
                else if (e.Name == "AABB" && e.GetAttribute("Type") == "Trigger")
                {
                    PolygonDef box = new PolygonDef();
                    box.SetAsBox(XmlValueParser.parseVector2(e, "Size").X, XmlValueParser.parseVector2(e, "Size").Y);
                    // Named triggers carry their Name and Id (0 when absent) as a pair, which
                    // _physicsStep hands to _onHitTrigger; only rider bodies set them off.
                    _addSensor(new KeyValuePair<string, int>(e.GetAttribute("Name"), XmlValueParser.parseInt(e, "Id", 0)), XmlValueParser.parseVector2(e, "Position"), box, PhysicsCategories.HitTrigger, PhysicsCategories.BoarderBody);
                }
                else if (e.Name == "Pickup")
                {
                    Vector2 pos = XmlValueParser.parseVector2(e, "Position");
                    PixelSpriteNode rocket = new PixelSpriteNode(RootNode, this, Content, "Content/Sprites/ROCKET.pixelsprite", pos, Vector3.Zero, new Vector2(1.5f, 1.5f), GraphicsDevice.Viewport.Height);
                    _Pickups.Add(rocket);
                    CircleDef circle = new CircleDef();
                    // Sensor radius 0.75 is half the sprite's 1.5 scale.
                    circle.Radius = 0.75f;
                    // The sprite node itself is the user data, so a hit can hide the matching
                    // sprite.
                    _addSensor(rocket, pos, circle, PhysicsCategories.PickupRocketBoost, PhysicsCategories.BoarderBody);
                }
                else if (e.Name == "Catapult")
                {
                    // Catapults build their own bodies from position and angle.
                    _Catapults.Add(new Catapult(_World, this, XmlValueParser.parseVector2(e, "Position"), XmlValueParser.parseFloat(e, "Angle")));
                }
            }

            RagdollSpriteDescription desc = new RagdollSpriteDescription(characterFile);
            _Ragdoll = new Ragdoll(Game, RootNode, this, Content, _World, _RagdollSpawnPos, 0.0f, desc, headFile, true);
            _Ragdoll.setBoardHSV(boardHue, boardSat, boardVal);
            // The camera and the shadow matrices follow the rider from here on.
            _ChaseCam.ChaseNode = _Ragdoll;
            // Current and goal poses start at the base pose; _controlRagdoll edits the goal each
            // step and eases the current pose toward it.
            _RagdollPose = _Ragdoll.BasePose.Clone();
            _RagdollPoseGoal = _Ragdoll.BasePose.Clone();

            // Both cues loop for the whole level; their volume follows the ride, and they are
            // paused whenever physics is.
            _RagdollSlideCue = SoundManager.getSound("Slide");
            _RocketCue = SoundManager.getSound("Rocket");
            _RagdollSlideCue.SetVariable("Volume", 0.0f);
            _RocketCue.SetVariable("Volume", 0.0f);
            _RagdollSlideCue.Play();
            _RocketCue.Play();

            // Places the rider and clears the run state, as on every restart.
            _resetLevel();
        }

        /// <summary>
        /// A body given only a sensor shape and no mass stays static in Box2D; sensors report
        /// overlap but push nothing. The category and mask bits limit which rider shapes can set it
        /// off.
        /// </summary>
        private void _addSensor(object userData, Vector2 pos, ShapeDef shapeDef, PhysicsCategories category, PhysicsCategories mask)
        {
            BodyDef bodyDef = new BodyDef();
            bodyDef.Position.Set(pos.X, pos.Y);
            // Contacts find what was touched through the body's user data.
            bodyDef.UserData = userData;
            shapeDef.IsSensor = true;
            shapeDef.Filter.CategoryBits = (ushort)category;
            shapeDef.Filter.MaskBits = (ushort)mask;
            _World.CreateBody(bodyDef).CreateShape(shapeDef);
        }

        /// <summary>
        /// Each part is guarded by a null check, so it can run before any load or twice in a row.
        /// </summary>
        public virtual void unloadScene()
        {
            if (_Ragdoll != null)
            {
                // Physics goes first, while the world still exists.
                _Ragdoll.destroyPhysics();
                _Ragdoll.removeSprites();
                _Ragdoll.Parent.removeChild(_Ragdoll);
                _Ragdoll = null;
            }
            // Clears the scene tree; the lists below are emptied to match.
            RootNode.removeAllChildren();
            _Splines.Clear();
            _RailSprites.Clear();
            _Pickups.Clear();
            _Catapults.Clear();

            if (_World != null)
            {
                // The world goes after the ragdoll has removed its own bodies from it.
                _World.Dispose();
                _World = null;
            }

            if (_RagdollSlideCue != null)
            {
                // Both cues are created together in loadScene, so the slide cue's presence stands
                // for both.
                SoundManager.Stop(_RagdollSlideCue);
                SoundManager.Stop(_RocketCue);
            }

            if (_ShowHideDebugMenuDelegate != null)
                _ShowHideDebugMenuDelegate(false, null);
        }

        protected virtual string _getScenePath()
        {
            return "Content/Scenes/";
        }

        /// <summary>
        /// Brings the rider back to the spawn point at angle 0 with the base pose and clears jump,
        /// rocket, pickup, text and keyframe state; subclasses extend it for restarts.
        /// </summary>
        protected virtual void _resetLevel()
        {
            _Ragdoll.reset(_World, _RagdollSpawnPos, 0.0f);

            _RagdollPose = _Ragdoll.BasePose.Clone();
            _Ragdoll.setGoalPose(_RagdollPose);
            // One update without a step places the sprites on the new bodies.
            _Ragdoll.update(_PhysicsUpdate);
            _RagdollAlive = true;

            _Ragdoll.clearKeyframes();
            _ChaseCam.clearKeyframes();
            _ChaseCam.InPlayback = false;

            _RagdollCurrentTimer = 0.0f;
            _RagdollJumpFlipCount = 0;
            _StylePointsAccumulated = 0.0f;
            _RagdollAirRotation = 0.0f;
            _RagdollOnGround = false;
            _RocketTimer = 0.0f;
            // Dropping leftover time keeps the first frame after a reset from stepping with time
            // from before it.
            _PhysicsElapsed = 0.0f;

            foreach (PixelSpriteNode pickup in _Pickups)
                pickup.Visible = true;
            _GrabbedPickup = -1;

            for (int i = 0; i < _MaxScreenTexts; i++)
                _ScreenTexts[i].Life = 0.0f;
            _addedText.Clear();

            // Restores the chase camera in case another camera was active.
            _Camera = _ChaseCam;
        }

        #endregion

        #region updating

        public override void sceneUpdate(GameTime gameTime)
        {
            // Real time is capped at 1/30 s, so a long stall costs at most four steps: 0.0333 s
            // plus a 0.009 s carry gives 4 steps of 0.01 s with 0.0023 left.
            float elapsed = Math.Min((float)gameTime.ElapsedRealTime.TotalSeconds, 1.0f / 30.0f);

            if (_allowPhysicsUpdate())
            {
                // At 60 fps, 0.0167 s gives one step with 0.0067 carried; the next frame has
                // 0.0234 and takes two steps.
                _PhysicsElapsed += elapsed;
                bool stepped = false;
                // Fixed steps; a remainder below one step carries into the next frame.
                while (_PhysicsElapsed >= _PhysicsUpdate)
                {
                    _physicsStep(_PhysicsUpdate);
                    _oncePerPhysicsUpdate(_PhysicsUpdate);
                    _PhysicsElapsed -= _PhysicsUpdate;
                    stepped = true;
                }
                // A frame too short for a step still reaches the hook, with no time passed.
                if (!stepped)
                    _oncePerPhysicsUpdate(0.0f);

                // Resumes both looped cues after a pause; checking the slide cue alone works
                // because both are paused and resumed together.
                if (_RagdollSlideCue.IsPaused)
                {
                    _RagdollSlideCue.Resume();
                    _RocketCue.Resume();
                }
            }
            else
            {
                // While physics is held, sound pauses and the subclass gets the capped real time
                // through _oncePerNoPhysicsUpdate.
                _RagdollSlideCue.Pause();
                _RocketCue.Pause();
                _oncePerNoPhysicsUpdate(elapsed);
            }

            // Texts fade and move in both branches, so they keep running during a pause.
            for (int i = 0; i < _MaxScreenTexts; i++)
                _ScreenTexts[i].update(elapsed);

            _oncePerFrame(elapsed);
        }

        /// <summary>
        /// One fixed step. Control comes first so its pose and forces act in this step; the
        /// listener is reset right before Step so its Count covers only this step's contacts;
        /// ragdoll and catapults update after the step to read the new body states.
        /// </summary>
        private void _physicsStep(float dt)
        {
            if (_RagdollAlive)
                _controlRagdoll(dt);

            _ContactListener.Reset();
            _World.Step(dt, 25, 25);
            _Ragdoll.update(dt);
            foreach (Catapult catapult in _Catapults)
                catapult.update(dt);
            _ParticleManager.update(dt);

            // One full spin per second: 2π times 0.01 s is about 0.063 rad a step.
            _PickupSpin = MathHelpers.normalizeAngle(_PickupSpin + MathHelper.TwoPi * dt);
            foreach (PixelSpriteNode pickup in _Pickups)
                pickup.FullRotation = new Vector3(0, _PickupSpin, 0);

            // Contacts of this step: the board on the ground, the rider's head or body on the
            // ground, and the sensors the rider entered.
            bool onGround = false, onSnow = false, kill = false, endHit = false;
            Vector2 groundPos = Vector2.Zero;
            _SensorsHit.Clear();
            for (int i = 0; i < _ContactListener.Count; i++)
            {
                ContactResult contact = _ContactListener.Contacts[i];
                // Contacts come in either shape order, so the pair is swapped to put the rider's
                // part first; pairs with no rider part at all are skipped.
                object rider = contact.Shape1.GetBody().GetUserData();
                object other = contact.Shape2.GetBody().GetUserData();
                if (!(rider is Ragdoll.BodyPart || rider is Snowboard))
                {
                    object swap = rider;
                    rider = other;
                    other = swap;
                }
                if (!(rider is Ragdoll.BodyPart || rider is Snowboard))
                    continue;

                if (other is PhyicalSpline)
                {
                    // Impact rumble scales with impulse: half of ImpactRumbleMaxHit gives 0.5,
                    // anything at or above it gives 1.
                    float hit = Math.Min(contact.NormalImpulse / PhysicsConstants.ImpactRumbleMaxHit, 1.0f);
                    _rumble(hit * PhysicsConstants.ImpactRumbleLeft, hit * PhysicsConstants.ImpactRumbleRight, PhysicsConstants.ImpactRumbleDecay);

                    // The board on a spline means ground, and groundPos keeps the last such point
                    // for the spray; head or torso on a spline crashes the rider, while other
                    // limbs do neither.
                    if (rider is Snowboard)
                    {
                        onGround = true;
                        onSnow |= ((PhyicalSpline)other).Material == SplineMaterials.Snow;
                        groundPos = Box2DHelpers.Vec2ToVector2(contact.Position);
                    }
                    else if (((Ragdoll.BodyPart)rider).BodyPartType == BodyPartType.BP_HEAD || ((Ragdoll.BodyPart)rider).BodyPartType == BodyPartType.BP_BODY)
                        kill = true;
                }
                else if (other is Catapult)
                    onGround |= rider is Snowboard;
                else if (other is string)
                    endHit = true;
                else if (other != null && !_SensorsHit.Contains(other))
                    _SensorsHit.Add(other);
            }

            // A crash found in this step stops control and event handling from here on; the ground
            // flag below is still stored.
            if (kill && _RagdollAlive)
                _killRagdoll();

            if (_RagdollAlive)
            {
                // A pickup counts once: hiding its sprite on the first touch makes later touches
                // fail the Visible test until _resetLevel shows it again.
                foreach (object sensor in _SensorsHit)
                {
                    if (sensor is PixelSpriteNode && ((PixelSpriteNode)sensor).Visible)
                    {
                        ((PixelSpriteNode)sensor).Visible = false;
                        // A new pickup restarts the rocket at full RocketDuration rather than
                        // adding to the time left.
                        _GrabbedPickup = _Pickups.IndexOf((PixelSpriteNode)sensor);
                        _RocketTimer = PhysicsConstants.RocketDuration;
                        _onHitRocket();
                    }
                    else if (sensor is KeyValuePair<string, int>)
                        _onHitTrigger(((KeyValuePair<string, int>)sensor).Key, ((KeyValuePair<string, int>)sensor).Value);
                }
                // The end trigger fires on every step the living rider overlaps it.
                if (endHit)
                    _onHitEndTrigger();

                // The ground and air state machine.
                if (onGround)
                {
                    // Each transition handler runs before the per-step hook of the same step, so
                    // the hooks see counters already reset or already counting.
                    if (!_RagdollOnGround)
                        _handleLanded();
                    _handleOnGround();
                }
                else
                {
                    if (_RagdollOnGround)
                        _handleTakeoff();
                    _handleInAir();
                }
            }
            _RagdollOnGround = onGround;

            // Sliding: the cue, the rumble and the spray follow the speed while the board is on
            // snow.
            float ride = (_RagdollAlive && onSnow) ? Math.Min(_Ragdoll.Velocity.Length() * PhysicsConstants.RidingRumbleVelFactor, 1.0f) : 0.0f;
            _RagdollSlideCue.SetVariable("Volume", ride * SoundManager.MasterVolume);
            _rumble(ride * PhysicsConstants.RidingRumbleLeft, ride * PhysicsConstants.RidingRumbleRight, PhysicsConstants.RidingRumbleDecay);
            if (Box2DX.Common.Math.Random(0.0f, 1.0f) < ride)
            {
                _ParticleManager.addParticle(1.0f, new Vector3(groundPos, Box2DX.Common.Math.Random(-0.3f, 0.3f)),
                    new Vector3(Box2DX.Common.Math.Random(-1.0f, 1.0f), Box2DX.Common.Math.Random(1.0f, 3.0f), Box2DX.Common.Math.Random(-1.0f, 1.0f)),
                    0.1f, Color.White);
            }

            // The rocket sound is either full or silent, scaled by the master volume.
            _RocketCue.SetVariable("Volume", (_RagdollAlive && _RocketTimer > 0.0f ? 1.0f : 0.0f) * SoundManager.MasterVolume);
        }

        /// <summary>
        /// The pad drives the rider's pose: BODY_LEFT bends or stretches the left (front) leg,
        /// BODY_RIGHT the right (back) leg, up stretching and down crouching; SLOWDOWN1/2 lean
        /// back onto the tail. RB fires a catapult the rider stands on.
        /// </summary>
        private void _controlRagdoll(float dt)
        {
            // The pad counts only while the scene owns the input; under a menu the rider stands.
            float slow = 0.0f, left = 0.0f, right = 0.0f;
            if (_OnTop)
            {
                slow = Math.Max(_InputDispatch.getInputStateFloatCurrent(_FirstPlayer, "SLOWDOWN1"), _InputDispatch.getInputStateFloatCurrent(_FirstPlayer, "SLOWDOWN2"));
                // SLOWDOWN pushes the left value down and the right one up before clipping: with
                // the triggers full and the sticks centred, left is -1 and right +1.
                left = MathHelpers.clipToLimits(_InputDispatch.getInputStateFloatCurrent(_FirstPlayer, "BODY_LEFT") - slow, -1.0f, 1.0f);
                right = MathHelpers.clipToLimits(_InputDispatch.getInputStateFloatCurrent(_FirstPlayer, "BODY_RIGHT") + slow, -1.0f, 1.0f);
            }

            // Crouching turns the thigh up to 60 degrees and the shin back 120 from the base pose,
            // within the joint limits; stretching straightens both. The right leg is the mirror.
            RagdollPose basePose = _Ragdoll.BasePose;
            // left -0.5 gives crouch 0.5: femur base +30 and calf base -60 degrees; left +1 gives
            // femur -20 and calf +20.
            float crouch = Math.Max(-left, 0.0f), stretch = Math.Max(left, 0.0f);
            _RagdollPoseGoal.setJointPose(BodyPartType.BP_FEMUR_L, basePose.getJointPoseValue(BodyPartType.BP_FEMUR_L) + 60.0f * crouch - 20.0f * stretch);
            _RagdollPoseGoal.setJointPose(BodyPartType.BP_CALF_L, basePose.getJointPoseValue(BodyPartType.BP_CALF_L) - 120.0f * crouch + 20.0f * stretch);
            crouch = Math.Max(-right, 0.0f);
            stretch = Math.Max(right, 0.0f);
            // Signs are mirrored for the right leg: right -1 gives femur base -60 and calf base
            // +120.
            _RagdollPoseGoal.setJointPose(BodyPartType.BP_FEMUR_R, basePose.getJointPoseValue(BodyPartType.BP_FEMUR_R) - 60.0f * crouch + 20.0f * stretch);
            _RagdollPoseGoal.setJointPose(BodyPartType.BP_CALF_R, basePose.getJointPoseValue(BodyPartType.BP_CALF_R) + 120.0f * crouch - 20.0f * stretch);

            // The chosen responsiveness sets how fast the pose follows the pad.
            float responsiveness = PhysicsConstants.PoseResponsivenessValues[(int)PhysicsConstants.PoseResponsiveness];
            // Source and output are the same pose, so _RagdollPose moves toward the goal in place
            // each step.
            RagdollPose.interpPose(ref _RagdollPose, ref _RagdollPoseGoal, responsiveness, ref _RagdollPose);
            _Ragdoll.setGoalPose(_RagdollPose);

            // Upright assist eases a slow, moderately tilted rider on the ground back upright;
            // faster turns (flips) are left alone.
            float angle = MathHelpers.normalizeAngleAllowNegative(_Ragdoll.Rotation);
            float omega = _Ragdoll.Omega;
            if (PhysicsConstants.UprightAssist && _RagdollOnGround && Math.Abs(angle) < PhysicsConstants.UprightMaxAngle && Math.Abs(omega) < PhysicsConstants.UprightMaxOmega)
            {
                // The target spin grows with tilt and points back to upright: at half of
                // UprightMaxAngle it is half of UprightMaxOmega, opposite in sign to the angle.
                // The linear velocity is passed back unchanged.
                float assistOmega = -angle / PhysicsConstants.UprightMaxAngle * PhysicsConstants.UprightMaxOmega;
                _Ragdoll.setBodyVelOmega(_Ragdoll.Velocity, omega + (assistOmega - omega) * responsiveness);
            }

            // The rocket pushes along the rider's facing, the x axis rotated by the body angle,
            // until RocketDuration worth of steps has run down.
            if (_RocketTimer > 0.0f)
            {
                _RocketTimer -= dt;
                _Ragdoll.addForce(MathHelpers.rotateVector(Vector2.UnitX, _Ragdoll.Rotation) * PhysicsConstants.RocketPower);
                _rumble(PhysicsConstants.RocketRumbleLeft, PhysicsConstants.RocketRumbleRight, PhysicsConstants.RocketRumbleDecay);
            }

            // RB is read as held, not pressed, so any ready catapult overlapping the rider
            // launches while RB is down.
            if (_OnTop && _InputDispatch.getInputStateBoolCurrent(_FirstPlayer, "RB"))
            {
                Vector2 pos = _Ragdoll.Position;
                foreach (Catapult catapult in _Catapults)
                {
                    if (catapult.ReadyToLaunch && catapult.overlapping(ref pos))
                        catapult.launch();
                }
            }
        }

        /// <summary>
        /// Raises the pad motors to at least the given strengths; a raised motor takes the
        /// group's decay.
        /// </summary>
        private void _rumble(float left, float right, float decay)
        {
            // A weaker request never lowers a motor already running stronger; the two sides are
            // compared separately.
            if (left > GameSettings.RumbleLeft)
            {
                GameSettings.RumbleLeft = left;
                GameSettings.RumbleLeftDecay = decay;
            }
            if (right > GameSettings.RumbleRight)
            {
                GameSettings.RumbleRight = right;
                GameSettings.RumbleRightDecay = decay;
            }
        }

        /// <summary>
        /// GameScene calls this before each update; physics and recording run only while it is
        /// true.
        /// </summary>
        protected virtual bool _allowPhysicsUpdate()
        {
            return !_Paused;
        }

        /// <summary>
        /// Called after each fixed step with its length, or once with 0 on a frame that stepped
        /// nothing.
        /// </summary>
        protected virtual void _oncePerPhysicsUpdate(float elapsed)
        {
        }

        /// <summary>
        /// Called on each frame physics is held, with the capped real time.
        /// </summary>
        protected virtual void _oncePerNoPhysicsUpdate(float elapsed)
        {
        }

        /// <summary>
        /// Called last in every sceneUpdate, paused or not.
        /// </summary>
        protected virtual void _oncePerFrame(float elapsed)
        {
        }

        /// <summary>
        /// Called on every living step on the ground, after any landing handling.
        /// </summary>
        protected virtual void _handleOnGround()
        {
        }

        /// <summary>
        /// Called once on the step the board leaves the ground, before _handleInAir.
        /// </summary>
        protected virtual void _handleTakeoff()
        {
        }

        /// <summary>
        /// Counts air time, turns (a flip is a full turn, rounded) and style: the rider's average
        /// joint bend away from the base pose, in degrees, per second in the air.
        /// </summary>
        protected virtual void _handleInAir()
        {
            // One step at a time: 50 airborne steps make the 0.5 s a scored jump needs.
            _RagdollCurrentTimer += _PhysicsUpdate;
            _RagdollAirRotation += _Ragdoll.Omega * _PhysicsUpdate;
            // Rounded, so 1.6π of turn counts as 1 flip (0.8) and 0.9π as none (0.45).
            _RagdollJumpFlipCount = (int)Math.Round(Math.Abs(_RagdollAirRotation) / MathHelper.TwoPi);
            RagdollPose basePose = _Ragdoll.BasePose;
            _StylePointsAccumulated += Math.Abs(_Ragdoll.poseCompare(ref basePose)) * _PhysicsUpdate;
        }

        /// <summary>
        /// Scores a landing after a real jump, then clears the jump counters.
        /// </summary>
        protected virtual void _handleLanded()
        {
            // Counters reset on every touchdown, so a bounce shorter than 0.5 s starts the next
            // jump from zero.
            if (_RagdollCurrentTimer >= _MinJumpAirtime)
                _handleJumpLanded(_RagdollCurrentTimer, _RagdollJumpFlipCount, _StylePointsAccumulated);

            _RagdollCurrentTimer = 0.0f;
            _RagdollJumpFlipCount = 0;
            _StylePointsAccumulated = 0.0f;
            _RagdollAirRotation = 0.0f;
        }

        /// <summary>
        /// A jump scores 100 a second of air, 150 a flip and its style points; the thresholds in
        /// PhysicsConstants pick the words shown.
        /// </summary>
        protected virtual void _handleJumpLanded(float airtime, int flips, float stylepoints)
        {
            // Example: 1.26 s, 1 flip and 40.7 style give 126 + 150 + 40 = 316; the casts
            // truncate.
            int points = (int)(airtime * 100.0f) + flips * 150 + (int)stylepoints;
            // The score rises even when no text slot is free; only the popup and its keyframe are
            // skipped.
            _CurrentScore += points;

            string text = "+" + points.ToString();
            Color color = Color.White;
            if (points >= PhysicsConstants.RagdollJumpGreatScoreThreshold)
            {
                text = "GREAT JUMP! " + text;
                color = Color.Yellow;
            }
            else if (points >= PhysicsConstants.RagdollJumpNiceScoreThreshold)
            {
                text = "NICE JUMP! " + text;
                color = Color.GreenYellow;
            }

            int newInd = _findOpenScreenText();
            if (newInd != -1)
            {
                // The text is also queued as a keyframe so replays show it.
                TextKeyframe newKey = new TextKeyframe();
                newKey._text = text;
                // Centred horizontally and 35% down the screen, drifting upward while growing,
                // with a life of 2.
                newKey._pos = new Vector2(GraphicsDevice.Viewport.Width * 0.5f, GraphicsDevice.Viewport.Height * 0.35f);
                newKey._vel = new Vector2(0.0f, GraphicsDevice.Viewport.Height * -0.1f);
                newKey._scale = new Vector2(3.0f, 3.0f);
                newKey._scaleVel = new Vector2(1.0f, 1.0f);
                newKey._life = 2.0f;
                newKey._color = color;

                _ScreenTexts[newInd].set(newKey._text, newKey._pos, newKey._scale, newKey._vel, newKey._scaleVel, newKey._life, newKey._color);
                _addedText.Add(newKey);
            }
        }

        /// <summary>
        /// Stops control and event handling and hands the body to Ragdoll.crash; the world keeps
        /// stepping.
        /// </summary>
        protected virtual void _killRagdoll()
        {
            _RagdollAlive = false;
            _Ragdoll.crash();
        }

        /// <summary>
        /// Called after the pickup is hidden and the rocket timer set.
        /// </summary>
        protected virtual void _onHitRocket()
        {
        }

        /// <summary>
        /// Receives the trigger's Name and Id; it can run on several steps while the rider stays
        /// inside.
        /// </summary>
        protected virtual void _onHitTrigger(string name, int id)
        {
        }

        /// <summary>
        /// Can run on many consecutive steps while the rider overlaps the end box.
        /// </summary>
        protected virtual void _onHitEndTrigger()
        {
        }

        /// <summary>
        /// _allowPhysicsUpdate reads this flag, so physics stops and the cues pause from the next
        /// update.
        /// </summary>
        protected virtual void _goPause()
        {
            _Paused = true;
        }

        /// <summary>
        /// Returns the first free slot, or -1 when all are showing; callers must check for -1.
        /// </summary>
        protected int _findOpenScreenText()
        {
            for (int i = 0; i < _MaxScreenTexts; i++)
            {
                if (_ScreenTexts[i].Life <= 0.0f)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// DEBUG toggles the debug state (MainGameScene freezes physics and frees the camera).
        /// Returns true when the message is used up.
        /// </summary>
        public virtual bool messageRx(Message msg)
        {
            // Ignored while disabled or with no level loaded.
            if (!Enabled || _World == null)
                return false;

            if (msg.MessageType == (int)MessageTypes.Input)
            {
                InputDispatcher.InputMessage inputMsg = (InputDispatcher.InputMessage)msg;
                // Acts on the press edge only (now down, before up), for the first player, while
                // the scene is on top, so holding DEBUG toggles once.
                if (inputMsg.Name == "DEBUG" && inputMsg.Player == _FirstPlayer && inputMsg.ValueBool && !inputMsg.OldValueBool && _OnTop)
                    _DebugON = !_DebugON;
            }

            return false;
        }

        #endregion

        #region drawing

        //output depth for shadows, then normal drawing
        public override void Draw(GameTime gameTime)
        {
            // Two passes: sprite depth from the sun into _SunRT, then the visible frame into the
            // target that was bound before.
            if (!Visible) return;

            // The current target is saved so the second pass can return to it.
            RenderTarget2D bbRT = (RenderTarget2D)Game.GraphicsDevice.GetRenderTarget(0);
            Game.GraphicsDevice.SetRenderTarget(0, _SunRT);

            GraphicsDevice.RenderState.AlphaBlendEnable = false;
            // Alpha testing at 40 drops nearly transparent texels, so a sprite's shadow follows
            // its outline rather than its quad.
            GraphicsDevice.RenderState.AlphaTestEnable = true;
            GraphicsDevice.RenderState.AlphaFunction = CompareFunction.Greater;
            GraphicsDevice.RenderState.ReferenceAlpha = 40;
            GraphicsDevice.RenderState.PointSpriteEnable = true;
            GraphicsDevice.RenderState.DepthBufferEnable = true;
            GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
            // White is the farthest depth, so texels no caster covers stay unshadowed.
            Game.GraphicsDevice.Clear(Color.White);

            // The sun matrices are rebuilt each frame around the rider, and the effect takes them
            // for the depth pass.
            buildSunMatrices();
            _BasicEffect.View = _SunView;
            _BasicEffect.Projection = _SunProjection;

            _PB.begin(GraphicsDevice, "LIGHTING_DEPTH", this, _BasicEffect);
            _drawSprites(true);
            _PB.end();

            Game.GraphicsDevice.SetRenderTarget(0, bbRT);
            Game.GraphicsDevice.Clear(Color.CornflowerBlue);

            _SunMap = _SunRT.GetTexture();
            // The splines get the light's combined view and projection with the depth map to
            // sample it for shadows.
            Matrix viewProjectionMatrix = _SunView * _SunProjection;
            foreach (PhyicalSpline spline in _Splines)
            {
                spline.LightViewProjection = viewProjectionMatrix;
                spline.ShadowMap = _SunMap;
            }

            GraphicsDevice.RenderState.PointSpriteEnable = false;
            GraphicsDevice.RenderState.AlphaBlendEnable = false;

            // The sky is drawn first with blending off, behind everything else.
            _Skybox.CameraPosition = _Camera.CameraPosition3;
            _Skybox.ViewProjection = _Camera.ViewMatrix * _Camera.ProjectionMatrix;
            _Skybox.Draw(GraphicsDevice);

            GraphicsDevice.RenderState.AlphaBlendEnable = true;

            // The scene tree draws the ground; the sprites then blend over it.
            base.Draw(gameTime);

            // Shaded pass: rails in view, then pickups, catapults and the rider.
            _PB.begin(GraphicsDevice, "SHADED", this, _BasicEffect);
            foreach (SpriteSpline rail in _RailSprites)
                if (rail.InView)
                    _PB.draw(rail);
            _drawSprites(false);
            _PB.end();

            // Particles come after the sprites, and the screen texts last, over the whole scene.
            _ParticleManager.draw(GraphicsDevice, _BasicEffect);

            _Font.begin();
            for (int i = 0; i < _MaxScreenTexts; i++)
                _ScreenTexts[i].drawMeCentered(_Font);
            _Font.end();
        }

        /// <summary>
        /// In the shadow pass, pickups that cast no shadow are skipped as well as hidden or
        /// out-of-view ones; catapults, every rider part and the board draw in both passes.
        /// </summary>
        private void _drawSprites(bool shadowPass)
        {
            foreach (PixelSpriteNode pickup in _Pickups)
                if (pickup.Visible && pickup.InView && (!shadowPass || pickup.CastShadows))
                    _PB.draw(pickup);
            foreach (Catapult catapult in _Catapults)
                catapult.draw(_PB);
            if (_Ragdoll != null)
            {
                // Every body part type below BP_SIZE is drawn, in enum order.
                for (int i = 0; i < (int)BodyPartType.BP_SIZE; ++i)
                    _PB.draw(_Ragdoll.pixelSpriteFor((BodyPartType)i));
                _PB.draw(_Ragdoll.BoardSprite);
            }
        }

        //this assumes directional light source!
        protected virtual void buildSunMatrices()
        {
            // The 40 by 40 shadow area follows the rider, 15 units back along the light.
            Vector3 lookAt = new Vector3(_ChaseCam.ChaseNode.Position, 0.0f) + _ChaseCam.LookOffset;
            // Needs ChaseNode set, which loadScene does.
            Vector3 lightDirection = _BasicEffect.DirectionalLight0.Direction;
            _SunView = Matrix.CreateLookAt(lookAt - lightDirection * 15.0f, lookAt, Vector3.Up);
            // Orthographic because the sun is treated as directional; with the eye 15 units back,
            // near 0.1 and far 100 take in casters from about 15 units before the target to 85
            // beyond it.
            _SunProjection = Matrix.CreateOrthographic(40.0f, 40.0f, 0.1f, 100.0f);
        }

        #endregion

        #region public accessors/modifiers

        //SnowScene stuff
        public Color AmbientColor { get { return _AmbientColor; } }
        public float FogStart { get { return _FogStart; } }
        public float FogEnd { get { return _FogEnd; } }

        /// <summary>
        /// The player index whose pad drives the rider and toggles debug.
        /// </summary>
        public virtual int FirstPlayer
        {
            get { return _FirstPlayer; }
            set { _FirstPlayer = value; }
        }

        /// <summary>
        /// Setters only; the scene calls the stored delegates but never hands them out.
        /// </summary>
        public ExitDelegate ExitDelegateFunction
        {
            set { _ExitDelegate = value; }
        }

        public ShowHideMenu ShowHideMenuFunction
        {
            set { _ShowHideMenuDelegate = value; }
        }

        public ShowHideDebugMenu ShowHideDebugMenuFunction
        {
            set { _ShowHideDebugMenuDelegate = value; }
        }

        #endregion
    }
}
