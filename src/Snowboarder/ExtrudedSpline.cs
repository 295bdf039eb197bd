using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Elnevo.Scene;
using Elnevo.Splines;
using Elnevo.Graphics;
using Elnevo.Utilities;
using System.Xml;
using Microsoft.Xna.Framework.Content;

namespace Snowboarder
{
    /// <summary>
    /// Class to create a 3d mesh from a spline, usually used for
    /// player-controlled deformable terrain
    /// </summary>
    public class ExtrudedSpline : SceneNode2D
    {
        /// <summary>
        /// Replaced by the constructors; one segment per adjacent pair of points, so Points.Count -
        /// 1 segments.
        /// </summary>
        protected BezierSpline2D _Spline = new BezierSpline2D();

        private int _DivisionsPerSegment = 10;

        // how much to pad the estimation of normals.
        // essentially this decides the sample size for each normal.
        // lower = more local, higher = more regional
        private float _NormalPad = 0.01f;

        // visual offset from physics position (since we could for example offset
        // terrain to a z above 0 for tracks)
        private Vector3 _VisualOffset = Vector3.Zero;

        // the cutoff in (0,1) terms, for when normals at different
        // spline points are too far apart to blend up
        private float _NormalCutoff = 0.8f;

        // The half-width of the planar shape that extrudes out
        // to create the spline
        private float _StripHalfWidth = 4.0f;

        // How many strips to create (of width _StripHalfWidth) into the
        // z-depths, used to draw multiple spline layers
        private int _StripCountNegativeZ = 6;
        /// <summary>
        /// Copies are drawn for j from -_StripCountNegativeZ to _StripCountPositiveZ, one step
        /// being 2 * _StripHalfWidth. With 6 and 2 that is 9 copies, from z = -48 to z = 16.
        /// </summary>
        private int _StripCountPositiveZ = 2;

        // G.P.U. based
        // we use a plane, point it towards z = 0, translate it to the
        // z-depth value we require (x2) and have it blit across the whole line
        // (with the width we require).
        private VertexDeclaration _VertDecl;

        // Effect
        private Effect _Effect;

        // Texture
        private Texture2D _Texture;
        private Texture2D _TextureNM;

        // effect parameters
        private EffectParameter _effectWorldParameter;
        private EffectParameter _effectViewParameter;
        private EffectParameter _effectProjectionParameter;
        private EffectParameter _effectLightDirParameter;
        private EffectParameter _effectLightColorParameter;
        private EffectParameter _effectLightViewProjection;
        private EffectParameter _effectShadowMap;
        private EffectParameter _effectCameraPos;
        private EffectParameter _effectAmbientColor;
        private EffectParameter _effectFogStart;
        private EffectParameter _effectFogEnd;


        /// <summary>
        /// One box per segment, used in drawMe for culling; it must have Points.Count - 1 entries.
        /// </summary>
        private AABB2[] _AABBList = null;

        // vertex buffer
        private VertexBuffer _VertBuffer = null;

        // number of triangles
        private int _TriCount = 0;

        // World space matrix
        private Matrix _World;

        /// <summary>
        /// The world matrix is built on the first draw only, so later position or rotation changes
        /// do not move the mesh.
        /// </summary>
        private bool _WorldSet = false;

        public ExtrudedSpline(Microsoft.Xna.Framework.Game game, SceneNode2D parent, SceneView2D view, ContentManager content, XmlElement rootElem, Effect effect, String texture, int divisionsPerSegment, float normalPad, bool visible)
            : base(parent, view)
        {
            // Any element not named "Curve" leaves the node with no effect, buffer or segment
            // boxes, and drawing it would fail.
            if (rootElem.Name != "Curve")
                return;

            _Visible = visible;

            if (_Visible)
            {
                // Cloned so each strip can set its own world matrix and textures without changing
                // the shared effect.
                _Effect = effect.Clone(game.GraphicsDevice);

                // Store our texture and normal
                _Texture = content.Load<Texture2D>(texture);
                // The normal map must sit next to the diffuse texture under the same asset name
                // plus "_n".
                _TextureNM = content.Load<Texture2D>(texture + "_n");

                // bind some effect parameters
                EffectParameterCollection parameters = _Effect.Parameters;
                // Every named parameter must exist in the effect; drawMe and the light setters use
                // them without checking for null.
                _effectWorldParameter = parameters["World"];
                _effectViewParameter = parameters["View"];
                _effectProjectionParameter = parameters["Projection"];
                _effectLightDirParameter = parameters["LightDir"];
                _effectLightColorParameter = parameters["LightColor"];
                _effectLightViewProjection = parameters["LightViewProjection"];
                _effectShadowMap = parameters["ShadowTexture"];
                _effectCameraPos = parameters["CameraPosition"];
                _effectAmbientColor = parameters["AmbientColor"];
                _effectFogStart = parameters["FogStart"];
                _effectFogEnd = parameters["FogEnd"];

                // shaders
                EffectParameter shaderDecalMap = parameters["DiffuseTexture"];
                EffectParameter shaderNormalMap = parameters["NormalMapTexture"];

                shaderDecalMap.SetValue(_Texture);
                shaderNormalMap.SetValue(_TextureNM);
                _Effect.CurrentTechnique = _Effect.Techniques["BASIC"];
            }

            _DivisionsPerSegment = divisionsPerSegment;
            _NormalPad = normalPad;

            // Load and combine
            Position = XmlValueParser.parseVector2(rootElem, "Position");
            Rotation = XmlValueParser.parseFloat(rootElem, "Angle");

            _VisualOffset.X = XmlValueParser.parseFloat(rootElem, "OffsetX", 0.0f);
            // The Y offset defaults to 0.1, not 0, so by default the drawn surface sits slightly
            // above the physics curve.
            _VisualOffset.Y = XmlValueParser.parseFloat(rootElem, "OffsetY", 0.1f);
            _VisualOffset.Z = XmlValueParser.parseFloat(rootElem, "OffsetZ", 0.0f);

            _StripCountNegativeZ = XmlValueParser.parseInt(rootElem, "StripNegZ", _StripCountNegativeZ);
            _StripCountPositiveZ = XmlValueParser.parseInt(rootElem, "StripPosZ", _StripCountPositiveZ);
            _StripHalfWidth = XmlValueParser.parseFloat(rootElem, "StripHalfW", _StripHalfWidth);

            _Spline = new BezierSpline2D(rootElem);
            _AABB = _Spline.AABB;

            // A spline needs at least two points; with fewer the array size is zero or negative.
            _AABBList = new AABB2[_Spline.Points.Count - 1];
            for (int i = 0; i < _Spline.Points.Count - 1; i++)
            {
                // Boxes are moved into world space here, while the node's world position and
                // rotation are known.
                _AABBList[i] = _Spline.getSegmentAABB(i, divisionsPerSegment).translatedAABB(WorldPosition, WorldRotation);
            }

            if (_Visible)
            {
                // Create vertices based on input parameters
                generateVerts();
            }
        }

        public ExtrudedSpline(Microsoft.Xna.Framework.Game game, SceneNode2D parent, SceneView2D view, ContentManager content,
                   BezierSpline2D spline, Effect effect, String texture, int divisionsPerSegment, float normalPad, bool visible)
            : base(parent, view)
        {
            // Just copy in the spline to save time
            _Spline = spline;
            _Visible = visible;

            if (_Visible)
            {
                _Effect = effect.Clone(game.GraphicsDevice);

                // Store our texture and normal
                _Texture = content.Load<Texture2D>(texture);
                _TextureNM = content.Load<Texture2D>(texture + "_n");

                // bind some effect parameters
                EffectParameterCollection parameters = _Effect.Parameters;
                _effectWorldParameter = parameters["World"];
                _effectViewParameter = parameters["View"];
                _effectProjectionParameter = parameters["Projection"];
                _effectLightDirParameter = parameters["LightDir"];
                _effectLightColorParameter = parameters["LightColor"];
                _effectLightViewProjection = parameters["LightViewProjection"];
                _effectShadowMap = parameters["ShadowTexture"];
                _effectCameraPos = parameters["CameraPosition"];
                _effectAmbientColor = parameters["AmbientColor"];
                _effectFogStart = parameters["FogStart"];
                _effectFogEnd = parameters["FogEnd"];

                // shaders
                EffectParameter shaderDecalMap = parameters["DiffuseTexture"];
                EffectParameter shaderNormalMap = parameters["NormalMapTexture"];

                shaderDecalMap.SetValue(_Texture);
                // This constructor never selects the "BASIC" technique, so the clone keeps its own
                // current technique.
                shaderNormalMap.SetValue(_TextureNM);
            }

            _DivisionsPerSegment = divisionsPerSegment;
            _NormalPad = normalPad;

            // Load and combine
            Position = Vector2.Zero;
            Rotation = 0.0f;
            _VisualOffset = Vector3.Zero;
            _AABB = _Spline.AABB;

            _AABBList = new AABB2[_Spline.Points.Count - 1];
            for (int i = 0; i < _Spline.Points.Count - 1; i++)
            {
                // Boxes stay in spline space; the node is placed at the origin with no rotation,
                // so the two are the same.
                _AABBList[i] = _Spline.getSegmentAABB(i, divisionsPerSegment);
            }

            if (_Visible)
            {
                // Create vertices based on input parameters
                generateVerts();
            }
        }

        public override void drawMe(GraphicsDevice device, GameTime time, BasicEffect basicEffect, SceneCamera2D camera)
        {
            base.drawMe(device, time, basicEffect, camera);

            if (!_Visible)
                return;

            // The declaration is made on first draw because the constructor does not hold the
            // device.
            if (_VertDecl == null)
                _VertDecl = new VertexDeclaration(VertexPositionTextureNormalTangent.VertexElements);

            // Apply vertex declaration.
            device.VertexDeclaration = _VertDecl;

            device.Vertices[0].SetSource(_VertBuffer, 0, VertexPositionTextureNormalTangent.SizeInBytes);
            // Culling is turned off so both faces of the strips show; it is reset to
            // counter-clockwise afterwards, not to the earlier value.
            device.RenderState.CullMode = CullMode.None;

            _effectViewParameter.SetValue(basicEffect.View);
            _effectProjectionParameter.SetValue(basicEffect.Projection);

            // The view must be a SnowScene; any other view throws on this cast.
            _effectAmbientColor.SetValue(((SnowScene)_View).AmbientColor.ToVector3());
            _effectFogStart.SetValue(((SnowScene)_View).FogStart);
            _effectFogEnd.SetValue(((SnowScene)_View).FogEnd);

            _effectLightDirParameter.SetValue(basicEffect.DirectionalLight0.Direction);
            _effectLightColorParameter.SetValue(basicEffect.DirectionalLight0.DiffuseColor);
            _effectCameraPos.SetValue(new Vector4(_View.Camera.CameraPosition3, 1.0f));

            // Set world matrix
            if (!_WorldSet)
            {
                _WorldSet = true;

                _World = Matrix.CreateRotationZ(WorldRotation) * Matrix.CreateTranslation(new Vector3(WorldPosition, 0.0f) + _VisualOffset);
            }

            _Effect.Begin();
            _Effect.CurrentTechnique.Passes[0].Begin();

            BoundingBox bb = new BoundingBox();
            // Frustum from the camera's own matrices, used only to cull whole segments.
            BoundingFrustum frustum = new BoundingFrustum(camera.ViewMatrix * camera.ProjectionMatrix);

            for (int i = 0; i < _Spline.Points.Count - 1; i++) 
            {
                // Clip parent
                AABB2 aabb = _AABBList[i];

                // transform back from 2d back to 3d
                bb.Min = new Vector3(aabb.Min, -40.0f);
                // The flat box gets a fixed depth of -40 to 20 to span the strip copies; more
                // strips or wider ones can reach past it and be culled too early.
                bb.Max = new Vector3(aabb.Max, 20.0f);

                bool intersects;
                frustum.Intersects(ref bb, out intersects);

                if (intersects)
                {
                    for (int j = -_StripCountNegativeZ; j <= _StripCountPositiveZ; j++)
                    {
                        // Use world matrix to translate visibly by depth
                        Matrix world = _World;
                        // Only the Z translation changes, moving each copy back or forward from
                        // the visual offset in whole strip widths.
                        world.M43 += j * _StripHalfWidth * 2.0f;

                        // Set world matrix
                        _effectWorldParameter.SetValue(world);
                        // Parameters changed inside a pass need CommitChanges before the draw uses
                        // them.
                        _Effect.CommitChanges();

                        // draw the unique quad segment
                        device.DrawPrimitives(PrimitiveType.TriangleStrip, i * _DivisionsPerSegment * 4, _DivisionsPerSegment * 4);
                    }
                }
            }
            
            _Effect.CurrentTechnique.Passes[0].End();
            _Effect.End();

            device.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
        }

        public BezierSpline2D Spline
        {
            get { return _Spline; }
            set { _Spline = value; }
        }

        public Matrix LightViewProjection
        {
            // Invisible strips have no effect, so the value is dropped.
            set { if (_Visible) _effectLightViewProjection.SetValue(value); }
        }

        public Texture2D ShadowMap
        {
            set { if (_Visible)  _effectShadowMap.SetValue(value); }
        }

        private void generateVerts()
        {
            // How many samples will we take along the spline?
            int totalSamples = (_Spline.Points.Count) + ((_Spline.Points.Count - 1) * (_DivisionsPerSegment - 1));

            VertexPositionTextureNormalTangent[] verts = new VertexPositionTextureNormalTangent[totalSamples * 4];
            _VertBuffer = new VertexBuffer(_View.GraphicsDevice, new VertexDeclaration(VertexPositionTextureNormalTangent.VertexElements), totalSamples * 4, BufferUsage.None);
            // we sample at vertex level on the interstice of the specified division lines.
            // i.e if the curve had 10 divisions, we would sample at 0, 0.1, 0.2, ..., 1.0
            // and connect triangles accordingly.

            _TriCount = (totalSamples - 1) * 4;

            int vertexid = 0;
            Vector2 prevPoint = Vector2.Zero;
            Vector2 nextPoint;
            float lengthCovered = 0.0f;

            for (int i = 0; i < _Spline.Points.Count - 1; ++i)
            {
                for (int j = 0; j < _DivisionsPerSegment; ++j)
                {
                    // j stays below _DivisionsPerSegment, so ratio is in [0, 1); the end of the
                    // last segment is added after the loops.
                    float ratio = (float)j / (float)_DivisionsPerSegment;

                    nextPoint = _Spline.calculatePointOnSegment(i, ratio);

                    // The first sample has no previous one, so its length is zero and texture u
                    // starts at 0.
                    if (i == 0 && j == 0)
                        prevPoint = nextPoint;

                    // Normal generation has two parts
                    // The first is a "previous normal" ie
                    // a normal to the previous line segment, constructed
                    // from the line t - 0.01, t
                    // The second is a "normals normal", ie
                    // a normal to the previous normal, constructed
                    // from the line t, t + 0.01

                    // we take the previous normal to be the standard
                    // normal without anything in the way
                    Vector2 prevSample;
                    // The back sample falls into the previous segment at a segment start, and
                    // before t = 0 on the first segment.
                    if (j > 0)
                        prevSample = _Spline.calculatePointOnSegment(i, ratio - _NormalPad);
                    else if (i > 0)
                        prevSample = _Spline.calculatePointOnSegment(i - 1, 1 - _NormalPad);
                    else
                        prevSample = _Spline.calculatePointOnSegment(i, 0 - _NormalPad);

                    // the next normal to this visible line
                    Vector2 nextSample;
                    // Likewise the forward sample moves into the next segment at the last
                    // division, or past t = 1 on the final segment.
                    if (j < _DivisionsPerSegment - 1)
                        nextSample = _Spline.calculatePointOnSegment(i, ratio + _NormalPad);
                    else if (i < _Spline.Points.Count - 2)
                        nextSample = _Spline.calculatePointOnSegment(i + 1, _NormalPad);
                    else
                        nextSample = _Spline.calculatePointOnSegment(i, 1 + _NormalPad);

                    // Calculate normal to line
                    Vector2 vect_perp = nextSample - prevSample;

                    // find angle between prev and next normals
                    float angle = Vector2.Dot(Vector2.Normalize(nextPoint - prevSample), Vector2.Normalize(nextSample - nextPoint));

                    // The angle between these normals should be pretty small,
                    // but large values can occur during quick transitions
                    // between basically vertical and basically horizontal segments.
                    // In this case, we cheat and construct a normal between the
                    // previous vertex and the current one. This will produce a slimmer
                    // plane that will link the pieces together without producing
                    // ridiculous astigmatic blend patterns.
                    if (angle < _NormalCutoff)
                        vect_perp = nextPoint - prevSample;

                    // If the two samples coincide the length is zero and Normalize gives NaN.
                    vect_perp.Normalize();

                    Vector3[] normals = new Vector3[3];
                    normals[0] = new Vector3(vect_perp, 0.0f);
                    normals[1] = new Vector3(-vect_perp.Y, vect_perp.X, 0.0f);
                    // normals[0] runs along the curve, normals[1] is its perpendicular in the
                    // plane, and normals[2] is the Z axis.
                    normals[2] = Vector3.Cross(normals[0], normals[1]);

                    // Calculate tangent to line
                    Vector2 tan_perp = nextSample - prevSample;
                    if (angle < _NormalCutoff)
                    {
                        tan_perp = (
                                    nextSample - nextPoint
                                    );
                    }
                    tan_perp.Normalize();

                    Vector3[] tangents = new Vector3[3];
                    tangents[0] = new Vector3(tan_perp, 0.0f);
                    tangents[1] = new Vector3(-tan_perp.Y, tan_perp.X, 0.0f);
                    tangents[2] = Vector3.Cross(tangents[0], tangents[1]);

                    // For a texture, length is arc length traversal
                    float lengthOftex = (nextPoint - prevPoint).Length();
                    // Texture u grows by a sixth of the arc length, so one texture repeat covers 6
                    // units of curve.
                    lengthCovered += lengthOftex / 6.0f;

                    // generate verts
                    verts[vertexid * 4] = new VertexPositionTextureNormalTangent(
                                                                               new Vector3(nextPoint, _StripHalfWidth),
                                                                               new Vector2(lengthCovered, 1.0f),
                                                                               normals[1], normals[0], normals[2]);
                    verts[vertexid * 4 + 1] = new VertexPositionTextureNormalTangent(
                                                                               new Vector3(nextPoint, -_StripHalfWidth),
                                                                               new Vector2(lengthCovered, 0.0f),
                                                                               normals[1], normals[0], normals[2]);
                    verts[vertexid * 4 + 2] = new VertexPositionTextureNormalTangent(
                                                                            new Vector3(nextPoint, _StripHalfWidth),
                                                                               new Vector2(lengthCovered, 1.0f),
                                                                               tangents[1], tangents[0], tangents[2]);
                    verts[vertexid * 4 + 3] = new VertexPositionTextureNormalTangent(
                                                                               new Vector3(nextPoint, -_StripHalfWidth),
                                                                               new Vector2(lengthCovered, 0.0f),
                                                                               tangents[1], tangents[0], tangents[2]);
                    vertexid++;

                    prevPoint = nextPoint;
                }
            }

            // auto generate last point
            Vector2 end_point = _Spline.calculatePointOnSegment(_Spline.Points.Count - 2, 1);

            Vector2 end_below = _Spline.calculatePointOnSegment(_Spline.Points.Count - 2, System.Math.Max(0, 1.0f - _NormalPad));
            // The upper sample is clamped to t = 1, so the end direction comes from just the back
            // half of the pad.
            Vector2 end_above = _Spline.calculatePointOnSegment(_Spline.Points.Count - 2, System.Math.Min(1.0f + _NormalPad, 1.0f));

            Vector2 last_normal_perp = end_above - end_below;

            last_normal_perp.Normalize();

            Vector3[] last_normals = new Vector3[3];
            last_normals[0] = new Vector3(last_normal_perp, 0.0f);
            last_normals[1] = new Vector3(-last_normal_perp.Y, last_normal_perp.X, 0.0f);
            last_normals[2] = Vector3.Cross(last_normals[0], last_normals[1]);

            // The end sample uses a fixed Z of +/-3, not _StripHalfWidth, and the normal frame in
            // all four vertices.
            verts[vertexid * 4] = new VertexPositionTextureNormalTangent(
                                                                       new Vector3(end_point, 3),
                                                                       new Vector2(lengthCovered, 1.0f),
                                                                       last_normals[1], last_normals[0], last_normals[2]);
            verts[vertexid * 4 + 1] = new VertexPositionTextureNormalTangent(
                                                                       new Vector3(end_point, -3),
                                                                       new Vector2(lengthCovered, 0.0f),
                                                                       last_normals[1], last_normals[0], last_normals[2]);
            verts[vertexid * 4 + 2] = new VertexPositionTextureNormalTangent(
                                                                       new Vector3(end_point, 3),
                                                                       new Vector2(lengthCovered, 1.0f),
                                                                       last_normals[1], last_normals[0], last_normals[2]);
            verts[vertexid * 4 + 3] = new VertexPositionTextureNormalTangent(
                                                                       new Vector3(end_point, -3),
                                                                       new Vector2(lengthCovered, 0.0f),
                                                                       last_normals[1], last_normals[0], last_normals[2]);
        	
            // set vertex data
            _VertBuffer.SetData<VertexPositionTextureNormalTangent>(verts);
        }
    }
}
