/*
 * Draws a full-screen transition effect whose look is controlled by an 80x60 mask texture.
 * LoadContent must run first: it loads the effect, caches its parameters and fills the starting
 * mask. goTransition hands control to a TransitionEffect. Each update then lets that effect
 * rewrite the shared mask array, uploads the array, and finishes with done() and the callback.
 * draw renders the quad with identity matrices whether or not a transition is running.
 */
#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
#endregion
namespace Snowboarder
{
    public static class Transitioner
    {
        public delegate void TransitionDoneDelegate();
        private static Texture2D _Texture = null;
        /// <summary>
        /// Shared with TransitionEffect.update, which writes into it directly. It holds 80 * 60 =
        /// 4800 texels in row-major order, indexed as y * 80 + x.
        /// </summary>
        private static Color[] _MaskData = new Color[_MaskWidth * _MaskHeight];
        private static Effect _Effect = null;
        /// <summary>
        /// The corners are already in clip space and World and ViewProjection are both identity, so
        /// the quad covers the whole viewport. UV (0,0) is at the top-left corner.
        /// </summary>
        private static VertexPositionTexture[] _Verts = new VertexPositionTexture[] {
            new VertexPositionTexture ( new Vector3(1,-1,0), new Vector2(1,1) ),
            new VertexPositionTexture ( new Vector3(-1,-1,0), new Vector2(0,1) ),
            new VertexPositionTexture ( new Vector3(-1,1,0), new Vector2(0,0) ),
            new VertexPositionTexture ( new Vector3(1,1,0), new Vector2(1,0) ),
        };
        private static short[] _Indices = new short[] { 0, 1, 2, 2, 3, 0 };
        private const int _MaskWidth = 80;
        private const int _MaskHeight = 60;
        private static Texture2D _MaskTexture;
        private static EffectParameter _EffectWorld;
        private static EffectParameter _EffectViewProj;
        private static EffectParameter _EffectTexture;
        private static EffectParameter _EffectMask;
        private static float _TransitionElapsed = 0.0f;
        private static bool _InTransition = false;
        private static TransitionEffect _TransitionEffect = null;
        private static VertexDeclaration _VertDecl = null;
        private static TransitionDoneDelegate _DoneDelegate = null;

        /// <summary>
        /// The setter uses a parameter cached by LoadContent, so setting Texture earlier throws
        /// NullReferenceException.
        /// </summary>
        public static Texture2D Texture
        {
            set
            {
                _Texture = value;
                _EffectTexture.SetValue(_Texture);
            }
        }

        public static void LoadContent(ContentManager content, GraphicsDevice device, string effectname)
        {
            _Effect = content.Load<Effect>(effectname);
            EffectParameterCollection p = _Effect.Parameters;
            _EffectWorld = p["World"];
            _EffectViewProj = p["ViewProjection"];
            _EffectTexture = p["Texture"];
            _EffectMask = p["Mask"];
            
            _MaskTexture = new Texture2D(device, _MaskWidth, _MaskHeight);
            for (int y = 0; y < _MaskHeight; y++)
            {
                for (int x = 0; x < _MaskWidth; x++)
                {
                    _MaskData[y * _MaskWidth + x] = new Color(0, 0, 0, 1);
                }
            }
            _MaskTexture.SetData(_MaskData);
            _EffectMask.SetValue(_MaskTexture);
        }

        /// <summary>
        /// A null effect is ignored and its callback never runs. Starting a new transition while
        /// one is running replaces it, and done() is not called on the old one.
        /// </summary>
        public static void goTransition(TransitionEffect effect,TransitionDoneDelegate doneDelegate)
        {
            if (effect != null)
            {
                _TransitionElapsed = 0.0f;
                _InTransition = true;
                _TransitionEffect = effect;
                _DoneDelegate = doneDelegate;
                _TransitionEffect.start();
            }
        }

        public static void update(float elapsed)
        {
            if (_InTransition)
            {
                if (_TransitionEffect == null) { return; }
                _TransitionElapsed += elapsed;
                // The effect receives the frame delta, the total time since start and the mask
                // array. It returns true when it has finished, and the final mask is still
                // uploaded before done() is called.
                bool done = _TransitionEffect.update(elapsed,_TransitionElapsed, _MaskData);
                _MaskTexture.SetData(_MaskData);
                _EffectMask.SetValue(_MaskTexture);
                if (done)
                {
                    _TransitionEffect.done();
                    // _InTransition is cleared before the callback runs, so the callback can start
                    // the next transition.
                    _InTransition = false;
                    if (_DoneDelegate != null) { _DoneDelegate(); }
                }
            }
        }

        public static void draw(GraphicsDevice device)
        {
            // The vertex declaration is created on the first draw and reused afterwards.
            if (_VertDecl == null)
            {
                _VertDecl = new VertexDeclaration(VertexPositionTexture.VertexElements);
            }
            device.VertexDeclaration = _VertDecl;
            _EffectWorld.SetValue(Matrix.Identity);
            _EffectViewProj.SetValue(Matrix.Identity);
            _Effect.Begin();
            _Effect.CurrentTechnique.Passes[0].Begin();
            device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, _Verts, 0, 4, _Indices, 0, 2);
            _Effect.CurrentTechnique.Passes[0].End();
            _Effect.End();
        }

        public static int MaskWidth
        {
            get { return _MaskWidth; }
        }
        public static int MaskHeight
        {
            get { return _MaskHeight; }
        }
    }//class Transitioner
}//namespace
