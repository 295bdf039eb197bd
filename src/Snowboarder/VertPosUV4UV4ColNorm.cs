/*
 * A vertex layout with a position, two four-component texture coordinates, a packed colour and a
 * normal. VertexElements describes the same fields at byte offsets for a vertex declaration, and
 * SizeInBytes gives the stride between vertices.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Snowboarder
{
	public struct VertPosUV4UV4ColNorm
	{
		Vector3 position;
		Vector4 uv1;
		Vector4 uv2;
		Color color;
		Vector3 normal;

		/// <summary>
		/// 12 + 16 + 16 + 4 + 12 = 60 bytes, which matches the last element's offset of 48 plus the
		/// 12-byte normal. Any change to the fields must update both this value and VertexElements.
		/// </summary>
		public static int SizeInBytes { get { return 60; } }

		public VertPosUV4UV4ColNorm( Vector3 pos, Vector4 tex, Vector4 tex2, Color col, Vector3 norm )
		{
			position = pos;
			uv1 = tex;
			uv2 = tex2;
			color = col;
			normal = norm;
		}

		public Vector3 Position
		{
			get { return position; }
			set { position = value; }
		}

		public Vector4 UV1
		{
			get { return uv1; }
			set { uv1 = value; }
		}

		public Vector4 UV2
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
		/// The offsets follow the field order: position at 0, UV1 at 12, UV2 at 28, colour (4
		/// bytes) at 44, normal at 48. UV1 and UV2 become texture coordinate channels 0 and 1.
		/// </summary>
		public readonly static VertexElement[] VertexElements = new[]
			{
				new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
				new VertexElement(12, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 0),
				new VertexElement(28, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 1),
				new VertexElement(44, VertexElementFormat.Color, VertexElementUsage.Color, 0),
				new VertexElement(48, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
			};
	}
}
