/*
 * Draws one textured quad in world space through an effect loaded by name. The static constructor
 * fills four corners of a unit square centred on the origin, and init must run before draw so that
 * the effect exists. draw scales the square by size, rotates it about axis by angle, moves it to
 * pos, sets the effect parameters and draws two indexed triangles. The vertex declaration is
 * created on the first draw and reused after that.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Elnevo.Graphics
{
	public static class SimpleQuad
	{
		static VertexPositionTexture[] mVerts;
		/// <summary>
		/// Two triangles, 0-1-2 and 0-2-3, share the diagonal from corner 0 to corner 2.
		/// </summary>
		static int[] mIndices = { 0, 1, 2, 0, 2, 3 };
		static Effect mEffect = null;

		static VertexDeclaration vdecl = null;

		static SimpleQuad()
		{
			mVerts = new VertexPositionTexture[4];
			mVerts[0].Position = new Vector3( -0.5f, -0.5f, 0f );
			// The bottom corners (y = -0.5) take V = 1, so the top row of the texture maps to the
			// top of the quad.
			mVerts[0].TextureCoordinate = new Vector2( 0f, 1f );
			mVerts[1].Position = new Vector3( -0.5f, 0.5f, 0f );
			mVerts[1].TextureCoordinate = new Vector2( 0f, 0f );
			mVerts[2].Position = new Vector3( 0.5f, 0.5f, 0f );
			mVerts[2].TextureCoordinate = new Vector2( 1f, 0f );
			mVerts[3].Position = new Vector3( 0.5f, -0.5f, 0f );
			mVerts[3].TextureCoordinate = new Vector2( 1f, 1f );
		}

		public static void init( ContentManager content, string effect )
		{
			mEffect = content.Load<Effect>( effect );
		}

		public static void draw( GraphicsDevice device, ref Matrix viewProj, Texture2D tex, ref Vector3 pos, ref Vector3 axis, float angle, ref Vector2 size )
		{
			// Scale comes first, then rotation, then translation, so size stretches the quad
			// within its own plane: size (2, 3) puts the corners at ±1 by ±1.5 before it is turned
			// and moved.
			Matrix transform = Matrix.CreateScale( new Vector3( size.X, size.Y, 1f ) ) *
									 Matrix.CreateFromAxisAngle( axis, angle ) *
									 Matrix.CreateTranslation( pos );

			mEffect.Parameters["World"].SetValue( transform );
			mEffect.Parameters["ViewProjection"].SetValue( viewProj );
			mEffect.Parameters["Texture"].SetValue( tex );

			if( vdecl == null ) vdecl = new VertexDeclaration( VertexPositionTexture.VertexElements );
			device.VertexDeclaration = vdecl;

			mEffect.Begin();
			mEffect.CurrentTechnique.Passes[0].Begin();
			device.DrawUserIndexedPrimitives<VertexPositionTexture>( PrimitiveType.TriangleList, mVerts, 0, 4, mIndices, 0, 2 );
			mEffect.CurrentTechnique.Passes[0].End();
			mEffect.End();
		}
	}
}
