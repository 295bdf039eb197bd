/*
 * Draws Box2DX physics debug geometry through an XNA BasicEffect as unlit, vertex-colored lines,
 * triangles and points in the z = 0 plane. Box2DDebugDraw handles the shape callbacks.
 * Box2DDebugDrawNode is a scene node that, on each visible draw, lazily creates the drawer and
 * opens the effect pass with its projection and view. It then attaches the drawer to the world for
 * a zero-length Step, during which the world issues its debug calls, and afterwards detaches it
 * and closes the pass. init must run before beginEffect, and every Draw method call must fall
 * between beginEffect and endEffect.
 */
using Box2DX.Collision;
using Box2DX.Common;
using Box2DX.Dynamics;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Elnevo.Scene;
using System;

namespace Elnevo.Graphics
{
    public class Box2DDebugDraw : Box2DX.Dynamics.DebugDraw
    {
        private GraphicsDevice _Device;
        private BasicEffect _Effect;
        private VertexDeclaration _VertDecl;

        /// <summary>
        /// Lighting is turned off and vertex colors are turned on, so the per-vertex colors built
        /// in each draw method appear unshaded. The declaration matches VertexPositionColor, which
        /// is the only vertex type these methods submit.
        /// </summary>
        public void init(GraphicsDevice gd)
        {
            _Device = gd;
            _Effect = new BasicEffect(gd);
            _Effect.LightingEnabled = false;
            _Effect.VertexColorEnabled = true;
            _VertDecl = new VertexDeclaration(VertexPositionColor.VertexElements);
        }

        /// <summary>
        /// World is identity because the vertices arrive already in physics-world coordinates. This
        /// opens the first pass of the first technique, so it must be paired with endEffect.
        /// </summary>
        public void beginEffect(Matrix proj, Matrix view)
        {
            _Device.VertexDeclaration = _VertDecl;
            _Effect.Projection = proj;
            _Effect.View = view;
            _Effect.World = Matrix.Identity;
            _Effect.Begin();
            _Effect.Techniques[0].Passes[0].Begin();
        }

        public void endEffect()
        {
            _Effect.Techniques[0].Passes[0].End();
            _Effect.End();
        }

        /// <summary>
        /// The first vertex is repeated at the end so the line strip closes the outline. A strip of
        /// n + 1 vertices holds n lines: a square gives 5 vertices and 4 edges. Alpha is forced to
        /// 1 whatever the input color.
        /// </summary>
        public override void DrawPolygon(Vec2[] vertices, int vertexCount, Box2DX.Dynamics.Color color)
        {
            VertexPositionColor[] vpl = new VertexPositionColor[vertexCount + 1];
            for (int i = 0; i < vertexCount + 1; ++i )
            {
                if (i < vertexCount)
                {
                    vpl[i].Position = new Vector3(vertices[i].X, vertices[i].Y, 0.0f);
                    vpl[i].Color = new Microsoft.Xna.Framework.Graphics.Color((new Vector4(color.R, color.G, color.B, 1.0f)));
                }
                else
                {
                    vpl[i].Position = new Vector3(vertices[0].X, vertices[0].Y, 0.0f);
                    vpl[i].Color = new Microsoft.Xna.Framework.Graphics.Color((new Vector4(color.R, color.G, color.B, 1.0f)));
                }
            }
            _Device.DrawUserPrimitives(PrimitiveType.LineStrip, vpl, 0, vertexCount);
        }

        public override void DrawSolidPolygon(Vec2[] vertices, int vertexCount, Box2DX.Dynamics.Color color)
        {
            // This cull mode is left set on the device after the call returns.
            _Device.RenderState.CullMode = CullMode.CullClockwiseFace;

            VertexPositionColor[] vpl = new VertexPositionColor[vertexCount];
            for (int i = 0; i < vertexCount; ++i)
            {
                vpl[i].Position = new Vector3(vertices[i].X, vertices[i].Y, 0.0f);
                vpl[i].Color = new Microsoft.Xna.Framework.Graphics.Color((new Vector4(color.R, color.G, color.B, 1.0f)));
            }
            // A fan over n vertices holds n - 2 triangles, so a pentagon is converted to a
            // 3-triangle list.
            _Device.DrawUserPrimitives(PrimitiveType.TriangleList, vpl.TriangleFanToList(vertexCount - 2), 0, vertexCount - 2);
        }

        public override void DrawCircle(Vec2 center, float radius, Box2DX.Dynamics.Color color)
        {
            // The circle is approximated by 24 segments at 15-degree steps, and element 24 copies
            // element 0 so the strip closes.
            VertexPositionColor[] vpl = new VertexPositionColor[25];
            for (int i = 0; i < 24; ++i )
            {
                float angle = ((float)i / 24.0f) * ((float)System.Math.PI * 2.0f);
                vpl[i].Position = new Vector3(center.X + ((float)System.Math.Cos(angle) * radius)
                    , center.Y + ((float)System.Math.Sin(angle) * radius), 0.0f);
                vpl[i].Color = new Microsoft.Xna.Framework.Graphics.Color((new Vector4(color.R, color.G, color.B, 1.0f)));
            }
            vpl[24] = vpl[0];
            _Device.DrawUserPrimitives(PrimitiveType.LineStrip, vpl, 0, 24);
        }

        public override void DrawSolidCircle(Vec2 center, float radius, Vec2 axis, Box2DX.Dynamics.Color color)
        {
            VertexPositionColor[] vpl = new VertexPositionColor[25];
            for (int i = 0; i < 24; ++i)
            {
                float angle = ((float)i / 24.0f) * ((float)System.Math.PI * 2.0f);
                vpl[i].Position = new Vector3(center.X + ((float)System.Math.Cos(angle) * radius)
                    , center.Y + ((float)System.Math.Sin(angle) * radius), 0.0f);
                vpl[i].Color = new Microsoft.Xna.Framework.Graphics.Color((new Vector4(color.R, color.G, color.B, 1.0f)));
            }
            vpl[24] = vpl[0];
            // Only the 24 distinct rim points count here, and a fan over 24 points holds 22
            // triangles.
            _Device.DrawUserPrimitives(PrimitiveType.TriangleList, vpl.TriangleFanToList(22), 0, 22);
        }
        public override void DrawSegment(Vec2 p1, Vec2 p2, Box2DX.Dynamics.Color color)
        {
            VertexPositionColor[] vpl = new VertexPositionColor[2];
            vpl[0] = new VertexPositionColor(
                new Vector3(p1.X, p1.Y, 0.0f), new Microsoft.Xna.Framework.Graphics.Color(new Vector4(color.R, color.G, color.B, 1.0f)));
            vpl[1] = new VertexPositionColor(
                new Vector3(p2.X, p2.Y, 0.0f), new Microsoft.Xna.Framework.Graphics.Color(new Vector4(color.R, color.G, color.B, 1.0f)));
            // The point size stays set on the device. The endpoints are drawn as points over the
            // line so they stand out.
            _Device.RenderState.PointSize = 2.0f;
            _Device.DrawUserPrimitives(PrimitiveType.LineList, vpl, 0, 1);
            _Device.DrawUserPrimitives(PrimitiveType.PointList, vpl, 0, 2);
        }
        /// <summary>
        /// Only the transform's position is marked, as a 3-pixel red point.
        /// </summary>
        public override void DrawXForm(XForm xf)
        {
            VertexPositionColor[] vpl = new VertexPositionColor[1];
            vpl[0] = new VertexPositionColor(new Vector3(xf.Position.X, xf.Position.Y, 0.0f)
                , Microsoft.Xna.Framework.Graphics.Color.Red);
            _Device.RenderState.PointSize = 3.0f;
            _Device.DrawUserPrimitives(PrimitiveType.PointList, vpl, 0, 1);
        }

    }

    /// <summary>
    /// Scene node that renders a physics world's shapes and joints as a debug overlay.
    /// </summary>
    public class Box2DDebugDrawNode : SceneNode2D
    {
        private World _World;
        private Box2DDebugDraw _DebugDraw;

        public Box2DDebugDrawNode(SceneNode2D parent, SceneView2D view, World world, AABB physicsLimits)
            : base(parent, view)
        {
            _World = world;
            // The physics limits are copied into the node's inherited _AABB, so the node's bounds
            // span the whole physics area.
            _AABB = new AABB2(new Vector2(physicsLimits.LowerBound.X, physicsLimits.LowerBound.Y)
                , new Vector2(physicsLimits.UpperBound.X, physicsLimits.UpperBound.Y));
        }

        public override void drawMe(GraphicsDevice device, GameTime time, BasicEffect basicEffect, SceneCamera2D camera)
        {
            base.drawMe(device, time, basicEffect, camera);

            if (!this.Visible)
                return;

            // The drawer is built on the first visible draw because this is the first point where
            // a GraphicsDevice is handed to the node.
            if (_DebugDraw == null)
            {
                _DebugDraw = new Box2DDebugDraw();
                _DebugDraw.init(device);
                _DebugDraw.Flags = Box2DX.Dynamics.DebugDraw.DrawFlags.Shape | Box2DX.Dynamics.DebugDraw.DrawFlags.Joint;
            }

            _DebugDraw.beginEffect(basicEffect.Projection, basicEffect.View);

            // The drawer is attached only for this Step and detached right after, so ordinary
            // simulation steps elsewhere issue no draw calls. The zero time step with 5 velocity
            // and 5 position iterations is there to trigger the debug output.
            _World.SetDebugDraw(_DebugDraw);
            _World.Step(0.0f, 5, 5);
            _World.SetDebugDraw(null);

            _DebugDraw.endEffect();
        }
    }
}
