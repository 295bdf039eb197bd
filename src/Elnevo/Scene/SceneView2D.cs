/*
 * Base for a 2D scene component. It owns a camera, a root scene node and a BasicEffect, and each
 * frame it runs the subclass's sceneUpdate before advancing the camera. When drawing, the cull
 * delegate first marks every node's InView against the camera view. The camera's view and
 * projection then go into the shared effect, and the root node is asked to draw the tree. With
 * DrawAABBs on, each node's world box is drawn in gray and the camera view in orange. LoadContent
 * must run before Draw or drawAABB, because it creates the effect and vertex declaration they use.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

using Elnevo.Input;
using Elnevo.Graphics;

namespace Elnevo.Scene
{
    public abstract class SceneView2D : Microsoft.Xna.Framework.DrawableGameComponent
    {
        /// <summary>
        /// Signature for a visibility pass that receives the active camera and the root of the
        /// tree; the default, defaultCullAABB, sets InView on every node.
        /// </summary>
        public delegate void VisibilityCullDelegate(SceneCamera2D cam, SceneNode2D root);

        protected InputDispatcher _InputDispatch;
        protected SceneCamera2D _Camera;
        protected SceneNode2D _RootNode;

        protected VisibilityCullDelegate _VisibilityCullDelegate;

        protected BasicEffect _BasicEffect;
        protected bool _DrawAABBs;

        protected VertexDeclaration _AABBVertDecl;
        /// <summary>
        /// Scratch buffer reused by drawAABB; it has five vertices because the strip returns to its
        /// first corner to close the box.
        /// </summary>
        protected VertexPositionColor[] _AABBVerts = new VertexPositionColor[5];

        public SceneView2D(Game game, InputDispatcher inputDispatch, SceneCamera2D defaultCamera, float aspect)
            : base(game)
        {
            _InputDispatch = inputDispatch;

            if (defaultCamera != null)
            {
                _Camera = defaultCamera;
            }
            else
            {
                // With no camera given, a default camera is built from the same input dispatcher
                // and the aspect ratio.
                _Camera = new SceneCamera2D_Default(inputDispatch, aspect);
            }

            // The root node has no parent and is tied to this view.
            _RootNode = new SceneNode2D(null, this);

            // Culling is on by default; a subclass that sets _VisibilityCullDelegate to null makes
            // Draw skip it.
            _VisibilityCullDelegate = defaultCullAABB;
        }

        protected override void LoadContent()
        {
            base.LoadContent();

            _BasicEffect = new BasicEffect(Game.GraphicsDevice);
            _BasicEffect.LightingEnabled = false;
            _BasicEffect.VertexColorEnabled = true;

            _AABBVertDecl = new VertexDeclaration(VertexPositionColor.VertexElements);
        }

        public override void Update(GameTime gameTime)
        {
            // XNA skipped a component disabled earlier in the same frame (the poser's exit unloads
            // its scene); MonoGame still updates it once.
            if (!Enabled) return;
            base.Update(gameTime);

            sceneUpdate(gameTime);

            if (_Camera != null)
            {
                // The camera advances by real elapsed seconds after the scene update, so
                // sceneUpdate sees the camera as it was left by the previous frame.
                _Camera.update((float)gameTime.ElapsedRealTime.TotalSeconds);
            }
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            if (_Camera != null)
            {
                // Culling runs before the tree is drawn so that InView is current for this frame.
                if (_VisibilityCullDelegate != null) { _VisibilityCullDelegate(_Camera, _RootNode); }
                _BasicEffect.View = _Camera.ViewMatrix;
                _BasicEffect.Projection = _Camera.ProjectionMatrix;
            }

            _RootNode.drawMe(Game.GraphicsDevice, gameTime, _BasicEffect, _Camera);

            if (_DrawAABBs)
            {
                drawAABBs(_RootNode, Game.GraphicsDevice, _BasicEffect);
                drawAABB(_Camera.CameraView, Color.Orange);
            }
        }

        public abstract void sceneUpdate(GameTime gameTime);

        public void drawAABB(AABB2 aabb, Color color)
        {
            Game.GraphicsDevice.VertexDeclaration = _AABBVertDecl;

            _BasicEffect.World = Matrix.Identity;
            _BasicEffect.Begin();
            _BasicEffect.CurrentTechnique.Passes[0].Begin();

            // Corners go Min, (Max.X, Min.Y), Max, (Min.X, Max.Y), then Min again; for Min (0,0)
            // and Max (2,1) that is (0,0),(2,0),(2,1),(0,1),(0,0), which makes four segments.
            _AABBVerts[0] = new VertexPositionColor(new Vector3(aabb.Min.X, aabb.Min.Y, 0), color);
            _AABBVerts[1] = new VertexPositionColor(new Vector3(aabb.Max.X, aabb.Min.Y, 0), color);
            _AABBVerts[2] = new VertexPositionColor(new Vector3(aabb.Max.X, aabb.Max.Y, 0), color);
            _AABBVerts[3] = new VertexPositionColor(new Vector3(aabb.Min.X, aabb.Max.Y, 0), color);
            _AABBVerts[4] = new VertexPositionColor(new Vector3(aabb.Min.X, aabb.Min.Y, 0), color);

            Game.GraphicsDevice.DrawUserPrimitives(PrimitiveType.LineStrip, _AABBVerts, 0, _AABBVerts.Length - 1);

            _BasicEffect.CurrentTechnique.Passes[0].End();
            _BasicEffect.End();
        }

        private void defaultCullAABB(SceneCamera2D cam, SceneNode2D node)
        {
            // Every node gets its own intersection test; a node outside the view does not stop its
            // children from being tested.
            node.InView = node.WorldAABB.intersects(cam.CameraView);

            for (int i = 0; i < node.Children.Count; i++)
            {
                defaultCullAABB(cam, node.Children[i]);
            }
        }

        private void drawAABBs(SceneNode2D node, GraphicsDevice device, BasicEffect effect)
        {
            AABB2 aabb = node.WorldAABB;
            drawAABB(aabb, Color.Gray);

            for (int i = 0; i < node.Children.Count; i++)
            {
                drawAABBs(node.Children[i], device, effect);
            }
        }

        public SceneCamera2D Camera
        {
            get { return _Camera; }
            set { _Camera = value; }
        }

        public InputDispatcher InputDispatch
        {
            get { return _InputDispatch; }
        }

        public SceneNode2D RootNode
        {
            get { return _RootNode; }
        }

        public bool DrawAABBs
        {
            get { return _DrawAABBs; }
            set { _DrawAABBs = value; }
        }

        public ContentManager Content
        {
            get { return Game.Content; }
        }



    }
}
