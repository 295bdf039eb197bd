/*
 * Turns an extruded spline into static ground for the physics world. The constructor creates one
 * body at the spline's position and rotation, then attaches a single open edge chain sampled along
 * the curve. Friction comes from the caller and restitution from a shared constant. The spline's
 * bounding box is copied into the inherited _AABB. Material is only stored and returned here.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Xml;
using Box2DX.Collision;
using Box2DX.Common;
using Box2DX.Dynamics;
using Elnevo.Physics;
using Elnevo.Graphics;
using Elnevo.Storage;
using Elnevo.Splines;
using Elnevo.Scene;
using Elnevo.Utilities;

namespace Snowboarder
{
    public class PhyicalSpline : ExtrudedSpline
    {
        private World _World;
        private SplineMaterials _Material;

        private List<Body> _Bodies = new List<Body>();

        public PhyicalSpline(Game game, SceneNode2D parent, SceneView2D view, ContentManager content, XmlElement rootElem, World world, int divisions, float thickness, float friction, Effect visualEffect, string texture, int visualDivisions, float normalPad, bool visible)
            : base(game, parent, view, content, rootElem, visualEffect, texture, visualDivisions, normalPad, visible)
        {
            _World = world;

            BodyDef bDef = new BodyDef();
            bDef.Position.Set(_Position.X, _Position.Y);
            bDef.Angle = _Rotation;
            bDef.UserData = this;

            Body body = _World.CreateBody(bDef);
            _Bodies.Add(body);

            EdgeChainDef eDef = new EdgeChainDef();

            // Each segment gives divisions samples and the chain ends with one extra point, so n
            // points make (n-1)*divisions+1 vertices. For example, 3 points with divisions 4 give
            // 3*4-3 = 9, which is 2 segments of 4 samples plus the end point.
            eDef.VertexCount = (_Spline.Points.Count) * divisions - (divisions - 1);
            eDef.Vertices = new Vec2[eDef.VertexCount];
            // Zero density and no mass computation leave the body with zero mass, so Box2D treats
            // it as static ground.
            eDef.Density = 0.0f;
            eDef.Friction = friction;
            eDef.Restitution = PhysicsConstants.GroundRestitution;
            eDef.IsALoop = false;
            // Ground with a full low-byte mask, so it collides with every category in bits 0 to 7.
            eDef.Filter.CategoryBits = (ushort)PhysicsCategories.Ground;
            eDef.Filter.MaskBits = 0xFF;

            int vertexCounter = 0;
            Vector2 point;
            // Segments are walked from the last back to the first, with f running from 1 down
            // toward 0. The chain therefore runs from the spline's end to its start.
            for (int i = _Spline.Points.Count - 2; i >= 0; --i)
            {
                // The loop stops before f reaches 0, so each segment contributes its far end and
                // interior samples but not its start point.
                for (float f = 1.0f; f > 0.0f; f -= 1.0f / divisions)
                {
                    point = _Spline.calculatePointOnSegment(i, f);
                    eDef.Vertices[vertexCounter++].Set(point.X, point.Y);
                }
            }

            // Segment 0 at f=0 is the spline's first point, which the loop never emits. It closes
            // the open chain and fills the last slot of the vertex array.
            Vector2 vec = _Spline.calculatePointOnSegment(0, 0.0f);
            eDef.Vertices[vertexCounter].Set(vec.X, vec.Y);

            body.CreateShape(eDef);

            _AABB = _Spline.AABB;
        }

        public SplineMaterials Material
        {
            get
            {
                return _Material;
            }
            set
            {
                _Material = value;
            }
        }
    }
}
