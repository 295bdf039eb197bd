/*
 * Reads an XML description that links a ragdoll file and texture names to the atlas rectangles for
 * each body part. The constructor parses the file immediately. If the root is missing or wrongly
 * named, it prints an error and returns, leaving every field at its default.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Xna.Framework;
using Elnevo.Utilities;

namespace Snowboarder
{
    public class RagdollSpriteDescription
    {
        // used to store a sprite and its related data for an individual
        // body part
        public struct SpriteTexture
        {
            // the texture rect values are in pixels.
            public Rectangle diffuseRect;
            /// <summary>
            /// Both rectangles are read from attributes of the same BodyPartSprite element.
            /// </summary>
            public Rectangle specRect;
            

            public void loadFromXML(XmlElement elem)
            {
                diffuseRect = XmlValueParser.parseRectangle(elem, "diffuserect");
                specRect = XmlValueParser.parseRectangle(elem, "specrect");
            }
        }

        public string Name;
        public string RagdollFile;
        /// <summary>
        /// Keyed by body part; a part with no BodyPartSprite entry is simply absent from the
        /// dictionary.
        /// </summary>
        public Dictionary<BodyPartType, SpriteTexture> BodyPartSprites = new Dictionary<BodyPartType, SpriteTexture>();
        public string diffuseTex;
        public string depthTex;
        public float depth;

        public RagdollSpriteDescription(string filename)
        {
            XmlDocument dom = new XmlDocument();
            dom.XmlResolver = null;
            dom.Load(FileFinder.getFullPathTo(filename));
            XmlElement root = dom.DocumentElement;

            if (root == null)
            {
                System.Console.WriteLine("ERROR! No root in XML file: " + filename);
                return; // <- fail
            }
            if (root.Name != "RagdollSpriteDescription")
            {
                System.Console.WriteLine("ERROR! XML file " + filename + " is not a valid RagdollSpriteDescription file!");
                return; // <- fail
            }

            Name = root.GetAttribute("name");

            // SelectNodes("*") returns child elements only, so comments and text between them are
            // skipped.
            foreach (XmlElement elem in root.SelectNodes("*"))
            {
                if (elem.Name == "Sprites")
                {
                    diffuseTex = elem.GetAttribute("atlastex");
                    depthTex = elem.GetAttribute("depthtex");
                    // 0.5 is passed as the fallback value for depth.
                    depth = XmlValueParser.parseFloat(elem, "depth", 0.5f);

                    foreach (XmlElement sprite_elem in elem.SelectNodes("*"))
                    {
                        if (sprite_elem.Name == "BodyPartSprite")
                        {
                            BodyPartType type = Ragdoll.parseBodyPartType(sprite_elem.GetAttribute("type"));
                            SpriteTexture tex = new SpriteTexture();
                            tex.loadFromXML(sprite_elem);
                            // Assigning through the indexer means a later entry for the same body
                            // part replaces an earlier one. Several Sprites elements add to the
                            // same dictionary, while their texture names and depth overwrite each
                            // other.
                            BodyPartSprites[type] = tex;
                        }
                    }
                }
                else
                if (elem.Name == "Ragdoll")
                {
                    // If more than one Ragdoll element appears, the last file attribute wins.
                    RagdollFile = elem.GetAttribute("file");
                }
            }
        }
    }
}
