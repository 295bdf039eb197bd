/*
 * Animates a menu backdrop: a snowy extruded Bezier slope with tree sprites, a skybox and an
 * optional snowboarder ragdoll on a short physics edge, seen through a chase camera that slowly
 * sways. initScene must run before Draw, because it builds the spline that Draw feeds shadow
 * inputs to. loadRagdoll rebuilds the physics world and spawns a ragdoll, and unloadRagdoll and
 * unloadScene tear these down. Each update sways the camera with sine waves and steps physics in
 * fixed 1/100 s steps. Each draw renders sprite depth from the sun offscreen, then uses that map
 * for shadows in the normal pass.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Elnevo.Utilities;
using Elnevo.Input;
using Elnevo.Scene;
using Elnevo.Splines;
using Elnevo.Graphics;
using Elnevo.Physics;

namespace Snowboarder
{
    class MenuSplineScene : SceneView2D, SnowScene
    {
	//RENDERING
	Effect _PixelEffect, _SplineEffect;
	PixelBatch _PB;
	SnowboarderCam _ChaseCam;

	ExtrudedSpline _BGSpline;

	//PHYSICS
	Box2DX.Dynamics.World _World;
	Ragdoll _Ragdoll;
	RagdollPose _RagdollPoseBase = new RagdollPose();
	Box2DX.Dynamics.Body _GroundBody;
	/// <summary>
	/// Real time not yet consumed by physics steps; the remainder below one step carries over to
	/// the next frame.
	/// </summary>
	float _PhysicsElapsed;
	/// <summary>
	/// Fixed physics step of 0.01 s; sceneUpdate runs as many whole steps as the accumulated time
	/// allows.
	/// </summary>
	float _PhysicsUpdate = 1.0f / 100.0f;

	//shadows
	RenderTarget2D _SunRT;
	DepthStencilBuffer _SunDB;
	Texture2D _SunMap;
	Matrix _SunView, _SunProjection;

	//rendering
	Color _SunColor = new Color(255, 235, 235, 255);
	float _SunEnergy = 1.0f;
	Vector3 _SunAngles = Vector3.Zero;
	/// <summary>
	/// Width and height of the square sun depth target and its depth buffer.
	/// </summary>
	int _SunBufferSize = 1024;
	/// <summary>
	/// Read only through the FogStart and FogEnd properties.
	/// </summary>
	float _FogStart = 20.0f, _FogEnd = 50.0f;
	Color _AmbientColor = new Color(35, 35, 35, 255);

	Vector3 _WorldSize = new Vector3(100, 100, 100), _WorldCenter = Vector3.Zero;

	SkyBox _Skybox;

	/// <summary>
	/// Physics-space spawn point; the ground edge sits near y = -5.5 once the ground body's -5
	/// offset is added, so the ragdoll starts about 3.5 units above it.
	/// </summary>
	Vector2 _RagdollSpawnPos = new Vector2(-0.3f, -2.0f);

	List<PixelSpriteNode> _Sprites = new List<PixelSpriteNode>();

	float _TotalElapsed;

	/// <summary>
	/// The base values are set through the Cam properties; each update copies them into the Current
	/// fields before adding sway.
	/// </summary>
	float _CamBaseYaw = -10.0f, _CamBaseYawCurrent = -10.0f, _CamBasePitch = -5.0f, _CamBasePitchCurrent = -5.0f, _CamBaseDist = 6.0f, _CamBaseDistCurrent = 6.0f;
	/// <summary>
	/// Amplitudes of the sine sway added to yaw, pitch and distance.
	/// </summary>
	float _MaxYawVar = 5.0f, _MaxPitchVar = 2.5f, _MaxDistVar = 2.0f;

	/// <summary>
	/// Counts up after each ragdoll load; immobilizeSnowboard is called once, when it first reaches
	/// the duration.
	/// </summary>
	float _RagdollFreezeTimer = 0.0f, _RagdollFreezeDur = 3.0f;

	/// <summary>
	/// The chase camera follows a bare scene node under the root, and buildSunMatrices also centres
	/// the shadow view on that node.
	/// </summary>
	public MenuSplineScene(Microsoft.Xna.Framework.Game game, InputDispatcher input, float aspect)
	    : base(game, input, null, aspect)
	{
	    _ChaseCam = new SnowboarderCam(null, aspect);
	    //this doesn't look right with skis
	    _ChaseCam.LookOffset = Vector3.Zero;
	    _ChaseCam.Enabled = true;
	    _ChaseCam.CamDistance = 3.0f;
	    _ChaseCam.Responsiveness = 1.0f;
	    Camera = _ChaseCam;

	    SceneNode2D chaseNode = new SceneNode2D(RootNode, this);
	    _ChaseCam.ChaseNode = chaseNode;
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

	    _RagdollPoseBase.load(Elnevo.Utilities.FileFinder.getFullPathTo("Content/Ragdoll/POSE-BASE.pose"));

	    _PB = new PixelBatch(_PixelEffect, GraphicsDevice.Viewport.Height);
	    _SunRT = new RenderTarget2D(Game.GraphicsDevice, _SunBufferSize, _SunBufferSize, false, SurfaceFormat.Single, DepthFormat.Depth24);
	    _SunDB = new DepthStencilBuffer(Game.GraphicsDevice, _SunBufferSize, _SunBufferSize, DepthFormat.Depth24);

	    _Skybox = new SkyBox(Game, "Textures/skybox1_bg", "Textures/skybox1_clouds", 500.0f);
	}

	public override void sceneUpdate(GameTime gameTime)
	{
	    // Real elapsed time, capped at 1/30 s so that a stalled frame adds at most about 33 ms to
	    // the sway and to physics.
	    float dt = (float)gameTime.ElapsedRealTime.TotalSeconds;
	    dt = Math.Min(dt, 1.0f / 30.0f);
	    _TotalElapsed += dt;

	    _CamBaseYawCurrent = _CamBaseYaw;
	    _CamBasePitchCurrent = _CamBasePitch;
	    _CamBaseDistCurrent = _CamBaseDist;

	    // Example: at time 0, yaw is -10, pitch is -5 + 2.5 = -2.5 and distance is 6; the yaw wave
	    // repeats about every 31.4 s.
	    _ChaseCam.CamYaw = _CamBaseYawCurrent + (float)Math.Sin(_TotalElapsed * 0.2f) * _MaxYawVar;
	    _ChaseCam.CamPitch = _CamBasePitchCurrent + (float)Math.Cos(_TotalElapsed * 0.43f) * _MaxPitchVar;
	    _ChaseCam.CamDistance = _CamBaseDistCurrent + (float)Math.Sin(_TotalElapsed * 0.15f) * _MaxDistVar;

	    //physics
	    if (_Ragdoll != null)
	    {
		// Time accumulates only while a ragdoll exists.
		_PhysicsElapsed += dt;
		if (_RagdollFreezeTimer < _RagdollFreezeDur)
		{
		    _RagdollFreezeTimer += dt;
		    // This branch runs once per load, since the outer test stops further increments after
		    // the duration is reached.
		    if (_RagdollFreezeTimer >= _RagdollFreezeDur)
		    {
			//enable ragdoll physics
			_Ragdoll.immobilizeSnowboard();
		    }
		}
		if (_PhysicsElapsed <= _PhysicsUpdate * 5.0f)//5 iteration limit
		{
		    //do fixed-physics-step-with-interpolation-buffer thing
		    while (_PhysicsElapsed >= _PhysicsUpdate)
		    {
			// Example: 0.004 s left over plus a 0.0333 s frame gives 0.0373, so three 0.01 s steps
			// run and 0.0073 s carries over. Each step uses 25 velocity and 25 position
			// iterations.
			_World.Step(_PhysicsUpdate, 25, 25);
			_Ragdoll.update(_PhysicsUpdate);

			_PhysicsElapsed -= _PhysicsUpdate;
		    }
		}
		else
		{
		    // When too much time has built up, the backlog is dropped instead of stepped.
		    _PhysicsElapsed = 0.0f;
		}
		// The goal pose is set again each frame after stepping, so it takes effect in the next
		// frame's steps.
		_Ragdoll.setGoalPose(_RagdollPoseBase);
	    }
	}

	//output depth for shadows, then normal drawing
	public override void Draw(GameTime gameTime)
	{
	    if (!Visible) return;

	    // The current render target and depth buffer are saved so they can be restored once the
	    // shadow pass is done.
	    RenderTarget2D bbRT = (RenderTarget2D)Game.GraphicsDevice.GetRenderTarget(0);
	    Game.GraphicsDevice.SetRenderTarget(0, _SunRT);

	    DepthStencilBuffer bbDB = Game.GraphicsDevice.DepthStencilBuffer;
	    Game.GraphicsDevice.DepthStencilBuffer = _SunDB;

	    GraphicsDevice.RenderState.AlphaBlendEnable = false;
	    GraphicsDevice.RenderState.AlphaTestEnable = true;
	    GraphicsDevice.RenderState.AlphaFunction = CompareFunction.Greater;
	    GraphicsDevice.RenderState.ReferenceAlpha = 40;
	    GraphicsDevice.RenderState.PointSpriteEnable = true;
	    GraphicsDevice.RenderState.DepthBufferEnable = true;
	    GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
	    // Sets every texel of the single-channel target to 1 before any depth is written.
	    Game.GraphicsDevice.Clear(Color.White);

	    // Rebuilt each frame because the focus point follows the chase node.
	    buildSunMatrices();
	    _BasicEffect.View = _SunView;
	    _BasicEffect.Projection = _SunProjection;

	    // In the depth pass, only sprites that are in view and cast shadows are drawn, but every
	    // ragdoll part that exists is drawn.
	    _PB.begin(GraphicsDevice, "LIGHTING_DEPTH", this, _BasicEffect);
	    foreach (PixelSpriteNode node in _Sprites)
		if (node.InView && node.CastShadows)
		    _PB.draw(node);
	    if (_Ragdoll != null)
	    {
		for (int i = 0; i < (int)BodyPartType.BP_SIZE; ++i)
		{
		    PixelSpriteNode node = _Ragdoll.pixelSpriteFor((BodyPartType)i);
		    if (node != null) _PB.draw(node);
		    _PB.draw(_Ragdoll.BoardSprite);
		}
	    }
	    _PB.end();

	    // Unbinding the sun target here is what allows GetTexture below to read it.
	    Game.GraphicsDevice.SetRenderTarget(0, bbRT);
	    Game.GraphicsDevice.DepthStencilBuffer = bbDB;
	    Game.GraphicsDevice.Clear(Color.CornflowerBlue);

	    _SunMap = _SunRT.GetTexture();

	    Matrix viewProjectionMatrix = _SunView * _SunProjection;
	    // Gives the spline the light-space transform and the map it needs to test its pixels for
	    // shadow.
	    _BGSpline.LightViewProjection = viewProjectionMatrix;
	    _BGSpline.ShadowMap = _SunMap;

	    GraphicsDevice.RenderState.PointSpriteEnable = false;
	    GraphicsDevice.RenderState.AlphaBlendEnable = false;
	    GraphicsDevice.RenderState.AlphaTestEnable = true;
	    GraphicsDevice.RenderState.AlphaFunction = CompareFunction.Greater;
	    GraphicsDevice.RenderState.ReferenceAlpha = 40;

	    // The skybox is drawn before base.Draw so that the scene is drawn over it.
	    _Skybox.CameraPosition = _Camera.CameraPosition3;
	    _Skybox.ViewProjection = _Camera.ViewMatrix * _Camera.ProjectionMatrix;
	    _Skybox.Draw(GraphicsDevice);

	    GraphicsDevice.RenderState.PointSpriteEnable = false;
	    GraphicsDevice.RenderState.AlphaBlendEnable = true;

	    base.Draw(gameTime);

	    // The shaded pass draws every tree sprite, whatever its InView or CastShadows flags.
	    _PB.begin(GraphicsDevice, "SHADED", this, _BasicEffect);
	    foreach (PixelSpriteNode node in _Sprites)
		_PB.draw(node);
	    if (_Ragdoll != null)
	    {
		for (int i = 0; i < (int)BodyPartType.BP_SIZE; ++i)
		{
		    PixelSpriteNode node = _Ragdoll.pixelSpriteFor((BodyPartType)i);
		    if (node != null) _PB.draw(node);
		    _PB.draw(_Ragdoll.BoardSprite);
		}
	    }
	    _PB.end();
	}

	//this assumes directional light source!
	void buildSunMatrices()
	{
	    // Focus point: the chase node's position at z = 0, plus the camera look offset.
	    Vector3 lookAt = new Vector3(_ChaseCam.ChaseNode.Position, 0.0f) + _ChaseCam.LookOffset;
	    Vector3 lightDirection = _BasicEffect.DirectionalLight0.Direction;
	    // Example: the eye sits 15 units back along the light direction, and the orthographic box
	    // covers 40 by 40 units around the focus, from depth 0.1 to 100.
	    _SunView = Matrix.CreateLookAt(lookAt - lightDirection * 15.0f, lookAt, Vector3.Up);
	    _SunProjection = Matrix.CreateOrthographic(40.0f, 40.0f, 0.1f, 100.0f);
	}

	public void initScene()
	{
	    // buildSunMatrices uses this direction to place the shadow view.
	    _BasicEffect.DirectionalLight0.Direction = Vector3.Normalize(new Vector3(-2,-4,-1));
	    _BasicEffect.DirectionalLight0.DiffuseColor = _SunColor.ToVector3() * _SunEnergy;

	    //spline
	    BezierSpline2D spline = new BezierSpline2D();
	    // Points are added between startModifying and endModifying.
	    spline.startModifying();
	    spline.addSplinePoint(new BezierSpline2D.SplinePoint(new Vector2(-50.0f, 5), new Vector2(-48.0f, 5), new Vector2(-40.0f, 4)));
	    spline.addSplinePoint(new BezierSpline2D.SplinePoint(new Vector2(-12.0f, 0), new Vector2(-9.0f, 0), new Vector2(-6.0f, -1)));
	    spline.addSplinePoint(new BezierSpline2D.SplinePoint(new Vector2(6.0f, 0), new Vector2(9.0f, -1), new Vector2(12.0f, -2)));
	    spline.addSplinePoint(new BezierSpline2D.SplinePoint(new Vector2(40.0f, -4), new Vector2(48.0f, -5), new Vector2(50.0f, -5)));
	    // The four control points span -50 to 50 in x.
	    spline.endModifying(10);

	    _BGSpline = new ExtrudedSpline(Game, RootNode, this, Content, spline, _SplineEffect, "Textures/snow_01", 10, 0.1f, true);
	    // Offset by -5 in y, the same as the ground body, so the visible slope and the physics
	    // edge line up.
	    _BGSpline.Position = new Vector2(0.0f, -5.0f);

	    // The four trees share one sprite file and differ only in position, size and BaseZ.
	    PixelSpriteNode node = new PixelSpriteNode(RootNode, this, Content, "Content/Sprites/TREE-01.pixelsprite", new Vector2(-5.0f, -2.0f), Vector3.Zero, new Vector2(4.0f, 8.5f), GraphicsDevice.Viewport.Height);
	    node.BaseZ = -10;
	    _Sprites.Add(node);
	    node = new PixelSpriteNode(RootNode, this, Content, "Content/Sprites/TREE-01.pixelsprite", new Vector2(-8.0f, -1.5f), Vector3.Zero, new Vector2(4, 9), GraphicsDevice.Viewport.Height);
	    node.BaseZ = -5;
	    _Sprites.Add(node);
	    node = new PixelSpriteNode(RootNode, this, Content, "Content/Sprites/TREE-01.pixelsprite", new Vector2(7.0f, -3.0f), Vector3.Zero, new Vector2(2.5f, 8.0f), GraphicsDevice.Viewport.Height);
	    node.BaseZ = -8;
	    _Sprites.Add(node);
	    node = new PixelSpriteNode(RootNode, this, Content, "Content/Sprites/TREE-01.pixelsprite", new Vector2(12.0f, -3.4f), Vector3.Zero, new Vector2(2.15f, 8.2f), GraphicsDevice.Viewport.Height);
	    node.BaseZ = -12;
	    _Sprites.Add(node);

	    // Gives the scene a world even before any ragdoll is loaded; loadRagdoll disposes of it
	    // and builds a fresh one.
	    _createWorldAndGround();
	    _RagdollFreezeTimer = 0.0f;
	}

	void _createWorldAndGround()
	{
	    Box2DX.Collision.AABB worldAABB;
	    worldAABB = new Box2DX.Collision.AABB();
	    // The world's bounds are ±100 units on both axes.
	    worldAABB.LowerBound.Set(-100.0f, -100.0f);
	    worldAABB.UpperBound.Set(100.0f, 100.0f);
	    Box2DX.Common.Vec2 gravity = new Box2DX.Common.Vec2(0.0f, PhysicsConstants.Gravity);
	    _World = new Box2DX.Dynamics.World(worldAABB, gravity, true);
	    Box2DX.Dynamics.BodyDef groundBodyDef = new Box2DX.Dynamics.BodyDef();
	    groundBodyDef.Position.Set(0.0f, -5.0f);
	    groundBodyDef.Angle = 0.0f;
	    _GroundBody = _World.CreateBody(groundBodyDef);

	    Box2DX.Collision.EdgeChainDef edgeChainDef = new Box2DX.Collision.EdgeChainDef();
	    // A single edge from (9, -0.57) to (-9, -0.50) in body space, which is about y = -5.57 to
	    // -5.50 in world space.
	    edgeChainDef.VertexCount = 2;
	    edgeChainDef.Vertices = new Box2DX.Common.Vec2[edgeChainDef.VertexCount];
	    // With zero density the edge stays static.
	    edgeChainDef.Density = 0.0f;
	    edgeChainDef.Restitution = PhysicsConstants.GroundRestitution;
	    edgeChainDef.Friction = 1;
	    edgeChainDef.IsALoop = false;
	    // Ground collides with the eight lowest categories.
	    edgeChainDef.Filter.CategoryBits = (ushort)PhysicsCategories.Ground;
	    edgeChainDef.Filter.MaskBits = 0xFF;

	    edgeChainDef.Vertices[0].Set(9.0f, -0.57f);
	    edgeChainDef.Vertices[1].Set(-9.0f, -0.50f);

	    _GroundBody.CreateShape(edgeChainDef);
	}

	public void unloadScene()
	{
	    // The ragdoll's physics and sprites are removed before the root's children are cleared.
	    unloadRagdoll();
	    RootNode.removeAllChildren();
	    // initScene must run again before the next Draw, since Draw uses this spline.
	    _BGSpline = null;
	}

	public void loadRagdoll(string filename, string headFile)
	{
	    // This also disposes of the current world, so a new one is created next.
	    unloadRagdoll();

	    _createWorldAndGround();

	    // Both file names are resolved under Content/Ragdoll/.
	    RagdollSpriteDescription desc = new RagdollSpriteDescription("Content/Ragdoll/" + filename);
	    _Ragdoll = new Ragdoll(Game, RootNode, this, Content, _World, _RagdollSpawnPos, 0.0f, desc, "Content/Ragdoll/" + headFile, true);
	    // The freeze timer restarts, so the board is immobilized again three seconds after
	    // spawning.
	    _RagdollFreezeTimer = 0.0f;
	}

	public void setRagdollBoardColor(float hue, float sat, float val)
	{
	    if (_Ragdoll != null) _Ragdoll.setBoardHSV(hue, sat, val);
	}

	public Vector2 getRagdollBodyPartPos(BodyPartType bp)
	{
	    // Returns Vector2.Zero when no ragdoll is loaded.
	    if (_Ragdoll != null) return Box2DHelpers.Vec2ToVector2(_Ragdoll.getBodyPart(bp).PhysicsBody.GetPosition());
	    return Vector2.Zero;
	}

	public void unloadRagdoll()
	{
	    if (_Ragdoll != null)
	    {
		// The ragdoll's bodies are destroyed before the world that owns them is disposed below.
		_Ragdoll.destroyPhysics();
		_Ragdoll.removeSprites();
		_Ragdoll.Parent.removeChild(_Ragdoll);
		_Ragdoll = null;
	    }
	    if (_World != null)
	    {
		// The world is disposed even when no ragdoll exists, such as the one initScene created.
		_World.Dispose();
		_World = null;
	    }
	}

	//SnowScene stuff
	public Color AmbientColor { get { return _AmbientColor; } }
	public float FogStart { get { return _FogStart; } }
	public float FogEnd { get { return _FogEnd; } }

	/// <summary>
	/// These set the base angles and distance; the sway is added on top in sceneUpdate.
	/// </summary>
	public float CamYaw { get { return _CamBaseYaw; } set { _CamBaseYaw = value; } }
	public float CamPitch { get { return _CamBasePitch; } set { _CamBasePitch = value; } }
	public float CamDist { get { return _CamBaseDist; } set { _CamBaseDist = value; } }
	public Vector3 CamLookOffset { get { return _ChaseCam.LookOffset; } set { _ChaseCam.LookOffset = value; } }
	public float MaxYawVariance { get { return _MaxYawVar; } set { _MaxYawVar = value; } }
	public float MaxPitchVariance { get { return _MaxPitchVar; } set { _MaxPitchVar = value; } }
	public float MaxDistVariance { get { return _MaxDistVar; } set { _MaxDistVar = value; } }
    }

    /// <summary>
    /// Gathers Box2D contact callbacks into a preallocated array that Reset empties by zeroing
    /// Count.
    /// </summary>
    class TutorialPhysicsContactListener : Box2DX.Dynamics.ContactListener
    {
	public int Count;
	/// <summary>
	/// The array is sized from the static MaxContacts when each listener is constructed.
	/// </summary>
	public Box2DX.Dynamics.ContactResult[] Contacts = new Box2DX.Dynamics.ContactResult[MaxContacts];

	public TutorialPhysicsContactListener()
	{
	    // The entries are allocated once up front, so Add and Result only overwrite their fields.
	    for (int i = 0; i < MaxContacts; ++i)
	    {
		Contacts[i] = new Box2DX.Dynamics.ContactResult();
	    }
	}

	public void Reset()
	{
	    Count = 0;
	}

	public override void Add(Box2DX.Dynamics.ContactPoint point)
	{
	    // With MaxContacts at 512, at most 511 entries are kept; later callbacks are ignored until
	    // Reset.
	    if (Count >= MaxContacts - 1)
	    {
		return;
	    }
	    base.Add(point);

	    // Add and Result each append their own entry to the same array.
	    Contacts[Count].Normal = point.Normal;
	    Contacts[Count].Shape1 = point.Shape1;
	    Contacts[Count].Shape2 = point.Shape2;
	    Contacts[Count].Position = point.Position;
	    Contacts[Count].ID = point.ID;

	    Count++;
	}

	public override void Result(Box2DX.Dynamics.ContactResult point)
	{
	    if (Count >= MaxContacts - 1)
	    {
		return;
	    }
	    base.Result(point);

	    Contacts[Count].Normal = point.Normal;
	    Contacts[Count].NormalImpulse = point.NormalImpulse;
	    Contacts[Count].Position = point.Position;
	    Contacts[Count].Shape1 = point.Shape1;
	    Contacts[Count].Shape2 = point.Shape2;
	    Contacts[Count].TangentImpulse = point.TangentImpulse;
	    Count++;
	}

	public void RenderContacts(Microsoft.Xna.Framework.Graphics.GraphicsDevice device, Microsoft.Xna.Framework.Graphics.BasicEffect effect)
	{
	    if (Count == 0) return;

	    // Each contact gives two vertices: a yellow one at the point and a green one half a unit
	    // along the normal.
	    VertexPositionColor[] arr = new VertexPositionColor[Count * 2];
	    for (int i = 0; i < Count; ++i)
	    {
		arr[i * 2] = new VertexPositionColor(new Vector3(Box2DHelpers.Vec2ToVector2(Contacts[i].Position), 0.0f), Color.Yellow);
		arr[i * 2 + 1] = new VertexPositionColor(new Vector3(Box2DHelpers.Vec2ToVector2(Contacts[i].Position), 0.0f) + new Vector3(Box2DHelpers.Vec2ToVector2(Contacts[i].Normal), 0.0f) * 0.5f, Color.Green);
	    }

	    // An identity world transform is used, so view and projection come from the caller's
	    // effect.
	    effect.World = Microsoft.Xna.Framework.Matrix.Identity;
	    effect.Begin();
	    effect.CurrentTechnique.Passes[0].Begin();
	    // One line is drawn per stored contact, which is Count primitives.
	    device.DrawUserPrimitives(PrimitiveType.LineList, arr, 0, Count);
	    effect.CurrentTechnique.Passes[0].End();
	    effect.End();
	}

	public static int MaxContacts = 512;
    }
}
