/*
 * A timed splash scene: a logo pixel sprite above an extruded ground spline, watched by a chase
 * camera that pulls back steadily. After five seconds, or on a fresh OK press by any of four
 * players, it starts an iris-out transition. Each draw renders shadow-casting sprites into a depth
 * map from the sun, then restores the previous target and draws the skybox, the scene and the
 * sprites, giving the spline the sun's view-projection and map for shadowing. initScene must run
 * after LoadContent, which loads the spline effect, and before Draw, which uses _BGSpline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elnevo.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Elnevo.Splines;

namespace Snowboarder
{
    class PrivaVikSplashScene : Elnevo.Scene.SceneView2D, SnowScene
    {
        private Effect _PixelEffect = null;
        private Effect _SplineEffect = null;

        private SnowboarderCam _ChaseCam = null;

        private ExtrudedSpline _BGSpline = null;

        public Color AmbientColor
        {
            get { return _AmbientColor; }
        }

        private float _SunEnergy = 1.0f;
        private RenderTarget2D _SunRT = null;
        private DepthStencilBuffer _SunDB = null;
        private Texture2D _SunMap = null;
        private Matrix _SunView;
        private Matrix _SunProjection;

        private Vector3 _SunAngles = Vector3.Zero;
        private Color _SunColor = Color.White;

        /// <summary>
        /// The sun shadow map is a square of this many texels per side.
        /// </summary>
        private int _SunBufferSize = 1024;

        private float _FogStart = 20.0f;
        public float FogStart
        {
            get { return _FogStart; }
        }
        private float _FogEnd = 50.0f;
        public float FogEnd
        {
            get { return _FogEnd; }
        }

        private SkyBox _Skybox = null;

        private Color _AmbientColor = new Color(30, 30, 30, 255);

        private Vector3 _WorldSize = new Vector3(300.0f, 300.0f, 300.0f);
        private Vector3 _WorldCenter = Vector3.Zero;

        private List<PixelSpriteNode> _Sprites = new List<PixelSpriteNode>();

        private float _TotalElapsed = 0.0f;
        /// <summary>
        /// Splash duration, in seconds.
        /// </summary>
        private const float _SplashLength = 5.0f;

        private PixelBatch _PB;

        public PrivaVikSplashScene(Game game, Elnevo.Input.InputDispatcher input, float aspect)
            : base(game, input, null, aspect)
        {
            _ChaseCam = new SnowboarderCam(null, aspect);
            _ChaseCam.LookOffset = Vector3.Zero;
            _ChaseCam.Enabled = true;
            _ChaseCam.CamDistance = 3.0f;

            // The camera chases an otherwise empty node in the root. buildSunMatrices also centres
            // the shadow view on this node.
            this.Camera = _ChaseCam;

            Elnevo.Scene.SceneNode2D tempChaseNode = new Elnevo.Scene.SceneNode2D(this.RootNode, this);
            _ChaseCam.ChaseNode = tempChaseNode;
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        protected override void LoadContent()
        {
            base.LoadContent();

            _PixelEffect = Game.Content.Load<Effect>("Effects/DotParticles");
            _SplineEffect = Game.Content.Load<Effect>("Effects/DirectionalShadow");

            _PB = new PixelBatch(_PixelEffect, GraphicsDevice.Viewport.Height);

            _SunRT = new RenderTarget2D(Game.GraphicsDevice, _SunBufferSize, _SunBufferSize, false, SurfaceFormat.Single, DepthFormat.Depth24Stencil8);
            _SunDB = new DepthStencilBuffer(Game.GraphicsDevice, _SunBufferSize, _SunBufferSize, DepthFormat.Depth24Stencil8);
        }

        public override void sceneUpdate(GameTime gameTime)
        {
            // Real elapsed time drives both the splash timer and the camera pull-back.
            float elapsed = (float)gameTime.ElapsedRealTime.TotalSeconds;
            float lastElapsed = _TotalElapsed;
            _TotalElapsed += elapsed;

            if (_TotalElapsed < _SplashLength)
            {
                for (int playerIndex = 0; playerIndex < 4; ++playerIndex)
                {
                    if (this.InputDispatch.getInputStateBoolCurrent(playerIndex, "OK")
                        && !this.InputDispatch.getInputStateBoolLast(playerIndex, "OK"))
                    {
                        // Jumping to twice the length lets the crossing test below fire in this
                        // same update. At 2 s, a press sets the total to 10, so lastElapsed (2) <
                        // 5 <= 10. If several players press in the same frame, the click plays
                        // once per press.
                        _TotalElapsed = _SplashLength * 2.0f;
                        Elnevo.Audio.SoundManager.Play("MenuClick");
                    }
                }
            }

            // Starting from the distance of 0 set in initScene, the camera recedes 6 units per
            // second, reaching 30 after five seconds.
            _ChaseCam.CamDistance = _ChaseCam.CamDistance + 6.0f * elapsed;

            // Only the update that crosses the threshold passes this test, so the transition
            // starts once. Every later update has lastElapsed at or past the length.
            if (lastElapsed < _SplashLength && _TotalElapsed >= _SplashLength)
            {
                Transitioner.goTransition(new TransitionEffect_IrisOut(), ((SnowboarderGame)Game).transitionSplashMenuOutDone);
            }
        }

        public override void Draw(GameTime gameTime)
        {
            if (!this.Visible)
                return;

            // The current render target and depth buffer are saved so they can be restored once
            // the sun pass is done.
            RenderTarget2D lastRT = (RenderTarget2D)Game.GraphicsDevice.GetRenderTarget(0);
            Game.GraphicsDevice.SetRenderTarget(0, _SunRT);
            DepthStencilBuffer lastDB = Game.GraphicsDevice.DepthStencilBuffer;
            Game.GraphicsDevice.DepthStencilBuffer = _SunDB;
            this.GraphicsDevice.RenderState.AlphaBlendEnable = false;
            // Only fragments with alpha of at least 40 are written, so nearly transparent texels
            // leave no depth in the map.
            this.GraphicsDevice.RenderState.AlphaTestEnable = true;
            this.GraphicsDevice.RenderState.AlphaFunction = CompareFunction.GreaterEqual;
            this.GraphicsDevice.RenderState.ReferenceAlpha = 40;
            this.GraphicsDevice.RenderState.PointSpriteEnable = true;
            this.GraphicsDevice.RenderState.DepthBufferEnable = true;
            this.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
            // Clearing to white makes texels that no sprite covers read as 1 in the single-channel
            // map.
            Game.GraphicsDevice.Clear(Color.White);

            buildSunMatrices();

            // The shared effect is switched to the sun's view and projection for the depth pass.
            this._BasicEffect.View = _SunView;
            this._BasicEffect.Projection = _SunProjection;

            _PB.begin(GraphicsDevice, "LIGHTING_DEPTH", this, _BasicEffect);
            foreach (var sprite in _Sprites)
            {
                // Only visible shadow casters go into the depth map, while the shaded pass below
                // draws every sprite.
                if (sprite.InView && sprite.CastShadows)
                    _PB.draw(sprite);
            }
            _PB.end();

            Game.GraphicsDevice.SetRenderTarget(0, lastRT);
            Game.GraphicsDevice.DepthStencilBuffer = lastDB;
            Game.GraphicsDevice.Clear(Color.WhiteSmoke);

            // The texture is read after the target has been swapped out, which is when its
            // contents are resolved.
            _SunMap = _SunRT.GetTexture();

            // XNA matrices use row vectors, so view comes first and projection second.
            Matrix lightViewProj = _SunView * _SunProjection;
            this._BGSpline.LightViewProjection = lightViewProj;
            this._BGSpline.ShadowMap = _SunMap;
            this.GraphicsDevice.RenderState.PointSpriteEnable = false;
            this.GraphicsDevice.RenderState.AlphaBlendEnable = false;
            this.GraphicsDevice.RenderState.AlphaTestEnable = true;
            this.GraphicsDevice.RenderState.AlphaFunction = CompareFunction.GreaterEqual;
            this.GraphicsDevice.RenderState.ReferenceAlpha = 40;

            if (_Skybox != null)
            {
                _Skybox.CameraPosition = _Camera.CameraPosition3;
                _Skybox.ViewProjection = _Camera.ViewMatrix * _Camera.ProjectionMatrix;

                _Skybox.Draw(GraphicsDevice);
            }

            this.GraphicsDevice.RenderState.PointSpriteEnable = false;
            this.GraphicsDevice.RenderState.AlphaBlendEnable = true;

            // Sprites are drawn after base.Draw, so they land over the scene's nodes with alpha
            // blending on.
            base.Draw(gameTime);

            _PB.begin(GraphicsDevice, "SHADED", this, _BasicEffect);
            foreach (var sprite in _Sprites)
            {
                _PB.draw(sprite);
            }
            _PB.end();
        }

        /// <summary>
        /// The sun's eye sits 15 units back along the light direction from the camera's target.
        /// With the direction set in initScene, (-0.41, -0.41, -0.82), that places the eye at
        /// roughly target + (6.1, 6.1, 12.2). The orthographic box is 60 by 60 units and 0.1 to 100
        /// deep.
        /// </summary>
        private void buildSunMatrices()
        {
            Vector3 target = new Vector3(_ChaseCam.ChaseNode.Position, 0.0f);
            target += _ChaseCam.LookOffset;
            Vector3 lightDirection = this._BasicEffect.DirectionalLight0.Direction;
            this._SunView = Matrix.CreateLookAt(target - lightDirection * 15.0f, target, Vector3.Up);
            this._SunProjection = Matrix.CreateOrthographic(60.0f, 60.0f, 0.1f, 100.0f);
        }

        public void initScene()
        {
            // The light points down, to the left and into the screen, and its diffuse color is
            // scaled by _SunEnergy.
            _BasicEffect.DirectionalLight0.Direction = Vector3.Normalize( new Vector3(-2.0f, -2.0f, -4.0f));
            _BasicEffect.DirectionalLight0.DiffuseColor = _SunColor.ToVector3() * _SunEnergy;

            // All six vectors lie on y = 0, so the ground curve is a straight horizontal line
            // across the splash.
            BezierSpline2D spline = new BezierSpline2D();
            spline.startModifying();
                spline.addSplinePoint(
                        new BezierSpline2D.SplinePoint(
                        new Vector2(-32.0f, 0.0f),
                        new Vector2(-30.0f, 0.0f),
                        new Vector2(-28.0f, 0.0f)));
                spline.addSplinePoint(
                    new BezierSpline2D.SplinePoint(
                        new Vector2(28.0f, 0.0f),
                        new Vector2(30.0f, 0.0f),
                        new Vector2(32.0f, 0.0f)));
            spline.endModifying(10);

            _BGSpline = new ExtrudedSpline(Game, this.RootNode, this, this.Content, 
                spline, _SplineEffect, "Textures/splash_ground", 10, 0.1f, true);
            // The ground is set 6 units below the logo at the origin.
            _BGSpline.Position = new Vector2(0.0f, -6.0f);

            PixelSpriteNode logo = new PixelSpriteNode(this.RootNode, this,
            Content, "Content/Sprites/PF-LOGO.pixelsprite", new Vector2(0.0f, 0.0f),
            Vector3.Zero, new Vector2(10.0f, 10.0f), GraphicsDevice.Viewport.Height);
            logo.BaseZ = 1.0f;
            _Sprites.Add(logo);

            // The distance starts at 0 and grows in sceneUpdate, so the view opens close in and
            // pulls back.
            _ChaseCam.CamYaw = -4.0f;
            _ChaseCam.CamPitch = -3.0f;
            _ChaseCam.CamDistance = 0.0f;
        }

        /// <summary>
        /// Removes the root's children and clears the references initScene created.
        /// </summary>
        public void unloadScene()
        {
            this.RootNode.removeAllChildren();
            _BGSpline = null;
            _Sprites.Clear();
        }
    }
}
