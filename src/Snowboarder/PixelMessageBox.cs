/*
 * Renders the base MessageBox as a centred, semi-transparent black panel with a white border and
 * wrapped text, and broadcasts when it opens and closes. Initialize creates a sprite batch, the
 * texture font named at construction and a small white texture, which is tinted for every
 * rectangle. Draw joins the message and the button prompts, measures the result with the font to
 * size the panel, and draws the panel with the sprite batch. It then draws the text twice: a black
 * offset pass and a white pass on top. show and hide call the base class and then send a
 * MessageBoxMessage to all categories.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Elnevo.Graphics;
using Snowboarder;
using Elnevo.UI;
using Elnevo.Messaging;

namespace Snowboarder
{
	class PixelMessageBox : MessageBox
	{
		protected SpriteBatch _SB;
		protected string _FontFile;
		protected TextureFont _Font;
		protected Texture2D _BackTex;

		public PixelMessageBox( Game game, string font ) : base( game )
		{
			_FontFile = font;
		}

		public override void Initialize()
		{
			base.Initialize();

			_SB = new SpriteBatch( Game.GraphicsDevice );
			_Font = new TextureFont( _FontFile, Game.GraphicsDevice, Game.Content );

			_BackTex = new Texture2D( GraphicsDevice, 2, 2, false, SurfaceFormat.Color );
			// The texture is all white, so the colour passed to each sprite draw is the colour
			// that appears.
			Color[] _BackData = new[] { Color.White, Color.White, Color.White, Color.White };
			_BackTex.SetData<Color>( _BackData );
		}

		public override void Draw( GameTime gameTime )
		{
			base.Draw( gameTime );

			// A blank line separates the message from the prompt row. Each of the four slots with
			// a non-null message adds its prompt, a space, the message and three spaces.
			string text = _Message + "\n\n";
			for( int i = 0; i < 4; i++ )
			{
				if( _ButtonMessages[i] != null )
				{
					text += _ButtonPrompts[i] + " " + _ButtonMessages[i] + "   ";
				}
			}

			if( text != null )
			{
				// The width comes from a single unwrapped line plus 8. The cutoff is that width
				// capped at 60% of the screen width, plus 1, so short text keeps its own width and
				// long text wraps. The height is then measured with wrapping at that cutoff and
				// line spacing 1.5.
				float width = _Font.stringWidth( ref text, 4f * ScreenCoord.ResConvertFactor.X ) + 8;
				float cutoffWidth = Math.Min( ScreenCoord.toScreen( new ScreenCoord( .6f, 0f ) ).X, width ) + 1;
				float height = _Font.stringHeightWrap( text, new Vector2( 4f, 4f ) * ScreenCoord.ResConvertFactor, cutoffWidth, 1.5f );
				
				// The panel is centred on the screen, with a margin of 10 on the left, right and
				// top and 16 at the bottom.
				Rectangle box = ScreenCoord.toRectangle( new ScreenCoord( 0.5f, 0.5f, -cutoffWidth * 0.5f - 10, -height / 2f - 10f ), new ScreenCoord( 0.5f, 0.5f, cutoffWidth * 0.5f + 10, height / 2f + 16f ) );
				
				_SB.Begin( SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.None );
				_SB.Draw( _BackTex, box, new Color(0f,0f,0f,0.8f) );
				// Four white strips, each 4 units thick scaled by ResConvertFactor, lie along the
				// left, right, top and bottom edges inside the panel.
				_SB.Draw( _BackTex, new Rectangle( box.Left, box.Top, (int)(4 * ScreenCoord.ResConvertFactor.X), box.Height ), Color.White );
				_SB.Draw( _BackTex, new Rectangle( (int)(box.Left + box.Width - 4 * ScreenCoord.ResConvertFactor.X), box.Top, (int)(4 * ScreenCoord.ResConvertFactor.X), box.Height ), Color.White );
				_SB.Draw( _BackTex, new Rectangle( box.Left, box.Top, box.Width, (int)(4 * ScreenCoord.ResConvertFactor.Y) ), Color.White );
				_SB.Draw( _BackTex, new Rectangle( box.Left, (int)(box.Bottom - 4 * ScreenCoord.ResConvertFactor.Y), box.Width, (int)(4 * ScreenCoord.ResConvertFactor.Y) ), Color.White );
				_SB.End();

				_Font.begin();
				// Point sampling keeps the scaled glyph pixels hard-edged.
				GraphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
				// The first pass draws in black, shifted right by 4 scaled units. The second pass
				// draws white at the unshifted position over it.
				_Font.drawStringWrap( text, ScreenCoord.toScreen( new ScreenCoord( .5f, .5f, -cutoffWidth * 0.5f, -height / 2f ) ) + new Vector2(4*ScreenCoord.ResConvertFactor.X, 0),
									  new Vector2( 4f, 4f ) * ScreenCoord.ResConvertFactor, Color.Black, true, cutoffWidth, 1.5f );
				_Font.drawStringWrap( text, ScreenCoord.toScreen( new ScreenCoord( .5f, .5f, -cutoffWidth * 0.5f, -height / 2f ) ),
								new Vector2( 4f, 4f ) * ScreenCoord.ResConvertFactor, Color.White, false, cutoffWidth, 1.5f );
				_Font.end();
			}
		}

		public override void show( string message, string Abuttonprompt, string Bbuttonprompt, string Xbuttonprompt, string Ybuttonprompt, MessageBoxAction action )
		{
			base.show( message, Abuttonprompt, Bbuttonprompt, Xbuttonprompt, Ybuttonprompt, action );
			// The message carries true here and false in hide, so listeners can tell an opening
			// from a closing.
			BroadcastManager.messageTx( (int)MessageCategories.ALL, new MessageBoxMessage( true ) );
		}

		public override void hide()
		{
			base.hide();
			BroadcastManager.messageTx( (int)MessageCategories.ALL, new MessageBoxMessage( false ) );
		}

	}
}
