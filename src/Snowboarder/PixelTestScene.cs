/*
 * Tests shadow-mapped rendering in a 2D scene view. A chase camera follows an empty scene node,
 * and a Bezier spline is extruded into a snow ground piece. A directional sun light's depth is
 * rendered off-screen before the main draw. Each frame, sceneUpdate turns stick and trigger input
 * into camera yaw, pitch and distance. Draw then renders the sun depth pass, restores the device
 * and gives the spline the light view-projection and shadow map before drawing the scene normally.
 * A debug menu loaded in initScene edits ambient color and the sun's color, energy and direction
 * through debugMenuAction, and unloadScene clears the root's children and hides that menu.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Elnevo.Messaging;
using Elnevo.Splines;
using Elnevo.UI;
using Elnevo.Scene;
using Elnevo.Input;
using Elnevo.Utilities;

namespace Snowboarder
{
    /// <summary>
    /// Implements SnowScene so code holding only the scene, such as SnowParticleManager.draw, can
    /// cast to it and read AmbientColor, FogStart and FogEnd.
    /// </summary>
    class PixelTestScene : SceneView2D, SnowScene
    {
        // Effects
        private Effect _PixelEffect;
        private Effect _SplineEffect;

        // Elnevo test objects
        private PixelSpriteNode _Sprite;
        /// <summary>
        /// Also installed as the scene's Camera; the position of its ChaseNode is the point the sun
        /// aims at in buildSunMatrices.
        /// </summary>
        private SnowboarderCam _ChaseCam;
        private ExtrudedSpline _BGSpline;

        // Shadow mapping for the node content
        private RenderTarget2D _SunRT;
        /// <summary>
        /// Depth buffer swapped in during the shadow pass; it is created with the same 1024 square
        /// size as _SunRT so the two can be bound together.
        /// </summary>
        private DepthStencilBuffer _SunDB;
        /// <summary>
        /// Texture taken from _SunRT after each shadow pass and handed to the spline as its shadow
        /// map.
        /// </summary>
        private Texture2D _SunMap;
        /// <summary>
        /// Rebuilt on every Draw by buildSunMatrices from the current camera target and distance.
        /// </summary>
        private Matrix _SunView;
        private Matrix _SunProjection;

        /// <summary>
        /// Invoked by menu item 999 on OK; it is only ever set through ExitDelegateFunction.
        /// </summary>
        public delegate void ExitDelegate();
        private ExitDelegate _ExitDelegate;
        /// <summary>
        /// Called with true and the loaded menu in initScene and with false and null in
        /// unloadScene; both calls are skipped while it is null.
        /// </summary>
        public delegate void ShowHideDebugMenu(bool show, Menu menu);
        private ShowHideDebugMenu _ShowHideDebugMenu;

        // Sun lighting
        private Color _SunColor = new Color(200, 200, 200, 255);
        /// <summary>
        /// Multiplies _SunColor to give the light's diffuse color; with color 200 per channel
        /// (about 0.78) and energy 1.0, each diffuse channel is 0.78.
        /// </summary>
        private float _SunEnergy = 1.0f;
        private Vector3 _SunAngles = Vector3.Zero;

        /// <summary>
        /// Width and height in texels of the square shadow target and depth buffer; the sprite's
        /// depth draw also receives it.
        /// </summary>
        private int _SunBufferSize = 1024;

        // Scene settings
        private Color _AmbientColor = new Color(15, 15, 15, 255);
        private Vector3 _WorldSize = new Vector3(100, 100, 100);
        private Vector3 _WorldCenter = Vector3.Zero;

        // Fog settings
        private float _FogStart = 50.0f;
        /// <summary>
        /// Read through FogStart and FogEnd, which the particle manager sends to its shader each
        /// draw.
        /// </summary>
        private float _FogEnd = 100;

        // Sprite rotation/scale stuff
        private Vector3 _SpriteRot = Vector3.Zero;
        private Vector2 _SpriteSize = new Vector2(10, 10);

        // Sprite inputs
        private float _DepthScale = 1.0f;
        /// <summary>
        /// These two values are shown in menu items 500 and 501 by updateMenuValues.
        /// </summary>
        private float _SpriteSpecularPower = 25.0f;
        private float _SpriteSpecularIntensity = 1.0f;

        /// <summary>
        /// The aspect is passed both to the base view and to the chase camera, which starts with no
        /// parent and chases a fresh node under RootNode.
        /// </summary>
        public PixelTestScene(Microsoft.Xna.Framework.Game game, InputDispatcher input, float aspect)
            : base(game, input, null, aspect)
        {
            _ChaseCam = new SnowboarderCam(null, aspect );

            _ChaseCam.LookOffset = Vector3.Zero;
            _ChaseCam.Enabled = true;
            // Starting distance 3; the DEBUG_RESET_CAM input later resets it to 4.
            _ChaseCam.CamDistance = 3.0f;
            Camera = _ChaseCam;
            
            Elnevo.Scene.SceneNode2D testNode = new Elnevo.Scene.SceneNode2D(RootNode, this);
            _ChaseCam.ChaseNode = testNode;

            // Input broadcasts reach messageRx from here on.
            Elnevo.Messaging.BroadcastManager.registerReceiver(this, (int)MessageCategories.Input, messageRx);
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        protected override void LoadContent()
        {
            base.LoadContent();

            // initScene passes _SplineEffect to the extruded spline, so it needs this load to have
            // run first.
            _PixelEffect = Game.Content.Load<Effect>("Effects/DotParticles");
            _SplineEffect = Game.Content.Load<Effect>("Effects/DirectionalShadow");

            // SurfaceFormat.Single holds one float per texel, which the depth pass writes; 24-bit
            // depth gives the pass its own depth test.
            _SunRT = new RenderTarget2D(Game.GraphicsDevice, _SunBufferSize, _SunBufferSize, false, SurfaceFormat.Single, DepthFormat.Depth24);
            _SunDB = new DepthStencilBuffer(Game.GraphicsDevice, _SunBufferSize, _SunBufferSize, DepthFormat.Depth24);
        }

        public override void sceneUpdate(GameTime gameTime)
        {
            // Full stick deflection turns yaw 180 degrees per second, scaled by real elapsed time
            // so the rate does not depend on frame rate.
            _ChaseCam.CamYaw += _InputDispatch.getInputStateFloatCurrent(0, "A2_X") * 180.0f * (float)gameTime.ElapsedRealTime.TotalSeconds;
            _ChaseCam.CamPitch += _InputDispatch.getInputStateFloatCurrent(0, "A2_Y") * -90.0f * (float)gameTime.ElapsedRealTime.TotalSeconds;
            // Distance changes by LT minus RT at 5 units per second; for example LT fully pressed
            // for 0.5 s adds 2.5.
            _ChaseCam.CamDistance += (_InputDispatch.getInputStateFloatCurrent(0, "LT") - _InputDispatch.getInputStateFloatCurrent(0, "RT")) * 5.0f * (float)gameTime.ElapsedRealTime.TotalSeconds;

            // Clamps run after the input changes, keeping pitch within ±90 degrees and distance
            // within 0.1 to 25 whatever the input was.
            _ChaseCam.CamPitch = MathHelpers.clipToLimits(_ChaseCam.CamPitch, -90.0f, 90.0f);
            _ChaseCam.CamDistance = MathHelpers.clipToLimits(_ChaseCam.CamDistance, 0.1f, 25.0f);
        }

        /// <summary>
        /// Renders depth from the sun's point of view into the shadow texture,
        /// then draws the scene using that shadow texture.
        /// </summary>
        /// <param name="gameTime">time</param>
        public override void Draw(GameTime gameTime)
        {
            // An invisible scene skips both the shadow pass and the normal draw.
            if (!Visible)
                return;

            

            // SHADOW PASS ONE: RENDER TO SHADOW TEXTURE
            RenderTarget2D renderTarget = (RenderTarget2D)Game.GraphicsDevice.GetRenderTarget(0);
            // The current target is saved first so the main pass can draw to it again afterward.
            Game.GraphicsDevice.SetRenderTarget(0, _SunRT);
            // The device's depth buffer is likewise saved and swapped for the sun-sized one.
            DepthStencilBuffer db = Game.GraphicsDevice.DepthStencilBuffer;
            Game.GraphicsDevice.DepthStencilBuffer = _SunDB;
            // White clears every texel of the single-float target to 1.0 wherever nothing is
            // drawn.
            Game.GraphicsDevice.Clear(Color.White);

            // Build the view/projection matrices
            buildSunMatrices();

            // The shared BasicEffect temporarily carries the sun's view and projection for the
            // depth pass.
            _BasicEffect.View = _SunView;
            _BasicEffect.Projection = _SunProjection;

            GraphicsDevice.RenderState.AlphaBlendEnable = false;
            // Alpha testing drops texels with alpha 40 or less, so transparent parts of the sprite
            // leave no depth.
            GraphicsDevice.RenderState.AlphaTestEnable = true;
            GraphicsDevice.RenderState.AlphaFunction = CompareFunction.Greater;
            GraphicsDevice.RenderState.ReferenceAlpha = 40;

            GraphicsDevice.RenderState.PointSpriteEnable = true;

            GraphicsDevice.RenderState.DepthBufferEnable = true;
            GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
            

            if (_Sprite != null)
            {
                // The "LIGHTING_DEPTH" string and the buffer size go to the sprite's own draw for
                // this pass.
                _Sprite.drawNow(Game.GraphicsDevice, gameTime, _BasicEffect, _Camera.CameraView, "LIGHTING_DEPTH", _SunBufferSize);
            }

            
            // Set everything back like it was
            Game.GraphicsDevice.SetRenderTarget(0, renderTarget);
            // The saved target and depth buffer are restored before clearing, so the clear hits
            // the main target.
            Game.GraphicsDevice.DepthStencilBuffer = db;
            Game.GraphicsDevice.Clear(Color.CornflowerBlue);
            // The texture is taken only after _SunRT is unbound from slot 0.
            _SunMap = _SunRT.GetTexture();

            // Build the light transform
            Matrix lightViewProj = (_SunView * _SunProjection);

            // _BGSpline is created in initScene and nulled in unloadScene, so Draw relies on
            // initScene having run.
            _BGSpline.LightViewProjection = lightViewProj;
            _BGSpline.ShadowMap = _SunMap;

            base.Draw(gameTime);
        }



        /// <summary>
        /// Puts the sun 1.5 camera distances back along the light direction from the chased point,
        /// looking at it, with a square orthographic box 3.5 distances wide. With distance 3, the
        /// sun sits 4.5 units away and the box is 10.5 by 10.5, spanning depths 0.1 to 1000. The
        /// chased node's 2D position gets z 0 before LookOffset is added.
        /// </summary>
        private void buildSunMatrices()
        {
            Vector3 targetPoint = new Vector3(_ChaseCam.ChaseNode.Position, 0) + _ChaseCam.LookOffset;
            Vector3 sunDir = _BasicEffect.DirectionalLight0.Direction;
            _SunView = Matrix.CreateLookAt(targetPoint - sunDir * _ChaseCam.CamDistance * 1.5f,
                                        targetPoint, Vector3.Up);
            _SunProjection = Matrix.CreateOrthographic(_ChaseCam.CamDistance * 3.5f, _ChaseCam.CamDistance * 3.5f, 0.1f, 1000.0f);

        }

        /// <summary>
        /// Loads the debug menu, sets the sun, copies current values into the menu and builds the
        /// ground spline. Draw depends on the spline this creates.
        /// </summary>
        public void initScene()
        {
            // These navigation kinds are passed to the XML menu loader along with debugMenuAction
            // as the action callback.
            Menu.Navigation[] navPath = 
            {
                Menu.Navigation.OK, Menu.Navigation.Cancel, Menu.Navigation.Left, Menu.Navigation.Right 
            };
            Menu testMenu = XMLMenuLoader.loadFromXML("Content/Menus/SpriteViewer.menu", debugMenuAction, navPath, Content);
            if (_ShowHideDebugMenu != null)
            {
                _ShowHideDebugMenu(true, testMenu);
            }


            // Setup sun
            _BasicEffect.DirectionalLight0.Direction = Vector3.Normalize(new Vector3(-2, -2, -2));
            // The diffuse color starts pure white, leaving out _SunColor and _SunEnergy until menu
            // 11 or 12 changes.
            _BasicEffect.DirectionalLight0.DiffuseColor = Color.White.ToVector3();

            // Runs after the direction is set so menu 13 shows the normalized vector, about -0.577
            // on each axis.
            updateMenuValues(testMenu);





            // Four points, each given as three vectors, mirror each other about x = 0 between x =
            // -20 and 20, dipping to y = -1 near the middle.
            BezierSpline2D spline = new BezierSpline2D();
            spline.startModifying();
            spline.addSplinePoint(new BezierSpline2D.SplinePoint(new Vector2(-20, 5), new Vector2(-19, 5), new Vector2(-15, 4)));
            spline.addSplinePoint(new BezierSpline2D.SplinePoint(new Vector2(-12, 0), new Vector2( -9,  0), new Vector2(-6, -1)));
            spline.addSplinePoint(new BezierSpline2D.SplinePoint(new Vector2(  6, -1), new Vector2(  9,  0), new Vector2(12,  0)));
            spline.addSplinePoint(new BezierSpline2D.SplinePoint(new Vector2( 15,  4), new Vector2( 19,  5), new Vector2(20,  5)));
            spline.endModifying(10);
            _BGSpline = new ExtrudedSpline(Game, RootNode, this, Content, spline, _SplineEffect, "Textures/snow_01", 10, 0.1f, true);
            // The extruded spline node is shifted 5 units down from the origin.
            _BGSpline.Position = new Vector2(0.0f, -5.0f);
        }

        public void unloadScene()
        {
            RootNode.removeAllChildren();
            // Destroy any stuff loaded in the scene we created
            _Sprite = null;
            _BGSpline = null;

            if (_ShowHideDebugMenu != null)
            {
                _ShowHideDebugMenu(false, null);
            }
        }

        public bool messageRx(Message msg)
        {
            // A disabled scene ignores every message; all paths in this method return false.
            if (!Enabled)
            {
                return false;
            }
            if (msg.MessageType == (int)MessageTypes.Input)
            {
                Elnevo.Input.InputDispatcher.InputMessage imsg = (Elnevo.Input.InputDispatcher.InputMessage)msg;
                // The camera resets only while the input's bool value is true, restoring yaw 0,
                // pitch 0 and distance 4.
                if (imsg.Name == "DEBUG_RESET_CAM" && imsg.ValueBool == true)
                {
                    _ChaseCam.CamYaw = 0.0f;
                    _ChaseCam.CamPitch = 0.0f;
                    _ChaseCam.CamDistance = 4.0f;

                }
            }

            return false;
        }

        /// <summary>
        /// Each ID is cast to a specific menu type, and these IDs pair with the cases in
        /// debugMenuAction; the cast throws if an ID's item is another type.
        /// </summary>
        private void updateMenuValues(Menu m)
        {
            ((Menu_Color)m.findMenu(10)).Color = _AmbientColor;
            ((Menu_Color)m.findMenu(11)).Color = _SunColor;
            ((Menu_Value)m.findMenu(12)).Value = _SunEnergy;
            ((Menu_Vector3)m.findMenu(13)).Vector = _BasicEffect.DirectionalLight0.Direction;
            ((Menu_Value)m.findMenu(500)).Value = _SpriteSpecularPower;
            ((Menu_Value)m.findMenu(501)).Value = _SpriteSpecularIntensity;
        }

        /// <summary>
        /// Chooses a branch by menu ID. For IDs 11 and 12, the diffuse color is recomputed from
        /// both sun color and energy; color 200 per channel with energy 0.5 gives about 0.39 per
        /// channel.
        /// </summary>
        private void debugMenuAction(Menu m, Menu.Navigation nav, int player)
        {
            if (m.MenuID == 10)
            {
                Menu_Color col = (Menu_Color)m;
                _AmbientColor = col.Color;
            }
            else if (m.MenuID == 11)
            {
                Menu_Color col = (Menu_Color)m;
                _SunColor = col.Color;
                _BasicEffect.DirectionalLight0.DiffuseColor = _SunColor.ToVector3() * _SunEnergy;
            }
            else if (m.MenuID == 12)
            {
                Menu_Value col = (Menu_Value)m;
                _SunEnergy = col.Value;
                _BasicEffect.DirectionalLight0.DiffuseColor = _SunColor.ToVector3() * _SunEnergy;
            }
            
            else if (m.MenuID == 13)
            {
                Menu_Vector3 vec = (Menu_Vector3)m;
                // Normalizing makes a direction vector of any length give a unit light direction.
                _BasicEffect.DirectionalLight0.Direction = Vector3.Normalize(vec.Vector);
            }
            else if (m.MenuID == 502)
            {
                // The menu holds degrees, which are converted to radians per axis before reaching
                // the sprite.
                _SpriteRot = ((Menu_Vector3)m).Vector;
                if (_Sprite != null)
                {
                    _Sprite.FullRotation = new Vector3(MathHelper.ToRadians(_SpriteRot.X), MathHelper.ToRadians(_SpriteRot.Y), MathHelper.ToRadians(_SpriteRot.Z)); ;
                }
            }
            else if (m.MenuID == 503)
            {
                // Item 503 sits under the rotation vector menu; it zeroes the stored rotation,
                // that parent's shown vector and the sprite.
                _SpriteRot = Vector3.Zero;
                ((Menu_Vector3)m.ParentMenu).Vector = _SpriteRot;
                if (_Sprite != null)
                {
                    _Sprite.FullRotation = new Vector3(MathHelper.ToRadians(_SpriteRot.X), MathHelper.ToRadians(_SpriteRot.Y), MathHelper.ToRadians(_SpriteRot.Z)); ;
                }
            }
            else if (m.MenuID == 504)
            {
                _DepthScale = ((Menu_Value)m).Value;
            }
            else if (m.MenuID == 200)
            {
                // Do nothing
            }
            else if (m.MenuID == 999 && nav == Menu.Navigation.OK)
            {
                // OK only, as the poser's Exit: Cancel or Left here went on into the menu the exit
                // had emptied. Throws if ExitDelegateFunction was never set.
                _ExitDelegate();
            }
        }

        /// <summary>
        /// Read by SnowParticleManager.draw as the particle shader's ambient color.
        /// </summary>
        public Color AmbientColor
        {
            get { return _AmbientColor; }
        }

        public float FogStart
        {
            get { return _FogStart; }
        }
        public float FogEnd
        {
            get { return _FogEnd; }
        }

        /// <summary>
        /// Write-only; the menu's exit item calls whatever was set here.
        /// </summary>
        public ExitDelegate ExitDelegateFunction
       {
            set { _ExitDelegate = value; }
        }
        public ShowHideDebugMenu ShowHideDebugMenuFunction
        {
            set { _ShowHideDebugMenu = value; }
        }
    }
}
