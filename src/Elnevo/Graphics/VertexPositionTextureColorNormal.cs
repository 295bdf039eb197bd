/*
 * Defines a vertex with a position, one texture coordinate pair, a packed colour and a normal,
 * together with its byte size and element layout for a vertex buffer. The field order and the
 * offsets in VertexElements must change together.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Elnevo.Graphics
{
    internal struct VertexPositionTextureColorNormal
    {
        private Vector3 position;
        private Vector2 uv;
        private Color color;
        private Vector3 normal;
        /// <summary>
        /// 12 + 8 + 4 + 12 = 36, which is the normal's offset 24 plus its 12 bytes.
        /// </summary>
        public static int SizeInBytes { get { return 36; } }

        public VertexPositionTextureColorNormal(Vector3 pos, Vector2 tex, Color col, 
            Vector3 norm)
        {
            position = pos;
            uv = tex;
            color = col;
            normal = norm;
        }

        public Vector3 Position
        {
            get { return position; }
            set { position = value; }
        }
        public Vector2 UV
        {
            get { return uv; }
            set { uv = value; }
        }
        public Color Color
        {
            get { return color; }
            set { color = value; }
        }
        public Vector3 Normal
        {
            get { return normal; }
            set { normal = value; }
        }
        /// <summary>
        /// Offsets step by element size: position at 0, UV at 12, colour at 20, normal at 24.
        /// </summary>
        public static readonly VertexElement[] VertexElements = new VertexElement[] 
        {
            new VertexElement(0, 
                VertexElementFormat.Vector3, 
                VertexElementUsage.Position,  0),
            new VertexElement(12,
                VertexElementFormat.Vector2, 
                VertexElementUsage.TextureCoordinate, 0),
            new VertexElement(20, 
                VertexElementFormat.Color, 
                VertexElementUsage.Color, 0),
            new VertexElement(24, VertexElementFormat.Vector3, 
                VertexElementUsage.Normal, 0),
        };
    }
}
