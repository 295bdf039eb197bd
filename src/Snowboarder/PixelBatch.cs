/*
 * Batches point-sprite vertices by texture and draws them with one shaded effect. A frame must
 * call begin first, then any number of draw calls, then end. begin resets every batch, sets render
 * state and pushes camera, light and fog values into the effect. Each draw call copies a sprite's
 * or spline's world-space vertices onto the end of the batch for its texture. end draws each
 * non-empty batch as a point list, in chunks when it is large, and drops textures that received no
 * vertices.
 */
using System;
using System.Collections.Generic;
#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
#endregion
namespace Snowboarder
{
    public class PixelBatch
    {
        /// <summary>
        /// Vertex buffer for one texture. Count is how many leading entries of Verts are filled
        /// this frame, and the array is reused across frames rather than reallocated.
        /// </summary>
        private class BatchedVerts
        {
            public int Count = 0;
            public VertPosUV4UV4ColNorm[] Verts = new VertPosUV4UV4ColNorm[MAX_VERTS];
        }
        /// <summary>
        /// MAX_VERTS is the most vertices one texture can hold per frame, and any extra vertices
        /// are dropped by draw. MAX_DRAW is the most vertices passed to a single DrawUserPrimitives
        /// call in end.
        /// </summary>
        static int MAX_VERTS = 100000;
        static int MAX_DRAW = 5000;
        protected GraphicsDevice _Device;
        protected Effect _Effect;
        protected Texture2D _ParticleTexture;
        private Dictionary<Texture2D, BatchedVerts> _BatchedVerts = new Dictionary<Texture2D, BatchedVerts>();
        /// <summary>
        /// end fills this list while it enumerates _BatchedVerts and removes the entries
        /// afterwards, because a Dictionary cannot be changed during enumeration.
        /// </summary>
        private List<Texture2D> _ToRemove=new List<Texture2D>();
        private EffectParameter _effectWorldParameter;
        private EffectParameter _effectViewParameter;
        private EffectParameter _effectProjectionParameter;
        private EffectParameter _effectViewportHeightParameter;
        private EffectParameter _effectLightDirParameter;
        private EffectParameter _effectLightColorParameter;
        private EffectParameter _effectLightViewProjection;
        private EffectParameter _effectShadowMap;
        private EffectParameter _effectCameraPos;
        private EffectParameter _effectAmbientColor;
        private EffectParameter _effectFogStart;
        private EffectParameter _effectFogEnd;
        private EffectParameter _effectWorldLimits;
        private EffectParameter _effectWorldCenter;

        private VertexDeclaration _VertDecl;
        protected float _ViewportHeight=720.0f;

        public PixelBatch(Effect effect,float viewportHeight)
        {
            // Works on a cloned effect, so the techniques and parameters set here do not change
            // the Effect instance passed in.
            _Effect = effect.Clone(effect.GraphicsDevice);
            _ViewportHeight = viewportHeight;
            var p = _buildEffectParameters();
            _ParticleTexture = _buildParticleTexture();
            p["ParticleTexture"].SetValue(_ParticleTexture);
        }

        /// <summary>
        /// Builds a 4x4 texture: a 2x2 block of opaque white in the centre with a ring of fully
        /// transparent white around it.
        /// </summary>
        private Texture2D _buildParticleTexture()
        {
            Texture2D te = new Texture2D(_Effect.GraphicsDevice,4,4,false,SurfaceFormat.Color);
            Color[] c = {
                            Color.TransparentWhite, Color.TransparentWhite, Color.TransparentWhite, Color.TransparentWhite,
                            Color.TransparentWhite, Color.White, Color.White, Color.TransparentWhite,
                            Color.TransparentWhite, Color.White, Color.White, Color.TransparentWhite,
                            Color.TransparentWhite, Color.TransparentWhite, Color.TransparentWhite, Color.TransparentWhite,
                        };
            te.SetData(c);
            return te;
        }

        /// <summary>
        /// Caches every parameter handle once so the per-frame setters skip name lookups, and
        /// selects the SHADED technique as the default. The collection is returned so the
        /// constructor can bind ParticleTexture.
        /// </summary>
        private EffectParameterCollection _buildEffectParameters()
        {
            EffectParameterCollection p = _Effect.Parameters;
            _effectWorldParameter = p["World"];
            _effectViewParameter = p["View"];
            _effectProjectionParameter = p["Projection"];
            _effectViewportHeightParameter = p["ViewportHeight"];
            _effectLightDirParameter = p["LightDir"];
            _effectLightColorParameter = p["LightColor"];
            _effectLightViewProjection = p["LightViewProjection"];
            _effectShadowMap = p["ShadowTexture"];
            _effectCameraPos = p["CameraPosition"];
            _effectAmbientColor = p["AmbientColor"];
            _effectFogStart = p["FogStart"];
            _effectFogEnd = p["FogEnd"];
            _effectWorldLimits = p["WorldLimits"];
            _effectWorldCenter = p["WorldCenter"];
            _Effect.CurrentTechnique = _Effect.Techniques["SHADED"];
            return p;
        }

        public void begin(GraphicsDevice device, string techniqueName,Elnevo.Scene.SceneView2D view, BasicEffect basicEffect)
        {//call this before drawing calls
            _Device = device;

            foreach(BatchedVerts bv in _BatchedVerts.Values)
            {
                // Only the fill counts are cleared here; the vertex arrays stay allocated for
                // reuse.
                bv.Count = 0;
            }

            _Effect.CurrentTechnique = _Effect.Techniques[techniqueName];

            // The vertex declaration is created on the first begin and reused afterwards.
            if (_VertDecl == null)
            {
                _VertDecl = new VertexDeclaration(VertPosUV4UV4ColNorm.VertexElements);
            }
            device.VertexDeclaration = _VertDecl;
            device.RenderState.PointSpriteEnable = false;
            device.RenderState.AlphaBlendEnable = false;
            // Blending is off, so transparency comes from the alpha test alone: pixels are kept
            // only when their alpha is above 40.
            device.RenderState.AlphaTestEnable=true;
            device.RenderState.AlphaFunction=CompareFunction.Greater;
            device.RenderState.ReferenceAlpha = 40;
            device.RenderState.DepthBufferEnable = true;
                                
            _effectWorldParameter.SetValue(Matrix.Identity);
            _effectViewParameter.SetValue(basicEffect.View);
            _effectProjectionParameter.SetValue(basicEffect.Projection);
            _effectViewportHeightParameter.SetValue(_ViewportHeight);
            _effectLightDirParameter.SetValue(basicEffect.DirectionalLight0.Direction);
            _effectLightColorParameter.SetValue(basicEffect.DirectionalLight0.DiffuseColor);
            // view is cast to SnowScene for ambient and fog values, so passing any other
            // SceneView2D throws InvalidCastException. Light view-projection, shadow map and world
            // limits are not set here; they keep whatever the property setters last wrote.
            _effectAmbientColor.SetValue(((SnowScene)view).AmbientColor.ToVector3());
            _effectCameraPos.SetValue(new Vector4(view.Camera.CameraPosition3, 1.0f));
            _effectFogStart.SetValue(((SnowScene)view).FogStart);
            _effectFogEnd.SetValue(((SnowScene)view).FogEnd);
        }
        public void draw(PixelSpriteNode sprite)
        {
            BatchedVerts bv = null;//find or add batched vertices keyed to sprite texture
            if (_BatchedVerts.ContainsKey(sprite.SpriteTexture))
            {
                bv = _BatchedVerts[sprite.SpriteTexture];
            }
            if (bv == null)
            {
                bv = new BatchedVerts();
                _BatchedVerts[sprite.SpriteTexture] = bv;
            }
            //bv.Verts contains the vertices
            //bv.Count is where to start putting new vertices

            int start = bv.Count;
            // Clamps the copy to the space left in the batch. For example, with start at 99,990
            // and 20 sprite vertices, only 10 are copied and the rest are lost; once start reaches
            // MAX_VERTS the count is 0.
            int count=start+sprite.GlobalVerts.Length>MAX_VERTS ? MAX_VERTS-start : sprite.GlobalVerts.Length;
            // The sprite's world-space vertices are refreshed before copying. The spline overload
            // does not do this, so a spline's GlobalVerts must already be current when it is
            // drawn.
            sprite.updateGlobalVerts();
            Array.Copy(sprite.GlobalVerts,0,bv.Verts,start,count);
            bv.Count += count;
        }
        public void draw(SpriteSpline spline)
        {
            BatchedVerts bv = null;//find or add batched vertices keyed to sprite texture
            if (_BatchedVerts.ContainsKey(spline.SpriteTexture))
            {
                bv = _BatchedVerts[spline.SpriteTexture];
            }
            if (bv == null)
            {
                bv = new BatchedVerts();
                _BatchedVerts[spline.SpriteTexture] = bv;
            }
            //bv.Verts contains the vertices
            //bv.Count is where to start putting new vertices

            int start = bv.Count;
            int count = start + spline.GlobalVerts.Length > MAX_VERTS ? MAX_VERTS - start : spline.GlobalVerts.Length;
            Array.Copy(spline.GlobalVerts, 0, bv.Verts, start, count);
            bv.Count += count;
        }
        /// <summary>
        /// Every batch is drawn inside one begin/end of pass 0. For each batch the texture is
        /// swapped and CommitChanges is called so the change takes effect inside the
        /// already-started pass.
        /// </summary>
        public void end()
        {//call this after calling draw
            _ToRemove.Clear();

            _Effect.Begin();
            _Effect.CurrentTechnique.Passes[0].Begin();

            foreach (KeyValuePair<Texture2D, BatchedVerts> pair in _BatchedVerts)
            {
                if (pair.Value.Count > 0)
                {
                    _Effect.Parameters["SpriteTexture"].SetValue(pair.Key);
                    _Effect.CommitChanges();
                    // A batch is drawn with a single call only when it holds fewer than MAX_DRAW
                    // vertices. For example, 12,000 vertices are drawn as 5000 from offset 0, then
                    // 5000 from 5000, then 2000 from 10000.
                    if (pair.Value.Count < MAX_DRAW)
                    {
                        _Device.DrawUserPrimitives(PrimitiveType.PointList, pair.Value.Verts, 0, pair.Value.Count);
                    }
                    else
                    {
                        int remainingCount = pair.Value.Count;
                        int arrayOffset = 0;
                        while (remainingCount > 0)
                        {
                            int drawCount = remainingCount > MAX_DRAW ? MAX_DRAW : remainingCount;
                            _Device.DrawUserPrimitives(PrimitiveType.PointList, pair.Value.Verts, arrayOffset, drawCount);
                            remainingCount -= drawCount;
                            arrayOffset += drawCount;
                        }
                    }

                }
                else
                {
                    // A texture with no vertices since the last begin loses its batch. If it is
                    // drawn again later, a new full-size array is allocated for it.
                    _ToRemove.Add(pair.Key);//remove our empty sprite records
                }
            }
            _Effect.CurrentTechnique.Passes[0].End();
            _Effect.End();
            _Device.RenderState.PointSpriteEnable = false;
            foreach (Texture2D tex in _ToRemove)
            {
                _BatchedVerts.Remove(tex);
            }
        }

        /// <summary>
        /// Sets the technique by name. Note that begin overwrites it with its own techniqueName
        /// argument.
        /// </summary>
        public string EffectTechnique
        {
            set { _Effect.CurrentTechnique = _Effect.Techniques[value]; }
            get { return _Effect.CurrentTechnique.Name; }
        }

        /// <summary>
        /// The new height reaches the effect only at the next begin.
        /// </summary>
        public float ViewportHeight
        {
            set
            {
                _ViewportHeight = value;
            }
            get
            {
                return _ViewportHeight;
            }
        }

        /// <summary>
        /// Unlike the values set in begin, this and the setters below write straight to the effect,
        /// so their values persist across frames until they are set again.
        /// </summary>
        public Matrix LightViewProjection
        {
            set
            {
                _effectLightViewProjection.SetValue(value);
            }
        }

        public Texture2D ShadowMap
        {
            set
            {
                _effectShadowMap.SetValue(value);
            }
        }

        public Vector3 WorldLimits
        {
            set
            {
                _effectWorldLimits.SetValue(value);
            }
        }
        public Vector3 WorldCenter
        {
            set
            {
                _effectWorldCenter.SetValue(value);
            }
        }

    }
}
