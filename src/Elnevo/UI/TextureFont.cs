using System;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Elnevo.Utilities;

namespace Elnevo.UI 
{
	/// <summary>
	/// Draws text from a bitmap font whose glyph rectangles come from an XML file; calls to
	/// drawString must fall between begin() and end().
	/// </summary>
	public class TextureFont
	{
		private static char[] _separators = new char[] { ',' };
		private static char[] _lineSeparator = new char[] { '\n' };
		private static char[] _wordSeparator = new char[] { ' ' };

		private string _TextureFile;
		private Texture2D _Texture;
		private Dictionary<char, Rectangle> _Glyphs = new Dictionary<char, Rectangle>();
		private SpriteBatch _SpriteBatch;

		/// <summary>
		/// Creates a TextureFont starting with the specified .XML file.
		/// </summary>
		/// <param name="filename">Path to the file with the glyph information</param>
		/// <param name="device">XNA Graphicsdevice</param>
		/// <param name="cmgr">Content Manager</param>
		public TextureFont(string filename, GraphicsDevice device, ContentManager cmgr)
		{
			//Load metrics for how each character is mapped to the texture
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(FileFinder.getFullPathTo(filename));
			XmlElement root = doc.DocumentElement;
			XmlNodeList n = root.GetElementsByTagName("Texture");
			_TextureFile = n[0].Attributes.GetNamedItem("filename").Value;

			//Load texture file
			_Texture = cmgr.Load<Texture2D>(_TextureFile);

			n = root.GetElementsByTagName("Glyph");
			for (int i = 0; i < n.Count; i++)
			{
				// Only the first character of the value attribute is used, so a later Glyph with
				// the same character replaces the earlier one.
				char val = n[i].Attributes.GetNamedItem("value").Value[0];
				Rectangle r = new Rectangle();
				r.X = int.Parse(n[i].Attributes.GetNamedItem("left").Value);
				r.Y = int.Parse(n[i].Attributes.GetNamedItem("top").Value);
				r.Width = int.Parse(n[i].Attributes.GetNamedItem("width").Value);
				r.Height = int.Parse(n[i].Attributes.GetNamedItem("height").Value);
				_Glyphs[val] = r;
			}

			// The font owns its own SpriteBatch, so its begin/end pair is separate from any other
			// batch the caller uses.
			_SpriteBatch = new SpriteBatch(device);
		}

		/// <summary>
		/// Begins drawing
		/// </summary>
		public void begin()
		{
			// Deferred sorting draws glyphs in the order they are issued, so later characters
			// overlap earlier ones.
			_SpriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.None, Matrix.Identity);
		}

		/// <summary>
		/// Draws the specified string, and interprets '{' and '}' characters as color.
		/// </summary>
		/// <param name="text">Text to draw.</param>
		/// <param name="position">Position to draw at.</param>
		/// <param name="scale">Horizontal and vertical scale.</param>
		/// <param name="color">Color to draw it in</param>
		/// <param name="ignoreColor">Set to true to ignore embedded colors</param>
		public void drawString(ref string text, Vector2 position, Vector2 scale, Color color, bool ignoreColor)
		{
			Vector2 endPosition = position;
			Color curColor = color;

			for (int i = 0; i < text.Length; i++)
			{
				// A '{' with no '}' after it is not a code, and draws as a character.
				if (text[i] == '{' && text.IndexOf("}", i, StringComparison.InvariantCultureIgnoreCase) >= 0)
				{
					int endOfCommand = text.IndexOf("}", i, StringComparison.InvariantCultureIgnoreCase);
					// For "{col:255,0,0}" starting at i, cmd is "col:255,0,0".
					String cmd = text.Substring(i + 1, endOfCommand - (i + 1));
					
					// Codes that are not "col:", or any code while ignoreColor is set, are still
					// skipped but leave the colour unchanged.
					if (cmd.StartsWith("col:") && !ignoreColor)
					{
						// Fewer than three numbers throws, and so does any value outside 0 to 255.
						string[] numStrings = cmd.Substring(4).Split(_separators);
						byte r = byte.Parse(numStrings[0], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat);
						byte g = byte.Parse(numStrings[1], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat);
						byte b = byte.Parse(numStrings[2], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat);
						// Keeps the caller's alpha when only three numbers are given, so fades
						// still apply to coloured text.
						byte a = color.A;	//Retain original alpha
						if (numStrings.Length > 3)
						{
							a = byte.Parse(numStrings[3], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat);
						}

						curColor = new Color(r, g, b, a);
					}

					// Jumps to the '}', so the loop's i++ resumes on the next character after the
					// code.
					i = endOfCommand;
					continue;
				}
				Rectangle r2;
				if (_Glyphs.ContainsKey(text[i]))
				{
					r2 = _Glyphs[text[i]];
				}
				else
				{
					// Characters that are not in the font draw as '?', so the font file must
					// define '?' or this lookup throws.
					r2 = _Glyphs['?'];
				}

				Vector2 size = new Vector2(r2.Width * scale.X, r2.Height * scale.Y);
				// Glyphs are vertically centred on position.Y; a 20-pixel glyph at scale 1 is
				// drawn from Y-10.
				_SpriteBatch.Draw(_Texture, new Rectangle((int)endPosition.X, (int)(endPosition.Y - size.Y/2.0f), (int)(r2.Width * scale.X), (int)(r2.Height * scale.Y)), r2, curColor);
								
				endPosition.X += r2.Width * scale.X;
			}
			
		}

		/// <summary>
		/// Draws the specified string, and interprets '{' and '}' characters as color.
		/// </summary>
		/// <param name="text">Text to draw.</param>
		/// <param name="position">Position to draw at.</param>
		/// <param name="scale">Horizontal and vertical scale.</param>
		/// <param name="color">Color to draw it in</param>
		public void drawString(ref string text, Vector2 position, Vector2 scale, Color color)
		{
			drawString(ref text, position, scale, color, false);
		}

		/// <summary>
		/// Draws the specified string, and interprets '{' and '}' characters as color.
		/// </summary>
		/// <param name="text">Text to draw.</param>
		/// <param name="position">Position to draw at.</param>
		/// <param name="color">Color to draw it in</param>
		public void drawString(ref string text, Vector2 position, Color color)
		{
			drawString(ref text, position, new Vector2(1,1), color, false);
		}

		/// <summary>
		/// Draws the specified string, and interprets '{' and '}' characters as color.
		/// </summary>
		/// <param name="text">Text to draw.</param>
		/// <param name="position">Position to draw at.</param>
		/// <param name="color">Color to draw it in</param>
		/// <param name="ignoreColor">Set to true to ignore embedded colors</param>
		public void drawString(ref string text, Vector2 position, Color color, bool ignoreColor)
		{
			drawString(ref text, position, new Vector2(1, 1), color, ignoreColor);
		}

		public void drawString(string text, Vector2 position, Color color)
		{
			drawString(ref text, position, new Vector2(1, 1), color, false);
		}

		public void drawString(string text, Vector2 position, Color color, bool ignoreColor)
		{
			drawString(ref text, position, new Vector2(1, 1), color, ignoreColor);
		}

		public void drawString(string text, Vector2 position, Vector2 scale, Color color)
		{
			drawString(ref text, position, scale, color, false);
		}

		public void drawString(string text, Vector2 position, Vector2 scale, Color color, bool ignoreColor)
		{
			drawString(ref text, position, scale, color, ignoreColor);
		}

		/// <summary>
		/// Draws the specified string, and interprets '{' and '}' characters as color.
		/// </summary>
		/// <param name="text">Text to draw.</param>
		/// <param name="position">Position to draw at.</param>
		/// <param name="scale">Horizontal and vertical scale.</param>
		/// <param name="color">Color to draw it in</param>
		public void drawStringCentered(ref string text, Vector2 position, Vector2 scale, Color color)
		{
			// Centres horizontally only: a text 100 pixels wide at X=400 starts at X=350. The
			// width counts only the widest line.
			drawString(ref text, position - new Vector2(stringWidth(ref text, scale.X) / 2.0f, 0), scale, color, false);
		}

		/// <summary>
		/// Draws the specified string, and interprets '{' and '}' characters as color.
		/// </summary>
		/// <param name="text">Text to draw.</param>
		/// <param name="position">Position to draw at.</param>
		/// <param name="scale">Horizontal and vertical scale.</param>
		/// <param name="color">Color to draw it in</param>
		public void drawStringCentered(string text, Vector2 position, Vector2 scale, Color color)
		{
			drawString(ref text, position - new Vector2(stringWidth(ref text, scale.X) / 2.0f, 0), scale, color, false);
		}

		/// <summary>
		/// Draws the specified string, and interprets '{' and '}' characters as color.
		/// </summary>
		/// <param name="text">Text to draw.</param>
		/// <param name="position">Position to draw at.</param>
		/// <param name="scale">Horizontal and vertical scale.</param>
		/// <param name="color">Color to draw it in</param>
		/// <param name="ignoreColor">Set to true to ignore embedded colors</param>
		public void drawStringCentered(ref string text, Vector2 position, Vector2 scale, Color color, bool ignoreColor)
		{
			drawString(ref text, position - new Vector2(stringWidth(ref text, scale.X) / 2.0f, 0), scale, color, ignoreColor);
		}

		/// <summary>
		/// Draws the specified string, and interprets '{' and '}' characters as color.
		/// </summary>
		/// <param name="text">Text to draw.</param>
		/// <param name="position">Position to draw at.</param>
		/// <param name="scale">Horizontal and vertical scale.</param>
		/// <param name="color">Color to draw it in</param>
		/// <param name="ignoreColor">Set to true to ignore embedded colors</param>
		public void drawStringCentered(string text, Vector2 position, Vector2 scale, Color color, bool ignoreColor)
		{
			drawString(ref text, position - new Vector2(stringWidth(ref text, scale.X) / 2.0f, 0), scale, color, ignoreColor);
		}

		/// <summary>
		/// Draws the specified string, and interprets '{' and '}' characters as color.
		/// </summary>
		/// <param name="text">Text to draw.</param>
		/// <param name="position">Position to draw at.</param>
		/// <param name="color">Color to draw it in</param>
		public void drawStringCentered(ref string text, Vector2 position, Color color)
		{
			drawStringCentered(ref text, position, new Vector2(1, 1), color, false);
		}

		/// <summary>
		/// Draws the specified string, and interprets '{' and '}' characters as color.
		/// </summary>
		/// <param name="text">Text to draw.</param>
		/// <param name="position">Position to draw at.</param>
		/// <param name="color">Color to draw it in</param>
		public void drawStringCentered(string text, Vector2 position, Color color)
		{
			drawStringCentered(ref text, position, new Vector2(1, 1), color, false);
		}

		/// <summary>
		/// Draws the specified string, and interprets '{' and '}' characters as color.
		/// </summary>
		/// <param name="text">Text to draw.</param>
		/// <param name="position">Position to draw at.</param>
		/// <param name="color">Color to draw it in</param>
		/// <param name="ignoreColor">Set to true to ignore embedded colors</param>
		public void drawStringCentered(ref string text, Vector2 position, Color color, bool ignoreColor)
		{
			drawStringCentered(ref text, position, new Vector2(1, 1), color, ignoreColor);
		}

		/// <summary>
		/// Draws the specified string, and interprets '{' and '}' characters as color.
		/// </summary>
		/// <param name="text">Text to draw.</param>
		/// <param name="position">Position to draw at.</param>
		/// <param name="color">Color to draw it in</param>
		/// <param name="ignoreColor">Set to true to ignore embedded colors</param>
		public void drawStringCentered(string text, Vector2 position, Color color, bool ignoreColor)
		{
			drawStringCentered(ref text, position, new Vector2(1, 1), color, ignoreColor);
		}

		/// <summary>
		/// Draws the specifed string, and wraps it around as needed
		/// </summary>
		/// <param name="text">Text to draw.</param>
		/// <param name="position">Position to draw at.</param>
		/// <param name="scale">Horizontal and vertical scale.</param>
		/// <param name="color">Color to draw it in</param>
		/// <param name="ignoreColor">Set to true to ignore embedded colors</param>
		/// <param name="maxWidth">Maximum width for the wrapped text</param>
		/// <param name="lineSpacing">Percentage line-spacing to apply (1=100%)</param>
		public void drawStringWrap(ref string text, Vector2 position, Vector2 scale, Color color, bool ignoreColor, float maxWidth, float lineSpacing)
		{
			Vector2 endPosition = position;
			float lineWidth = position.X + maxWidth;
			// A row is the 'X' glyph's height as drawn, times the line spacing; the font must
			// define 'X'.
			float lineHeight = rectForCharacter('X').Height * scale.Y * lineSpacing;
			Color curColor = color;

			// Explicit '\n' breaks are kept before any wrapping, so every source line starts on a
			// new row.
			String[] lines = text.Split(_lineSeparator);	//Break apart into manual lines first...
			foreach (String line in lines)
			{
				String[] words = line.Split(_wordSeparator);	//Next, break apart into words...

				foreach (String word in words)	//Finally, go through each word and figure out where to wrap...
				{
					// The trailing space is counted in the width check, so a word that would only
					// fit without its space still wraps.
					String finalWord = word + " ";
					float thisWordWidth = stringWidth(finalWord, scale.X);
					// A word wider than maxWidth is never split; it moves to a new row and
					// overflows there.
					if (endPosition.X + thisWordWidth > lineWidth)
					{
						endPosition.X = position.X;	//Start over at the starting horiz position
						endPosition.Y += lineHeight;
					}

					for (int i = 0; i < finalWord.Length; i++)
					{
						// A colour code must not contain a space, because words are split on
						// spaces before codes are parsed.
						if (finalWord[i] == '{' && finalWord.IndexOf("}", i, StringComparison.InvariantCultureIgnoreCase) >= 0)
						{
							int endOfCommand = finalWord.IndexOf("}", i, StringComparison.InvariantCultureIgnoreCase);
							String cmd = finalWord.Substring(i + 1, endOfCommand - (i + 1));

							if (cmd.StartsWith("col:") && !ignoreColor)
							{
								string[] numStrings = cmd.Substring(4).Split(_separators);
								byte r = byte.Parse(numStrings[0], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat);
								byte g = byte.Parse(numStrings[1], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat);
								byte b = byte.Parse(numStrings[2], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat);
								// Unlike drawString, a three-number code here sets full alpha
								// rather than keeping the caller's.
								byte a = 255;
								if (numStrings.Length > 3)
								{
									a = byte.Parse(numStrings[3], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat);
								}

								curColor = new Color(r, g, b, a);
							}

							i = endOfCommand;
							continue;
						}
						Rectangle r2;
						if (_Glyphs.ContainsKey(finalWord[i]))
						{
							r2 = _Glyphs[finalWord[i]];
						}
						else if (finalWord[i] == '\r')	//Keyboards do weird things sometimes...ignore carriage returns
						{
							r2 = new Rectangle(0,0,0,0);
						}
						else
						{
							r2 = _Glyphs['?'];
						}

						// Unlike drawString, glyphs here are placed with their top at
						// endPosition.Y, not centred on it.
						_SpriteBatch.Draw(_Texture, new Rectangle((int)endPosition.X, (int)endPosition.Y, (int)(r2.Width * scale.X), (int)(r2.Height * scale.Y)), r2, curColor);

						endPosition.X += r2.Width * scale.X;
					}
				}
				// Each source line ends with a line feed, so the call's last row also moves Y down
				// by one line.
				endPosition.X = position.X;
				endPosition.Y += lineHeight;
			}
		}

		public void drawStringWrap(string text, Vector2 position, Vector2 scale, Color color, bool ignoreColor, float maxWidth, float lineSpacing)
		{
			drawStringWrap(ref text, position, scale, color, ignoreColor, maxWidth, lineSpacing);
		}

		/// <summary>
		/// Tells the font that you're done drawing.
		/// </summary>
		public void end()
		{
			_SpriteBatch.End();
		}

		/// <summary>
		/// Returns the width of the specified string.
		/// </summary>
		/// <param name="text">Text to measure</param>
		/// <param name="horizScale">Horizontal scale that will be drawn</param>
		/// <returns>Size of String</returns>
		public int stringWidth(ref string text, float horizScale)
		{
			// Measures the widest '\n'-separated line, skipping colour codes; an unclosed '{'
			// is measured as a character, as drawString draws it.
			float curWidth = 0;
			float maxWidth = 0;
			for (int i = 0; i < text.Length; i++)
			{
				if (text[i] == '{' && text.IndexOf("}", i, StringComparison.InvariantCultureIgnoreCase) >= 0)
				{
					int endOfCommand = text.IndexOf("}", i, StringComparison.InvariantCultureIgnoreCase);
					i = endOfCommand;
				}
				else if (text[i] == '\n')
				{
					curWidth = 0;
				}
				else
				{
					// Unknown characters are measured as '?', the same glyph drawString draws for
					// them.
					curWidth += _Glyphs.ContainsKey(text[i]) ? _Glyphs[text[i]].Width * horizScale : _Glyphs['?'].Width * horizScale;
					maxWidth = Math.Max(maxWidth, curWidth);
				}
			}
			return (int)maxWidth;
		}

		/// <summary>
		/// Returns the width of the specified string.
		/// </summary>
		/// <param name="text">Text to measure</param>
		/// <param name="horizScale">Horizontal scale that will be drawn</param>
		/// <returns>Size of String</returns>
		public int stringWidth(string text, float horizScale)
		{
			return stringWidth(ref text, horizScale);
		}

		/// <summary>
		/// Does not reset on '\n' and skips unknown characters, so for such text the result differs
		/// from stringWidth.
		/// </summary>
		public Vector2 stringSize(string text, Vector2 scale)
		{
			Vector2 size = Vector2.Zero;
			for (int i = 0; i < text.Length; i++)
			{
				if (text[i] == '{' && text.IndexOf("}", i, StringComparison.InvariantCultureIgnoreCase) >= 0)
				{
					int endOfCommand = text.IndexOf("}", i, StringComparison.InvariantCultureIgnoreCase);
					i = endOfCommand;
				}
				else if (_Glyphs.ContainsKey(text[i]))
				{
					size.X += _Glyphs[text[i]].Width * scale.X;
					size.Y = Math.Max(size.Y, _Glyphs[text[i]].Height * scale.Y);
				}
			}
			return size;
		}

		/// <summary>
		/// Measures the height of the specified string wrapped around at the specified width.
		/// </summary>
		/// <param name="text">String to measure</param>
		/// <param name="scale">Horizontal and vertical scale to apply when drawing</param>
		/// <param name="maxWidth">Maximum width for a line</param>
		/// <param name="lineSpacing">Line spacing</param>
		/// <returns>Total height of text</returns>
		public float stringHeightWrap(string text, Vector2 scale, float maxWidth, float lineSpacing)
		{
			Vector2 endPosition = Vector2.Zero;
			float lineWidth = maxWidth;
			float lineHeight = rectForCharacter('X').Height * scale.Y * lineSpacing;

			String[] lines = text.Split(_lineSeparator);	//Break apart into manual lines first...
			foreach (String line in lines)
			{
				String[] words = line.Split(_wordSeparator);	//Next, break apart into words...

				foreach (String word in words)	//Finally, go through each word and figure out where to wrap...
				{
					// Empty words come from double spaces or a leading space; drawStringWrap still
					// advances by a space for them, so its rows can wrap differently.
					if (word == "")
						continue;

					String finalWord = word + " ";
					float thisWordWidth = stringWidth(finalWord, scale.X);
					if (endPosition.X + thisWordWidth > lineWidth)
					{
						endPosition.X = 0;	//Start over at the starting horiz position
						endPosition.Y += lineHeight;
					}

					for (int i = 0; i < finalWord.Length; i++)
					{
						if (finalWord[i] == '{' && finalWord.IndexOf("}", i, StringComparison.InvariantCultureIgnoreCase) >= 0)
						{
							int endOfCommand = finalWord.IndexOf("}", i, StringComparison.InvariantCultureIgnoreCase);
							i = endOfCommand;
						}
						else
						{
							Rectangle r2;
							if (_Glyphs.ContainsKey(finalWord[i]))
							{
								r2 = _Glyphs[finalWord[i]];
							}
							else if (finalWord[i] == '\r')	//Keyboards do weird things sometimes...ignore carriage returns
							{
								r2 = new Rectangle(0,0,0,0);
							}
							else
							{
								r2 = _Glyphs['?'];
							}

							endPosition.X += r2.Width * scale.X;
						}
					}
				}
				endPosition.X = 0;	//Start over at the starting horiz position
				endPosition.Y += lineHeight;
			}
			// Counts every row, including the final line feed; two short lines with a 20-unit line
			// height give 40.
			return endPosition.Y;
		}

		/// <summary>
		/// Rectangle region that a character is stored in in the texture
		/// </summary>
		/// <param name="ch">Character to test</param>
		/// <returns>Region in texture for that character</returns>
		public Rectangle rectForCharacter(char ch)
		{
			return _Glyphs[ch];
		}
	}
}
