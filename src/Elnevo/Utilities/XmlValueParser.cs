/*
 * Static helpers that read typed values from an XmlElement's attributes, with insert overloads
 * that write them back in the layout the parsers expect. Scalar parsers return a default when the
 * attribute is absent, and shorter overloads fall back to 0 and to the attribute "val" ("time" for
 * spans). Vector, rectangle and color parsers split space-separated tokens and take no default, so
 * the attribute must exist with enough tokens.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using System.Xml;
using System.Globalization;


namespace Elnevo.Utilities
{
	public static class XmlValueParser
	{
		#region Methods for converting XML into data.

        public static bool parseBool(XmlElement elem, string att, bool defaultVal)
        {
            if (elem.HasAttribute(att))
            {
                // Only the exact text "1" is true, so "true" gives false. This matches the "1"/"0"
                // that insert writes.
                return elem.GetAttribute(att) == "1";
            }
            return defaultVal;
        }

        public static void insert(XmlElement elem, bool b, string name)
        {
            elem.SetAttribute(name, (b ? "1" : "0"));
        }

		public static byte parseByte( XmlElement elem, string att, byte defaultVal )
		{
			if( elem.HasAttribute( att ) )
            {
                // No culture is passed, so NumberStyles.Any is applied with the current culture.
                // Values above 255 make Byte.Parse throw rather than wrap.
                return Byte.Parse(elem.GetAttribute(att), NumberStyles.Any );
			}
			return defaultVal;
		}

        public static byte parseByte(XmlElement elem, string att)
        {
            return parseByte(elem, att, 0);
        }

        // Default to val as an atrribute name.
        public static byte parseByte(XmlElement elem)
        {
            return parseByte(elem, "val");
        }

        public static void insert(XmlElement elem, byte val, string name)
        {
            elem.SetAttribute(name, val.ToString(CultureInfo.InvariantCulture));
        }

        public static void insert(XmlElement elem, byte val)
        {
            insert(elem, val, "val");
        }

		

		public static int parseInt( XmlElement elem, string name, int defValue )
		{
			if( elem.HasAttribute( name ) )
            {
                // Parses with the current culture, like parseByte. NumberStyles.Any accepts extras
                // such as surrounding whitespace, a sign or thousands separators, and out-of-range
                // values throw.
                return Int32.Parse(elem.GetAttribute(name), NumberStyles.Any );
			}
			return defValue;
		}

        public static int parseInt( XmlElement elem, string name )
        {
            return parseInt(elem, name, 0);
        }

        public static int parseInt(XmlElement elem)
        {
            return parseInt(elem, "val");
        }

        public static void insert(XmlElement elem, int val, string name)
        {
            elem.SetAttribute(name, val.ToString(CultureInfo.InvariantCulture));
        }

        public static void insert(XmlElement elem, int val)
        {
            insert(elem, val, "val");
        }

        public static float parseFloat( XmlElement elem, string att, float defaultVal )
		{
			if( elem.HasAttribute( att ) )
			{
				// Unlike the integer parsers, this uses the invariant culture, so the decimal mark
				// is '.' whatever the machine settings.
				return float.Parse( elem.GetAttribute( att ), CultureInfo.InvariantCulture );
			}
			return defaultVal;
		}

        public static float parseFloat(XmlElement elem, string att)
        {
            return parseFloat(elem, att, 0.0f);
        }

        public static float parseFloat(XmlElement elem)
        {
            return parseFloat(elem, "val");
        }

        public static void insert(XmlElement elem, float val)  
        {
            insert(elem, val, "val");
        }

        public static void insert(XmlElement elem, float val, string name)
        {
            elem.SetAttribute(name, val.ToString(CultureInfo.InvariantCulture));
        }

		public static Vector2 parseVector2( XmlElement elem, string name )
		{
			Vector2 temp = Vector2.Zero;
            
			// Splitting "1.5 2" gives two tokens. Any tokens after the second are ignored, and
			// fewer than two make the indexing throw.
			string[] tokens = elem.GetAttribute( name ).Split( _separators );
			temp.X = float.Parse( tokens[0], CultureInfo.InvariantCulture.NumberFormat );
			temp.Y = float.Parse( tokens[1], CultureInfo.InvariantCulture.NumberFormat );

			return temp;
		}

        public static void insert(XmlElement elem, Vector2 vec, string name)
        {
            // X and Y are joined by one space, the layout parseVector2 splits on.
            elem.SetAttribute(name, vec.X.ToString(CultureInfo.InvariantCulture) + " " + vec.Y.ToString(CultureInfo.InvariantCulture));
        }

		public static Vector3 parseVector3( XmlElement elem, string name )
		{
			Vector3 temp = Vector3.Zero;
            
			string[] tokens = elem.GetAttribute( name ).Split( _separators );
			temp.X = float.Parse( tokens[0], CultureInfo.InvariantCulture.NumberFormat );
			temp.Y = float.Parse( tokens[1], CultureInfo.InvariantCulture.NumberFormat );
			temp.Z = float.Parse( tokens[2], CultureInfo.InvariantCulture.NumberFormat );

			return temp;
		}

		public static Vector3 parseVector3( XmlElement elem, string name, Vector3 defaultVal )
		{
			// Starts from the default and replaces all three components only when the attribute
			// exists.
			Vector3 temp = defaultVal;
			if( elem.HasAttribute( name ) )
			{ 
				string[] tokens = elem.GetAttribute( name ).Split( _separators );
				temp.X = float.Parse( tokens[0], CultureInfo.InvariantCulture.NumberFormat );
				temp.Y = float.Parse( tokens[1], CultureInfo.InvariantCulture.NumberFormat );
				temp.Z = float.Parse( tokens[2], CultureInfo.InvariantCulture.NumberFormat );
			}
			return temp;
		}

		public static Rectangle parseRectangle( XmlElement elem, string name )
		{
			// Rectangles are specifed like so:
			// X Y W H
			Rectangle temp = new Rectangle( 0, 0, 0, 0 );
            
			string[] tokens = elem.GetAttribute( name ).Split( _separators );
			temp.X		= Int32.Parse( tokens[0], CultureInfo.InvariantCulture.NumberFormat );
			temp.Y		= Int32.Parse( tokens[1], CultureInfo.InvariantCulture.NumberFormat );
			temp.Width	= Int32.Parse( tokens[2], CultureInfo.InvariantCulture.NumberFormat );
			temp.Height	= Int32.Parse( tokens[3], CultureInfo.InvariantCulture.NumberFormat );

			return temp;
		}

        public static void insert(XmlElement elem, Rectangle rect, string name)
        {
            // Writes X Y W H in the order parseRectangle reads them back.
            elem.SetAttribute(name, rect.X.ToString(CultureInfo.InvariantCulture) + " " + rect.Y.ToString(CultureInfo.InvariantCulture) + " " + rect.Width.ToString(CultureInfo.InvariantCulture) + " " + rect.Height.ToString(CultureInfo.InvariantCulture) );
        }

		/// <summary>
		/// Parses colors that are being expressed from 0.0 - 1.0 for each component.
		/// </summary>
		/// <param name="elem">The XML element containing the color, eg: <color val="r g b a"/></param>
		/// <param name="name">The name of the attribute</param>
		/// <returns>A microsoft.xna.framework.color</returns>
		public static Color parseColor( XmlElement elem, string name)
		{
			// Alpha stays 1 (opaque) unless a fourth token is given, e.g. "1 0 0" is opaque red
			// and "1 0 0 0.5" is half-transparent red.
			Vector4 temp = Microsoft.Xna.Framework.Vector4.UnitW;
            
			string[] tokens = elem.GetAttribute( name ).Split( _separators );
			temp.X = float.Parse( tokens[0], CultureInfo.InvariantCulture.NumberFormat );
			temp.Y = float.Parse( tokens[1], CultureInfo.InvariantCulture.NumberFormat );
			temp.Z = float.Parse( tokens[2], CultureInfo.InvariantCulture.NumberFormat );
			temp.W = 1.0f;

			if( tokens.Length > 3 )
			{
				temp.W = float.Parse( tokens[3], CultureInfo.InvariantCulture.NumberFormat );
			}

			return new Color( temp );
		}

		/// <summary>
		/// Parses colors that are being expressed from 0 to 255 for each component.
		/// </summary>
		/// <param name="elem">The XML element containing the color, eg: <color val="255 255 255 255"/></param>
		/// <param name="name">The name of the attribute</param>
		/// <returns>A microsoft.xna.framework.color</returns>
		public static Color parseColorByte( XmlElement elem, string name)
		{
            
			string[] tokens = elem.GetAttribute( name ).Split( _separators );
			byte r = byte.Parse( tokens[0], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat );
			byte g = byte.Parse( tokens[1], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat );
			byte b = byte.Parse( tokens[2], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat );
			// Alpha defaults to 255 when only three tokens are given. Components above 255 make
			// byte.Parse throw.
			byte a = 255;

			if( tokens.Length > 3 )
			{
				a = byte.Parse( tokens[3], NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat );
			}

			return new Color( r, g, b, a );
		}

		public static TimeSpan parseTimeSpan(XmlElement elem, string name, TimeSpan defValue)
		{
			if (elem.HasAttribute(name))
			{
				// Called without a culture; it reads text such as "00:05:00", the form insert
				// writes.
				return System.TimeSpan.Parse(elem.GetAttribute(name));
			}
			return defValue;
		}

		public static TimeSpan parseTimeSpan(XmlElement elem, string name)
		{
			// Falls back to five minutes (0 h, 5 min, 0 s) when the attribute is missing.
			return parseTimeSpan(elem, name, new TimeSpan(0, 5, 0));
		}

        // Default to time as an attribute name.
        public static TimeSpan parseTimeSpan(XmlElement elem)
        {
            return parseTimeSpan(elem, "time");
        }

		public static void insert(XmlElement elem, TimeSpan ts, string name)
        {
            elem.SetAttribute(name, ts.ToString());
        }

        public static void insert(XmlElement elem, TimeSpan ts)
        {
            insert(elem, ts, "time");
        }
        
        
        /// <summary>
        /// A single space is the only separator, matching the insert overloads. Tabs are not split
        /// on, and doubled spaces leave an empty token between them.
        /// </summary>
        private static char[] _separators = new char[] { ' ' };

	#endregion
	}
}
