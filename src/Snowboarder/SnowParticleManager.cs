/*
 * Runs a fixed pool of 512 snow particles drawn as point sprites with a cloned particle effect,
 * and records them for replay. addParticle fills the first slot whose life has run out and mirrors
 * the particle into a parallel vertex array. update advances every slot, while draw copies
 * positions into the vertices and feeds the shader camera, light, ambient and fog values taken
 * from a BasicEffect and the owning SnowScene. Particles added through the value overload are also
 * queued and grouped by addKeyframe into time-keyed keyframes. setPlaybackTime rebuilds the pool
 * from keyframes up to three seconds old, and saveReplay and loadReplay store those keyframes in
 * one fixed binary layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Elnevo.Messaging;
using Elnevo.Scene;
using Elnevo.UI;
using System.IO;

namespace Snowboarder
{
    public class SnowParticleManager: Recordable
    {
        /// <summary>
        /// Static, so every manager shares this pool size; both arrays are sized from it.
        /// </summary>
        private static int _MaxParticles = 512;
        /// <summary>
        /// Must also implement SnowScene, since draw casts it to read ambient and fog values.
        /// </summary>
        private Elnevo.Scene.SceneView2D _Scene;

        // Configuration loaded via Content
        private Effect _Effect;
        private Texture2D _ParticleTexture;
        /// <summary>
        /// Created lazily on the first draw rather than in LoadContent.
        /// </summary>
        private VertexDeclaration _VertDecl;

        private EffectParameter _effectWorldParameter;
        private EffectParameter _effectViewParameter;
        private EffectParameter _effectProjectionParameter;
        private EffectParameter _effectViewportHeightParameter;
        private EffectParameter _effectLightDirParameter;
        private EffectParameter _effectLightColorParameter;

        // Shadow Map configuration

        private EffectParameter _effectLightViewProjection;
        private EffectParameter _effectShadowMap;

        private EffectParameter _effectCameraPos;

        private EffectParameter _effectAmbientColor;

        private EffectParameter _effectFogStart;
        private EffectParameter _effectFogEnd;

        private EffectParameter _effectWorldLimits;
        private EffectParameter _effectWorldCenter;

        /// <summary>
        /// Parallel arrays: slot i of _Verts is the vertex for particle i and is updated whenever
        /// that slot is filled or drawn.
        /// </summary>
        private SnowParticle[] _Particles = new SnowParticle[_MaxParticles];
        private VertPosUV4UV4ColNorm[] _Verts = new VertPosUV4UV4ColNorm[_MaxParticles];

        private float _SpecularPower = 25.0f;
        private float _SpecularIntensity = 1.0f;
        /// <summary>
        /// Overwritten by the constructor argument and sent to the shader on every draw.
        /// </summary>
        private float _ViewportHeight = 512.0f;

        public SnowParticleManager(Elnevo.Scene.SceneView2D scene, float viewportHeight)
        {
            _Scene = scene;
            _ViewportHeight = viewportHeight;

            // Every slot gets an object up front, so update and draw can loop over all 512 without
            // null checks.
            for (int i = 0; i < _MaxParticles; i++)
            {
                _Particles[i] = new SnowParticle();
                _Verts[i] = new VertPosUV4UV4ColNorm(Vector3.Zero, Vector4.Zero, new Vector4(0, 0, 0.6f, 0.75f), Color.White, Vector3.UnitZ);
            }
        }

        public void  LoadContent(GraphicsDevice device, ContentManager content)
        {
            // Cloning gives this manager its own effect, so its parameters and technique don't
            // change the DotParticles effect PixelTestScene loads.
            _Effect = content.Load<Effect>("Effects/DotParticles").Clone(device);
            EffectParameterCollection epc = buildEffectParameters();

            // A 3 by 3 plus shape: the centre row and column are white, and the four corners are
            // transparent.
            _ParticleTexture = buildParticleTexture();

            epc["ParticleTexture"].SetValue(_ParticleTexture);
        }

        private Texture2D buildParticleTexture()
        {
            Texture2D result = new Texture2D(_Effect.GraphicsDevice, 3, 3, false, SurfaceFormat.Color);
            Color[] data =
            {
                Color.TransparentWhite, Color.White, Color.TransparentWhite,
                Color.White, Color.White, Color.White,
                Color.TransparentWhite, Color.White, Color.TransparentWhite
            };
            result.SetData(data);
            return result;
        }

        private EffectParameterCollection buildEffectParameters()
        {
            EffectParameterCollection ret = _Effect.Parameters;

            _effectWorldParameter = ret["World"];
            _effectViewParameter = ret["View"];
            _effectProjectionParameter = ret["Projection"];
            _effectViewportHeightParameter = ret["ViewportHeight"];

            _effectLightDirParameter = ret["LightDir"];
            _effectLightColorParameter = ret["LightColor"];
            _effectLightViewProjection = ret["LightViewProjection"];
            _effectShadowMap = ret["ShadowTexture"];

            _effectCameraPos = ret["CameraPosition"];
            _effectAmbientColor = ret["AmbientColor"];
            _effectFogStart = ret["FogStart"];
            _effectFogEnd = ret["FogEnd"];

            _effectWorldLimits = ret["WorldLimits"];
            _effectWorldCenter = ret["WorldCenter"];

            // PARTICLE is the technique used unless EffectTechnique changes it.
            _Effect.CurrentTechnique = _Effect.Techniques["PARTICLE"];

            return ret;
        }

        /// <summary>
        /// Returns null without queuing anything when every slot is live.
        /// </summary>
        public SnowParticle addParticle(float life, Vector3 pos, Vector3 vel, float size, Color col)
        {
            int p = _getOpenParticle();
            if (p >= 0)
            {
                SnowParticle ret = _Particles[p];

                ret.LifeLeft = life;
                ret.Position = pos;
                ret.Velocity = vel;
                ret.Color = col;
                ret.Size = size;
                // z stays at 5 while x and y vary between -2 and 2, so normals lean mostly toward
                // +Z; for example (2, 2, 5) normalizes to about (0.35, 0.35, 0.87).
                ret.Normal = Vector3.Normalize(new Vector3(Box2DX.Common.Math.Random(-2f, 2f), Box2DX.Common.Math.Random(-2f, 2f), 5));

                _Verts[p].Normal = ret.Normal;
                _Verts[p].Color = col;
                // The size travels to the shader in the third component of UV1.
                _Verts[p].UV1 = new Vector4(0, 0, size, 0);
                // Queued for the next addKeyframe; only this overload records, so particles
                // replayed through the other overload are not recorded again.
                _addedParticles.Add(new SnowParticle(ret));
                return ret;
            }

            return null;
        }

        /// <summary>
        /// Fills a free slot from an existing particle's values; setPlaybackTime uses it to
        /// re-spawn recorded particles.
        /// </summary>
        public SnowParticle addParticle(SnowParticle p)
        {
            int index = _getOpenParticle();
            if (index >= 0)
            {
                _Particles[index].copyMe(p);
                SnowParticle ret = _Particles[index];

                _Verts[index].Normal = ret.Normal;
                _Verts[index].Color = ret.Color;
                _Verts[index].UV1 = new Vector4(0, 0, ret.Size, 0);
                return ret;
            }

            return null;
        }

        /// <summary>
        /// Each slot is advanced, live or not.
        /// </summary>
        public void update(float time)
        {
            for (int i = 0; i < _MaxParticles; i++)
            {
                _Particles[i].update(time);
            }
        }

        public void draw(GraphicsDevice device, BasicEffect effect)
        {
            if (_VertDecl == null)
            {
                _VertDecl = new VertexDeclaration(VertPosUV4UV4ColNorm.VertexElements);
            }

            device.VertexDeclaration = _VertDecl;

            for (int i = 0; i < _MaxParticles; i++)
            {
                // A dead slot's size component is zeroed each draw, but its vertex is still
                // submitted with the rest.
                if (_Particles[i].LifeLeft <= 0.0f)
                {
                    _Verts[i].UV1 = new Vector4(0, 0, 0, 0);
                   
                }
                _Verts[i].Position = _Particles[i].Position;
            }

            device.RenderState.PointSpriteEnable = true;
            device.RenderState.AlphaBlendEnable = true;
            _effectWorldParameter.SetValue(Matrix.Identity);
            _effectViewParameter.SetValue(effect.View);
            _effectProjectionParameter.SetValue(effect.Projection);
            _effectViewportHeightParameter.SetValue(_ViewportHeight);
            _effectLightDirParameter.SetValue(effect.DirectionalLight0.Direction);
            _effectLightColorParameter.SetValue(effect.DirectionalLight0.DiffuseColor);

            // The ambient, camera position and fog values are read from the scene on every draw,
            // so changes there take effect next frame.
            _effectAmbientColor.SetValue(((SnowScene)_Scene).AmbientColor.ToVector3());
            _effectCameraPos.SetValue(new Vector4(_Scene.Camera.CameraPosition3, 1.0f));
            _effectFogStart.SetValue(((SnowScene)_Scene).FogStart);
            _effectFogEnd.SetValue(((SnowScene)_Scene).FogEnd);

            _Effect.Begin();
            _Effect.CurrentTechnique.Passes[0].Begin();
            // All 512 points are drawn in a single call.
            device.DrawUserPrimitives(PrimitiveType.PointList, _Verts, 0, _MaxParticles);
            _Effect.CurrentTechnique.Passes[0].End();
            _Effect.End();
            device.RenderState.PointSpriteEnable = false;
        }

        public String EffectTechnique
        {
            get
            {
                return _Effect.CurrentTechnique.Name;
            }
            set
            {
                _Effect.CurrentTechnique = _Effect.Techniques[value];
            }
        }

        public float ViewportHeight
        {
            get
            {
                return _ViewportHeight;
            }

            set
            {
                _ViewportHeight = value;
            }
        }

        /// <summary>
        /// Each of these setters writes straight into the cloned effect, so LoadContent must have
        /// run first.
        /// </summary>
        public Matrix LightViewProjection
        {
            set { _effectLightViewProjection.SetValue(value); }
        }

        public Texture2D ShadowMap
        {
            set { _effectShadowMap.SetValue(value); }
        }

        public Vector3 WorldLimits
        {
            set { _effectWorldLimits.SetValue(value); }
        }
        public Vector3 WorldCenter
        {
            set { _effectWorldCenter.SetValue(value); }
        }

        /// <summary>
        /// Linear scan from slot 0 for the first particle with no life left; returns -1 when all
        /// are live.
        /// </summary>
        private int _getOpenParticle()
        {
            for (int i = 0; i < _MaxParticles; i++)
            {
                if (_Particles[i].LifeLeft <= 0.0f)
                {
                    return i;
                }
            }

            return -1;
        }

        float _particleUpdate = (1.0f / 30.0f);        // Resimulate the particle every 30th of a second
        float _particleMaxLife = 3.0f;                 // Max time a particle is usually kept around (so we don't get 900 years of resimulation)

        /// <summary>
        /// Particles added since the last addKeyframe, waiting to be grouped under a time.
        /// </summary>
        List<SnowParticle> _addedParticles = new List<SnowParticle>();
        /// <summary>
        /// Sorted by time ascending; storing under an existing time replaces that keyframe.
        /// </summary>
        SortedList<float, List<SnowParticle>> _keyframes = new SortedList<float, List<SnowParticle>>();

        /// <summary>
        /// With nothing pending, no keyframe is stored. Otherwise the pending list itself becomes
        /// the keyframe, and a new list starts for later additions.
        /// </summary>
        public void addKeyframe(float currentTime, bool forced)
        {
            // Only store stuff if there is something to store
            if (_addedParticles.Count > 0)
            {
                _keyframes[currentTime] = _addedParticles;

                _addedParticles = new List<SnowParticle>();
            }
        }

        public void clearKeyframes()
        {
            _keyframes.Clear();
            _addedParticles.Clear();
        }


        /// <summary>
        /// For time 10, a keyframe at 8.5 gives current 1.5: its particles are re-spawned and
        /// stepped about 45 times at 1/30 s. A keyframe at 6 (4 s old) or at 10.5 (in the future)
        /// is skipped.
        /// </summary>
        public void setPlaybackTime(float time)
        {
            // Reset all the particles
            for ( int p = 0 ; p < _Particles.Length ; ++p )
            {
                _Particles[p].update(300000.0f);
            }

            // Loop through up to 3 seconds of keyframes
            for (int i = 0; i < _keyframes.Keys.Count; i++)
            {
                float current = time - _keyframes.Keys[i];
                

                if (current <= _particleMaxLife && current >= 0.0f)
                {
                    // Run the keyframe particles through
                    for (int k = 0; k < _keyframes[_keyframes.Keys[i]].Count; k++)
                    {
                        // Slots fill in keyframe order; once all 512 are live, the remaining
                        // particles get null and are dropped.
                        SnowParticle p = addParticle(_keyframes[_keyframes.Keys[i]][k]);

                        if (p != null)
                        {
                            // Update it the current number of steps
                            float updateTime = current;
                            // The last step covers just the leftover fraction of a 1/30 s
                            // interval, so the total simulated time equals current.
                            while (updateTime > 0.0f)
                            {
                                p.update((updateTime >= _particleUpdate) ? _particleUpdate : updateTime);
                                if (updateTime >= _particleUpdate)
                                {
                                    updateTime -= _particleUpdate;
                                }
                                else
                                {
                                    updateTime = 0.0f;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Layout: type tag, keyframe count, then per keyframe its time, particle count and each
        /// particle's fields in this exact order; loadReplay reads them in the same order.
        /// </summary>
        public void saveReplay(BinaryWriter writer)
        {
            // The type tag lets loadReplay reject a stream position that holds another kind of
            // recorded object.
            writer.Write((int)ReplayObjectType.Particles);
            writer.Write(_keyframes.Count);
            foreach (KeyValuePair<float, List<SnowParticle>> kvp in _keyframes)
            {
                writer.Write(kvp.Key);
                writer.Write(kvp.Value.Count);
                foreach (SnowParticle p in kvp.Value)
                {
                    writer.Write(p.LifeLeft);
                    writer.Write(p.Position.X);
                    writer.Write(p.Position.Y);
                    writer.Write(p.Position.Z);

                    writer.Write(p.Velocity.X);
                    writer.Write(p.Velocity.Y);
                    writer.Write(p.Velocity.Z);

                    writer.Write(p.Gravity.X);
                    writer.Write(p.Gravity.Y);
                    writer.Write(p.Gravity.Z);

                    writer.Write(p.Wind.X);
                    writer.Write(p.Wind.Y);
                    writer.Write(p.Wind.Z);
                    
                    // The color is written as its single packed 32-bit value.
                    writer.Write(p.Color.PackedValue);

                    writer.Write(p.Size);

                    writer.Write(p.Normal.X);
                    writer.Write(p.Normal.Y);
                    writer.Write(p.Normal.Z);
                }
            }
        }

        /// <summary>
        /// Returns false, leaving current keyframes untouched, when the type tag does not match;
        /// otherwise replaces all keyframes and raises lastKey to the latest key time read.
        /// </summary>
        public bool loadReplay(BinaryReader reader, ref float lastKey)
        {
            int objTypeFound = reader.ReadInt32();
            // Logs the tag and stream position as each object is read.
            Console.WriteLine("objTypeFound: " + objTypeFound + " filepos:" + reader.BaseStream.Position);
            if (objTypeFound != (int)ReplayObjectType.Particles)
            {
                return false;
            }

            int keyframes = reader.ReadInt32();
            // Cleared only after the type check so a rejected file keeps the old recording.
            clearKeyframes();
            for (int i = 0; i < keyframes; i++)
            {
                List<SnowParticle> particles = new List<SnowParticle>();
                float keytime = reader.ReadSingle();
                int particleCount = reader.ReadInt32();
                for (int p = 0; p < particleCount; p++)
                {
                    SnowParticle part = new SnowParticle();

                    part.LifeLeft = reader.ReadSingle();

                    part.Position.X = reader.ReadSingle();
                    part.Position.Y = reader.ReadSingle();
                    part.Position.Z = reader.ReadSingle();

                    part.Velocity.X = reader.ReadSingle();
                    part.Velocity.Y = reader.ReadSingle();
                    part.Velocity.Z = reader.ReadSingle();

                    part.Gravity.X = reader.ReadSingle();
                    part.Gravity.Y = reader.ReadSingle();
                    part.Gravity.Z = reader.ReadSingle();

                    part.Wind.X = reader.ReadSingle();
                    part.Wind.Y = reader.ReadSingle();
                    part.Wind.Z = reader.ReadSingle();

                    // The color is rebuilt from four single bytes taken in r, g, b, a order.
                    byte r = reader.ReadByte();
                    byte g = reader.ReadByte();
                    byte b = reader.ReadByte();
                    byte a = reader.ReadByte();
                    part.Color = new Color(r, g, b, a);

                    part.Size = reader.ReadSingle();

                    part.Normal.X = reader.ReadSingle();
                    part.Normal.Y = reader.ReadSingle();
                    part.Normal.Z = reader.ReadSingle();

                    particles.Add(part);
                }
                // A key time repeated in the file replaces the earlier keyframe stored under it.
                _keyframes[keytime] = particles;
                // lastKey is only ever raised, so the caller's starting value acts as a floor.
                lastKey = Math.Max(lastKey, keytime);
            }

            return true;
        }

    }
}
