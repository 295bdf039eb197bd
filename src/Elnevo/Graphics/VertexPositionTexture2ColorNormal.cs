/*
 * Defines a vertex with a position, two texture coordinate sets, a packed colour and a normal,
 * plus the byte size and element description used to read it from a vertex buffer. The two
 * coordinate sets are told apart by usage index 0 and 1, which shaders receive as separate texture
 * coordinate inputs. The field order matches the element offsets and must stay that way.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Elnevo.Graphics
{
    internal struct VertexPositionTexture2ColorNormal
    {
        private Vector3 position;
        private Vector2 uv;
        /// <summary>
        /// Second coordinate set, described below with usage index 1.
        /// </summary>
        private Vector2 uv2;
        private Color color;
        private Vector3 normal;
        /// <summary>
        /// 12 + 8 + 8 + 4 + 12 = 44, which is the last offset 32 plus the 12-byte normal.
        /// </summary>
        public static int SizeInBytes { get { return 44; } }

        public VertexPositionTexture2ColorNormal(Vector3 pos, Vector2 tex, Vector2 tex2,
            Color col, Vector3 norm)
        {
            position = pos;
            uv = tex;
            uv2 = tex2;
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
        public Vector2 UV2
        {
            get { return uv2; }
            set { uv2 = value; }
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
        /// Each offset is the previous one plus that element's size: position 0, first UV 12,
        /// second UV 20, colour 28, normal 32.
        /// </summary>
        public static readonly VertexElement[] VertexElements = 
        new VertexElement[]
       {
            new VertexElement(0, 
                VertexElementFormat.Vector3, 
                VertexElementUsage.Position, 0),
            new VertexElement(12, 
                VertexElementFormat.Vector2, 
                VertexElementUsage.TextureCoordinate, 0),
            new VertexElement(20, 
                VertexElementFormat.Vector2, 
                VertexElementUsage.TextureCoordinate, 1),
            new VertexElement(28, 
                VertexElementFormat.Color,
                VertexElementUsage.Color, 0),
            new VertexElement(32, 
                VertexElementFormat.Vector3, 
                VertexElementUsage.Normal, 0)
        };
    }
}
