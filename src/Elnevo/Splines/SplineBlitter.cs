/*
 * Draws a BezierSpline2D as coloured lines in the XY plane at z = 0. drawSplineLine hands each
 * consecutive pair of points to drawSplineSectionLine. That method samples the section at evenly
 * spaced ratios into a line strip and can also draw the handle lines and point markers. Every call
 * shares one static vertex declaration, created on first use, and replaces the static vertex
 * array.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Elnevo.Splines;

namespace Elnevo.Splines
{
	public static class SplineBlitter
	{
		public static void drawSplineSectionLine( GraphicsDevice gd, BezierSpline2D s, int sectionIndex, int divisions, bool drawPoints, Color mainColor )
		{
			if (_vertDecl == null)
			{
				_vertDecl = new VertexDeclaration(VertexPositionColor.VertexElements);
			}
			gd.VertexDeclaration = _vertDecl;

			float ratio = 0f;
			// With divisions = 4, step is 0.25 and the samples fall at ratios 0, 0.25, 0.5, 0.75
			// and about 1.
			float step = 1f / divisions;

			// divisions + 1 vertices form exactly divisions segments, which is the primitive count
			// passed to the line strip.
			mVerts = new VertexPositionColor[divisions + 1];
			for (int i = 0; i <= divisions; i++)
			{
				mVerts[i] = new VertexPositionColor(new Vector3(s.calculatePointOnSegment(sectionIndex, ratio), 0f), mainColor);
				ratio += step;
			}
			gd.DrawUserPrimitives<VertexPositionColor>(Microsoft.Xna.Framework.Graphics.PrimitiveType.LineStrip, mVerts, 0, divisions);

			if (drawPoints)
			{
				// The first line runs from this point's centre to its handle2, and the second from
				// the next point's centre to its handle1. The same four vertices are then drawn as
				// 3-pixel points.
				mVerts = new VertexPositionColor[4];
				mVerts[0] = new VertexPositionColor(new Vector3(s.Points[sectionIndex].center, 0f), Color.Yellow);
				mVerts[1] = new VertexPositionColor(new Vector3(s.Points[sectionIndex].handle2, 0f), Color.Green);
				mVerts[2] = new VertexPositionColor(new Vector3(s.Points[sectionIndex + 1].center, 0f), Color.Yellow);
				mVerts[3] = new VertexPositionColor(new Vector3(s.Points[sectionIndex + 1].handle1, 0f), Color.Green);
				gd.DrawUserPrimitives<VertexPositionColor>(Microsoft.Xna.Framework.Graphics.PrimitiveType.LineList, mVerts, 0, 2);

				gd.RenderState.PointSize = 3;
				gd.DrawUserPrimitives<VertexPositionColor>(Microsoft.Xna.Framework.Graphics.PrimitiveType.PointList, mVerts, 0, 4);
			}
		}

		public static void drawSplineLine( GraphicsDevice gd, BezierSpline2D s, int divisions, bool drawPoints )
		{
			// A spline with n points has n - 1 sections, so a spline with fewer than two points
			// draws nothing. This overload colours every section red.
			for (int k = 0; k < s.Points.Count - 1; k++)
			{
				drawSplineSectionLine( gd, s, k, divisions, drawPoints, Color.Red );
			}
		}

		/// <summary>
		/// Same walk as the overload above, but with the caller's colour.
		/// </summary>
		public static void drawSplineLine( GraphicsDevice gd, BezierSpline2D s, int divisions, bool drawPoints, Color col )
		{
			for( int k = 0; k < s.Points.Count - 1; k++ )
			{
				drawSplineSectionLine( gd, s, k, divisions, drawPoints, col );
			}
		}

		static VertexDeclaration _vertDecl = null;
		static VertexPositionColor[] mVerts;
	}
}
