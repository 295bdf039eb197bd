/*
 * Defines a vertex with a position, a texture coordinate pair and the normal, tangent and binormal
 * vectors that describe a tangent space, with its byte size and element layout for a vertex
 * buffer. The constructor stores all three vectors exactly as given, without deriving or
 * normalising them.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Elnevo.Graphics
{
    internal struct VertexPositionTextureNormalTangent
    {
        private Vector3 position;
        private Vector2 uv;
        private Vector3 normal;
        private Vector3 tangent;
        private Vector3 binormal;

        public VertexPositionTextureNormalTangent(Vector3 pos, Vector2 tex, Vector3 norm, Vector3 tan, Vector3 bin)
        {
            position = pos;
            uv = tex;
            normal = norm;
            tangent = tan;
            binormal = bin;
        }

        /// <summary>
        /// 12 + 8 + 12 + 12 + 12 = 56, matching the binormal's offset 44 plus 12 bytes.
        /// </summary>
        public static int SizeInBytes { get { return 56; } }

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
        public Vector3 Normal
        {
            get { return normal; }
            set { normal = value; }
        }
        public Vector3 Tangent
        {
            get { return tangent; }
            set { tangent = value; }
        }
        public Vector3 Binormal
        {
            get { return binormal; }
            set { binormal = value; }
        }
        /// <summary>
        /// Offsets: position 0, UV 12, normal 20, tangent 32, binormal 44; they must follow the
        /// field order above.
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
                VertexElementFormat.Vector3, 
                VertexElementUsage.Normal, 0),
            new VertexElement(32,  
                VertexElementFormat.Vector3, 
                VertexElementUsage.Tangent, 0),
            new VertexElement(44,  
                VertexElementFormat.Vector3, 
                VertexElementUsage.Binormal, 0),
        };
    }
}
