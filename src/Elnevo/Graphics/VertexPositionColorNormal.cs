/*
 * Defines a vertex holding a position, a packed colour and a normal, together with the byte size
 * and element layout the graphics device needs to read it from a vertex buffer. The offsets in
 * VertexElements follow the field order, so the fields and the offsets must change together.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Elnevo.Graphics
{
    internal struct VertexPositionColorNormal
    {
        private Vector3 position;
        private Color color;
        private Vector3 normal;
        /// <summary>
        /// 12 bytes of position, 4 of colour and 12 of normal; this equals the last element's
        /// offset 16 plus its 12 bytes.
        /// </summary>
        public static int SizeInBytes { get { return 28; } }


        public VertexPositionColorNormal
            (Vector3 pos, Color col, Vector3 norm)
        {
            position = pos;
            color = col;
            normal = norm;
        }

        public Vector3 Position
        {
            get { return position; }
            set { position = value; }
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
        /// Offsets 0, 12 and 16 follow from a Vector3 taking 12 bytes and a Color taking 4.
        /// </summary>
        public static readonly VertexElement[] VertexElements = 
        new VertexElement[]
        {
            new VertexElement(0, 
                VertexElementFormat.Vector3, 
                VertexElementUsage.Position, 0),
            new VertexElement(12, 
                VertexElementFormat.Color, 
                VertexElementUsage.Color, 0),
            new VertexElement(16, 
                VertexElementFormat.Vector3, 
                VertexElementUsage.Normal, 0)
        };
    }
}
