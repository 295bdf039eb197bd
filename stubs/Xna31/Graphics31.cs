// Stand-in for the XNA 3.1 graphics members that MonoGame (the XNA 4.0 API) lacks: the device's
// RenderState, numbered render targets, DepthStencilBuffer, VertexDeclaration and vertex streams,
// Effect.Begin/End and CommitChanges, the old SpriteBatch.Begin, TriangleFan, and the
// Microsoft.Xna.Framework.Graphics.Color of 3.1. Each hands on to MonoGame.
using System.Runtime.CompilerServices;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Carries XNA 3.1 graphics calls over to MonoGame: the 3.1 render state lives in a
    /// RenderStateShim kept per device in a weak table, whose blend, cull and depth setters turn it
    /// into 4.0 state objects, while the begun effect and pass sit in static fields so that
    /// CommitChanges can apply the pass again.
    /// </summary>
    public enum SpriteBlendMode { None, AlphaBlend }

    public enum SaveStateMode { None, SaveState }

    /// <summary>XNA 3.1 kept depth in its own buffer; MonoGame keeps it in the render target, so this only holds the size and format.</summary>
    public class DepthStencilBuffer
    {
        public DepthStencilBuffer(GraphicsDevice device, int width, int height, DepthFormat format)
        {
            Width = width;
            Height = height;
            Format = format;
        }

        public int Width { get; }
        public int Height { get; }
        public DepthFormat Format { get; }
    }

    /// <summary>The device's XNA 3.1 render states; each setter sets MonoGame's state objects. Alpha test and point sprites have no 4.0 form and are accepted only.</summary>
    public class RenderStateShim
    {
        private readonly GraphicsDevice _Device;
        internal VertexDeclaration VertexDeclaration;
        internal DepthStencilBuffer DepthStencilBuffer;
        internal readonly VertexStream[] Vertices;

        internal RenderStateShim(GraphicsDevice device)
        {
            _Device = device;
            Vertices = new[] { new VertexStream(device) };
        }

        public bool AlphaBlendEnable
        {
            get { return _Device.BlendState != BlendState.Opaque; }
            set { _Device.BlendState = value ? BlendState.NonPremultiplied : BlendState.Opaque; }
        }

        public CullMode CullMode
        {
            get { return _Device.RasterizerState.CullMode; }
            set
            {
                _Device.RasterizerState = value == CullMode.None ? RasterizerState.CullNone
                    : value == CullMode.CullClockwiseFace ? RasterizerState.CullClockwise : RasterizerState.CullCounterClockwise;
            }
        }

        public bool DepthBufferEnable
        {
            get { return _Device.DepthStencilState.DepthBufferEnable; }
            set { setDepth(value, _Device.DepthStencilState.DepthBufferWriteEnable); }
        }

        public bool DepthBufferWriteEnable
        {
            get { return _Device.DepthStencilState.DepthBufferWriteEnable; }
            set { setDepth(_Device.DepthStencilState.DepthBufferEnable, value); }
        }

        private void setDepth(bool enable, bool write)
        {
            _Device.DepthStencilState = !enable ? DepthStencilState.None : write ? DepthStencilState.Default : DepthStencilState.DepthRead;
        }

        public bool AlphaTestEnable { get; set; }
        public CompareFunction AlphaFunction { get; set; }
        public int ReferenceAlpha { get; set; }
        public bool PointSpriteEnable { get; set; }
        public float PointSize { get; set; }
    }

    /// <summary>One of the device's vertex streams (device.Vertices[0]).</summary>
    public class VertexStream
    {
        private readonly GraphicsDevice _Device;

        internal VertexStream(GraphicsDevice device) { _Device = device; }

        public void SetSource(VertexBuffer vertexBuffer, int offsetInBytes, int vertexStride)
        {
            _Device.SetVertexBuffer(vertexBuffer, offsetInBytes / vertexStride);
        }
    }

    public static class Xna31GraphicsExtensions
    {
        private static readonly ConditionalWeakTable<GraphicsDevice, RenderStateShim> _States = new ConditionalWeakTable<GraphicsDevice, RenderStateShim>();
        private static Effect _BegunEffect;
        private static EffectPass _BegunPass;

        extension(GraphicsDevice device)
        {
            public RenderStateShim RenderState => _States.GetValue(device, d => new RenderStateShim(d));

            public VertexDeclaration VertexDeclaration
            {
                get { return device.RenderState.VertexDeclaration; }
                set { device.RenderState.VertexDeclaration = value; }
            }

            public DepthStencilBuffer DepthStencilBuffer
            {
                get { return device.RenderState.DepthStencilBuffer; }
                set { device.RenderState.DepthStencilBuffer = value; }
            }

            public VertexStream[] Vertices => device.RenderState.Vertices;

            public void SetRenderTarget(int index, RenderTarget2D renderTarget)
            {
                // The index is ignored, so any index replaces the single bound target, unlike XNA
                // 3.1, which set the target in that numbered slot and left the others bound.
                device.SetRenderTarget(renderTarget);
            }

            public RenderTarget2D GetRenderTarget(int index)
            {
                RenderTargetBinding[] bindings = device.GetRenderTargets();
                return index < bindings.Length ? bindings[index].RenderTarget as RenderTarget2D : null;
            }

            /// <summary>Draws vertices that are not an IVertexType with the declaration last set on the device.</summary>
            public void DrawUserPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int primitiveCount) where T : struct
            {
                device.DrawUserPrimitives(primitiveType, vertexData, vertexOffset, primitiveCount, device.RenderState.VertexDeclaration);
            }
        }

        extension(RenderTarget2D renderTarget)
        {
            public Texture2D GetTexture() => renderTarget;
        }

        extension(Effect effect)
        {
            public void Begin() { _BegunEffect = effect; }

            public void End()
            {
                _BegunEffect = null;
                _BegunPass = null;
            }

            /// <summary>Parameters set inside a pass reach the shaders when the pass is applied again.</summary>
            public void CommitChanges()
            {
                if (effect == _BegunEffect && _BegunPass != null)
                    _BegunPass.Apply();
            }

            // The device argument is ignored and the clone stays on the effect's own device,
            // unlike XNA 3.1, which created the clone on the device it was given.
            public Effect Clone(GraphicsDevice device) => effect.Clone();
        }

        extension(EffectPass pass)
        {
            public void Begin()
            {
                pass.Apply();
                _BegunPass = pass;
            }

            public void End() { }
        }

        extension(VertexPositionColor)
        {
            public static VertexElement[] VertexElements => VertexPositionColor.VertexDeclaration.GetVertexElements();
        }

        extension(SpriteBatch spriteBatch)
        {
            public void Begin(SpriteBlendMode blendMode, SpriteSortMode sortMode, SaveStateMode stateMode)
            {
                spriteBatch.Begin(blendMode, sortMode, stateMode, Matrix.Identity);
            }

            /// <summary>XNA 3.1 set the device state at Begin and later changes held until End, so the batch draws immediately.</summary>
            public void Begin(SpriteBlendMode blendMode, SpriteSortMode sortMode, SaveStateMode stateMode, Matrix transformMatrix)
            {
                // stateMode is ignored, so SaveState puts nothing back at End, unlike XNA 3.1,
                // where it restored the device's render states after the batch.
                spriteBatch.Begin(SpriteSortMode.Immediate, blendMode == SpriteBlendMode.None ? BlendState.Opaque : BlendState.NonPremultiplied,
                    null, null, null, null, transformMatrix);
            }
        }

        /// <summary>XNA 4.0 has no TriangleFan: the fan's primitiveCount triangles as a TriangleList.</summary>
        public static T[] TriangleFanToList<T>(this T[] fan, int primitiveCount)
        {
            T[] list = new T[primitiveCount * 3];
            for (int i = 0; i < primitiveCount; i++)
            {
                list[i * 3] = fan[0];
                list[i * 3 + 1] = fan[i + 1];
                list[i * 3 + 2] = fan[i + 2];
            }
            return list;
        }
    }

    public static class Xna31VertexPositionTextureExtensions
    {
        extension(VertexPositionTexture)
        {
            public static VertexElement[] VertexElements => VertexPositionTexture.VertexDeclaration.GetVertexElements();
        }
    }

    /// <summary>XNA 3.1's Color, which 4.0 moved to Microsoft.Xna.Framework.</summary>
    public struct Color
    {
        private readonly Microsoft.Xna.Framework.Color _Value;

        public Color(Vector4 color) { _Value = new Microsoft.Xna.Framework.Color(color); }

        private Color(Microsoft.Xna.Framework.Color color) { _Value = color; }

        public static Color Yellow => new Color(Microsoft.Xna.Framework.Color.Yellow);
        public static Color Green => new Color(Microsoft.Xna.Framework.Color.Green);
        public static Color Red => new Color(Microsoft.Xna.Framework.Color.Red);

        public static implicit operator Microsoft.Xna.Framework.Color(Color color) => color._Value;
    }
}
