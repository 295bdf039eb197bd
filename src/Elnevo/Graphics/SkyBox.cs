/*
 * Builds and draws a textured, barrel-shaped sky mesh that moves with the camera. The constructor
 * loads a shader and two textures through the game's content manager and fills the vertex and
 * index arrays once. ViewProjection and CameraPosition are write-only and are read only inside
 * Draw, so the owner sets them before each Draw call. Draw renders the same mesh twice in one
 * effect pass: first with the background texture, then with the cloud texture, each scrolled
 * horizontally by a different fraction of the camera's X position.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Elnevo.Utilities;

namespace Elnevo.Graphics
{
    // ------------------------------------------------------------------------
    /// <summary>
    /// A Skybox class for rendering simple skyboxes.
    /// </summary>
    public class SkyBox
    {
        // ------------------------------------------------------------------------
        // Protected Variables
        // ------------------------------------------------------------------------
        protected const int _Tesselation = 32;
        protected Texture2D _TexBG;
        protected Texture2D _TexClouds;
        protected Effect _Effect;
        /// <summary>
        /// Four vertices per column and (_Tesselation + 1) columns, so the default 32 segments give
        /// 33 × 4 = 132 vertices.
        /// </summary>
        protected VertexPositionTexture[] _Verts;
        /// <summary>
        /// Eighteen indices per segment, making six triangles that form three quads between one
        /// column and the next: 32 × 18 = 576.
        /// </summary>
        protected int[] _Indices;
        /// <summary>
        /// Created on the first Draw and reused on every later call.
        /// </summary>
        protected VertexDeclaration _VertDecl;
        protected Matrix _ViewProjection;
        /// <summary>
        /// Keeps the sky centred on the camera and also drives the texture scroll.
        /// </summary>
        protected Vector3 _CameraPos;
        // ------------------------------------------------------------------------
        // Constructor
        // ------------------------------------------------------------------------
        public SkyBox(Game g, string tex_bg, string tex_clouds, float size)
        {
            // Draw sets the effect parameters World, ViewProjection, TextureOffset and Texture by
            // name, so the loaded effect must expose all four.
            _Effect = g.Content.Load<Effect>("Effects/FlatTexture");
            _TexBG = g.Content.Load<Texture2D>(tex_bg);
            _TexClouds = g.Content.Load<Texture2D>(tex_clouds);

            _initVerts(size);
        }
        // ------------------------------------------------------------------------
        // Private initialization
        // ------------------------------------------------------------------------
        private void _initVerts(float size)
        {
            // The mesh radius is half of size, and every ring height below is a multiple of this
            // radius.
            float r = size * 0.5f;
            _Verts = new VertexPositionTexture[((_Tesselation + 1) * 4)];
            Vector2 cir_pos = new Vector2(0, -r);
            // There is one more column than there are segments. The last column (t = 1, a = 0)
            // lands on the same position as the first (t = 0, a = 2π) but gets u = 1 instead of 0,
            // so the texture wraps once without a shared seam vertex.
            for (int i = 0; i <= _Tesselation; ++i)
            {
                // calculate angle
                float t = (float)i / (float)_Tesselation;
                // The angle falls as t grows; for example, t = 0.25 gives a = 1.5π.
                float a = (1.0f - t) * (float)Math.PI * 2.0f;

                // generate points on circle
                Vector2 c = MathHelpers.rotateVector(cir_pos, a);

                // store verts in array
                _Verts[i * 4 + 0] = new VertexPositionTexture(new Vector3(c.X * 0.4f, r * 1.1f, c.Y * 0.4f), new Vector2(t, 0.0f));
                // Each column has four rings from top to bottom. A narrowed cap sits at 0.4 of the
                // radius and 1.1r high, the full-radius wall edges sit at ±0.75r, and a narrowed
                // bottom sits at −1.1r. Texture v runs 0, 0.2, 0.8, 1 down the column.
                _Verts[i * 4 + 1] = new VertexPositionTexture(new Vector3(c.X * 1.0f, r * 0.75f, c.Y * 1.0f), new Vector2(t, 0.2f));
                _Verts[i * 4 + 2] = new VertexPositionTexture(new Vector3(c.X * 1.0f, -r * 0.75f, c.Y * 1.0f), new Vector2(t, 0.8f));
                _Verts[i * 4 + 3] = new VertexPositionTexture(new Vector3(c.X * 0.4f, -r * 1.1f, c.Y * 0.4f), new Vector2(t, 1.0f));
            }

            // generate indices into array
            _Indices = new int[_Tesselation * 3 * 6];
            // Segment i joins column i (vertices 4i..4i+3) to column i+1 (4i+4..4i+7). For i = 31
            // this reaches vertex 131, the last one, which is why the loop stops before
            // _Tesselation.
            for (int i = 0; i < _Tesselation; ++i)
            {
                // The triangles, relative to 4i, are (0,1,4) and (4,1,5) for the top band, (1,2,5)
                // and (5,2,6) for the wall, and (2,3,6) and (6,3,7) for the bottom band.
                _Indices[i * 3 * 6 + 0] = (i * 4) + 0;
                _Indices[i * 3 * 6 + 1] = (i * 4) + 1;
                _Indices[i * 3 * 6 + 2] = (i * 4) + 4;
                _Indices[i * 3 * 6 + 3] = (i * 4) + 4;
                _Indices[i * 3 * 6 + 4] = (i * 4) + 1;
                _Indices[i * 3 * 6 + 5] = (i * 4) + 5;
                _Indices[i * 3 * 6 + 6] = (i * 4) + 1;
                _Indices[i * 3 * 6 + 7] = (i * 4) + 2;
                _Indices[i * 3 * 6 + 8] = (i * 4) + 5;
                _Indices[i * 3 * 6 + 9] = (i * 4) + 5;
                _Indices[i * 3 * 6 + 10] = (i * 4) + 2;
                _Indices[i * 3 * 6 + 11] = (i * 4) + 6;
                _Indices[i * 3 * 6 + 12] = (i * 4) + 2;
                _Indices[i * 3 * 6 + 13] = (i * 4) + 3;
                _Indices[i * 3 * 6 + 14] = (i * 4) + 6;
                _Indices[i * 3 * 6 + 15] = (i * 4) + 6;
                _Indices[i * 3 * 6 + 16] = (i * 4) + 3;
                _Indices[i * 3 * 6 + 17] = (i * 4) + 7;
            }
        }
        // ------------------------------------------------------------------------
        // Draw
        // ------------------------------------------------------------------------
        public void Draw(GraphicsDevice device)
        {
            // pass parameters to effect
            _Effect.Parameters["World"].SetValue(Matrix.CreateTranslation(_CameraPos));
            // The ViewProjection property must already have been set for this value to be
            // meaningful.
            _Effect.Parameters["ViewProjection"].SetValue(_ViewProjection);
            // Background scroll: a camera X of 1000 gives a u offset of −0.5.
            _Effect.Parameters["TextureOffset"].SetValue(new Vector2(-_CameraPos.X * 0.0005f, 0.0f));
            _Effect.Parameters["Texture"].SetValue(_TexBG);

            // create vertex declaration if we have not already
            if (_VertDecl == null)
            {
                _VertDecl = new VertexDeclaration(VertexPositionTexture.VertexElements);
            }
            // Assigned on every call, not only when created, so the device uses this declaration
            // even after other code has set a different one.
            device.VertexDeclaration = _VertDecl;

            // start effect
            _Effect.Begin();

            // Only the first pass of the current technique is used.
            _Effect.CurrentTechnique.Passes[0].Begin();

            // draw sky
            device.DrawUserIndexedPrimitives<VertexPositionTexture>(PrimitiveType.TriangleList, _Verts, 0, _Verts.Length, _Indices, 0, (_Tesselation * 2 * 3));

            // switch to cloud texture and offset, then draw again
            _Effect.Parameters["Texture"].SetValue(_TexClouds);
            // Clouds scroll twice as fast as the background. At camera X = 1000 the offset is
            // −1.0, which gives a parallax effect.
            _Effect.Parameters["TextureOffset"].SetValue(new Vector2(-_CameraPos.X * 0.001f, 0.0f));
            // Required because the parameters changed while the pass is active; without it, the
            // second draw would keep the background texture and offset.
            _Effect.CommitChanges();
            // Uses the same mesh and primitive count as the first draw: 32 × 2 × 3 = 192
            // triangles, which covers every entry of _Indices.
            device.DrawUserIndexedPrimitives<VertexPositionTexture>(PrimitiveType.TriangleList, _Verts, 0, _Verts.Length, _Indices, 0, (_Tesselation * 2 * 3));

            _Effect.CurrentTechnique.Passes[0].End();

            // end effect
            _Effect.End();
        }
        // ------------------------------------------------------------------------
        // Properties
        // ------------------------------------------------------------------------
        public Matrix ViewProjection
        {
            set { _ViewProjection = value; }
        }
        public Vector3 CameraPosition
        {
            set { _CameraPos = value; }
        }
    }
}
