using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Snowboarder
{
	/// <summary>
	/// Draws a bar graph from a percentage, where each individual "pixel" in the graph represents a block.
	/// Think: the health or resource bars in older Zelda games.
	/// </summary>
	public class PixelProgressBar
	{
		public enum ProgressBarDirection
		{
			Vertical,
			Horizontal
		}

		private float _Progress				= 0f;
		private Rectangle _BorderRect		= Rectangle.Empty;
		private Texture2D _Tex				= null;
		Color _BorderColor					= new Color(0f, 0f, 0f, 0.65f);
		Color _ProgressColor				= Color.Magenta;
		List<Rectangle> _ProgressRects		= new List<Rectangle>();

		/// <summary>
		/// Creates the pixel progress bar.
		/// </summary>
		/// <param name="screenRect">The screen rectangle to fill with the bar.</param>
		/// <param name="dir">The direction of the bar</param>
		/// <param name="divisions">The number of divisions in the bar.</param>
		/// <param name="borderthickness">The thickness of the border.</param>
		public PixelProgressBar( Rectangle screenRect, ProgressBarDirection dir, int divisions, int borderthickness, GraphicsDevice device )
		{
			// Create small texture, which we'll scale up.

			Color[] initTex = { Color.White, Color.White, Color.White, Color.White };
			// A 2x2 white texture is tinted and stretched over each rectangle when drawn.
			_Tex = new Texture2D( device, 2, 2 );
			_Tex.SetData( initTex );
			
			_BorderRect = screenRect;
			// The inner rect is inset by the border thickness on every side, so a 100x20 bar with
			// thickness 2 leaves 96x16 for the blocks.
			Rectangle progressRect = new Rectangle( _BorderRect.Left + borderthickness, _BorderRect.Top + borderthickness, _BorderRect.Width - borderthickness * 2, _BorderRect.Height - borderthickness * 2 );


			// Compute
			int totalProgressBarPixels = ( dir == ProgressBarDirection.Horizontal ) ? progressRect.Width : progressRect.Height;
			int dividers = ( divisions - 1 );
			int borderPixels = dividers * borderthickness;

			// Each gap between blocks is one border thickness wide; for example 96 pixels, 4
			// divisions and thickness 2 give (96 - 6) / 4 = 22.5 pixels per block.
			float divisionSize = (float)( totalProgressBarPixels - borderPixels  ) / divisions;

			Vector2 divisionV2;
			if( dir == ProgressBarDirection.Horizontal )
			{
				divisionV2 = new Vector2( divisionSize, progressRect.Height );
			}
			else
			{
				divisionV2 = new Vector2( progressRect.Width, divisionSize );
			}

			Vector2 v2 = new Vector2( progressRect.X, progressRect.Y );
			for( int i = 0; i < divisions; ++i )
			{
				// Block sizes and positions are truncated to whole pixels, so fractional sizes can
				// leave a few unfilled pixels at the far end.
				Rectangle r = new Rectangle( (int)v2.X, (int)v2.Y, (int)divisionV2.X, (int)divisionV2.Y );
				_ProgressRects.Add( r );

				if( dir == ProgressBarDirection.Horizontal )
				{
					v2.X += ( divisionV2.X + borderthickness );
				}
				else
				{
					v2.Y += ( divisionV2.Y + borderthickness );
				}
			}
		}

			/// <summary>
		/// Draws the bar for the provided SpriteBatch.
		/// </summary>
		/// <param name="sb">The SpriteBatch to draw with.</param>
		public void draw( SpriteBatch sb )
		{
			// The border fill is drawn first so the blocks are painted over it and the border
			// shows only in the gaps and edges.
			sb.Draw( _Tex, _BorderRect, _BorderColor );
			// Rounds to the nearest block, so 0.3 of 4 blocks fills 1 and 0.4 fills 2. Progress is
			// not clamped, and a value above 1 would index past the last block.
			int progressCount = (int)( ( _Progress * _ProgressRects.Count ) + .5f );

			for( int i = 0; i < progressCount; ++i )
			{
				sb.Draw( _Tex, _ProgressRects[i], _ProgressColor );
			}
		}
    
    
		#region Accessors

		public float Progress {
			get { return _Progress;	}
			set { _Progress = value; }
		}

		public Color BorderColor {
			get { return _BorderColor;	}
			set { _BorderColor = value; }
		}

		public Color ProgressColor {
			get { return _ProgressColor;	}
			set { _ProgressColor = value; }
		}

		public Rectangle BorderRect {
			get { return _BorderRect; }
		}

		#endregion

	}
}
