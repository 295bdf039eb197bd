using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Elnevo.Localization 
{

	public static class TextManager
	{
		//Nested dictionary - one level is language, one level is text string
		private static Dictionary<Language, Dictionary<String, String>> mDictionary = new Dictionary<Language, Dictionary<String, String>>();

		
		public enum Language
		{
			US_English,		//Standard US English (Intl in real life)
			Intl_English,	//English for other countries
			French,
			Italian,
			German,
			Spanish,
			Dutch,
			Norwegian,
			Polish,
			Danish,
			Finnish,
			Romanian,
			Japanese,
			Chinese_SIMPLE,
			Chinese_COMPLEX
		};
		private static Language mCurrentLang = Language.US_English;

		/// <summary>
		/// Returns the String associated with the specified name in the user's selected language
		/// </summary>
		/// <param name="name">Name to look up</param>
		/// <returns>String in specified language</returns>
		public static string getString(String name, Language l)
		{
			if (mDictionary.ContainsKey(l))
			{
				if (mDictionary[l].ContainsKey(name))
				{
					return mDictionary[l][name];
				}
				// Missing entries return marker text instead of throwing, so gaps show up on
				// screen.
				return "STRING_NAME_ERR";
			}
			return "LANG_ERR";
		}

		/// <summary>
		/// Returns the String associated with the specified name in the user's selected language
		/// </summary>
		/// <param name="name">Name to look up</param>
		/// <returns>String in specified language</returns>
		public static string getString(string name)
		{
			return getString(name, mCurrentLang);
		}

		/// <summary>
		/// Sets the current language
		/// </summary>
		/// <param name="l">Language to switch to</param>
		public static void setLanguage(Language l)
		{
			mCurrentLang = l;
		}

		/// <summary>
		/// Loads text strings from the specifed script file
		/// </summary>
		/// <param name="filename">File to load from</param>
		public static void loadScript(string filename)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			// Unlike TextureFont, the path is used as given, without FileFinder.
			doc.Load(filename);
			XmlElement root = doc.DocumentElement;
			if (root == null)
			{
				throw new Exception("Error parsing XML file!  No root element in file:" + filename);
			}
			if (root.Name != "Script")
			{
				throw new Exception("Error parsing Script file!  " + filename + " is not a valid script file.");
			}

			// A missing or unknown language attribute falls back to US_English, so such a file's
			// strings merge into US_English.
			Language l = stringToLanguage(root.GetAttribute("language"));
			if (!mDictionary.ContainsKey(l))
			{
				// Several files may load into one language; a later file replaces entries with the
				// same name.
				mDictionary[l] = new Dictionary<String, String>();
			}

			XmlNodeList nodes = root.ChildNodes;
			foreach (XmlNode n in nodes)
			{
				if (n.NodeType == XmlNodeType.Element)
				{
					// The element name is the lookup key and its inner text, including any colour
					// codes, is the value.
					mDictionary[l][n.Name] = n.InnerText;
				}
			}
		}

		public static Language stringToLanguage(String name)
		{
			// Matching ignores case; "us_english" has no case of its own and reaches US_English
			// through the default.
			string s = name.ToLower(CultureInfo.InvariantCulture);

			switch (s)
			{
				case "intl_english":
					return Language.Intl_English;
				case "french":
					return Language.French;
				case "italian":
					return Language.Italian;
				case "german":
					return Language.German;
				case "spanish":
					return Language.Spanish;
				case "dutch":
					return Language.Dutch;
				case "norwegian":
					return Language.Norwegian;
				case "polish":
					return Language.Polish;
				case "danish":
					return Language.Danish;
				case "finnish":
					return Language.Finnish;
				case "romanian":
					return Language.Romanian;
				case "japanese":
					return Language.Japanese;
				case "chinese_simple":
					return Language.Chinese_SIMPLE;
				case "chinese_complex":
					return Language.Chinese_COMPLEX;
				default:
					return Language.US_English;
			}
		}

		public static string languageToString(Language l)
		{
			// Returns the enum member name, such as "Chinese_SIMPLE". Apart from case this reads
			// back through stringToLanguage, except "US_English", which maps back only through the
			// default.
			return l.ToString();
		}
	}
}
