/*
 * Builds a Menu tree from an XML file whose root element must be MenuSet. The root's name
 * attribute becomes a plain top-level Menu, and each Menu element below it is read recursively by
 * parseMenu. An element's type attribute chooses which menu item class is built and which
 * attributes configure it, while names, tooltips and descriptions first pass through the
 * localization text table. When an event handler is given, it is attached for every supplied
 * navigation to each created item and its direct children. Nested Menu elements become children of
 * the item built for their parent element, in document order.
 */
using System;
using System.Linq;

using System.Xml;

namespace Elnevo.UI
{
    public static class XMLMenuLoader
    {
        public static Menu loadFromXML(string filename, Menu.MenuEvent me, Menu.Navigation[] navs, Microsoft.Xna.Framework.Content.ContentManager content)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // With no resolver, external DTDs and entities referenced by the file are not fetched.
            doc.XmlResolver = null;
            doc.Load(filename);

            XmlElement root = doc.DocumentElement;
            // Any other root element yields null rather than an exception.
            if (root.Name != "MenuSet") { return null; }

            string name = root.GetAttribute("name");
            string localizedName = Localization.TextManager.getString(name);
            // A lookup result containing _ERR is taken as a missing key, so the raw attribute text
            // is kept as the name.
            if (!localizedName.Contains("_ERR")) name = localizedName;

            Menu rootmenu = new Menu(name);

            // Comments and text between the elements are walked over; only Menu elements are read.
            for (XmlNode child = root.FirstChild; child != null; child = child.NextSibling)
            {
                if (child.Name == "Menu")
                {
                    parseMenu((XmlElement)child, rootmenu, me, navs, content);
                }
            }

            return rootmenu;
        }

        public static Menu loadFromXML(string filename, Microsoft.Xna.Framework.Content.ContentManager content)
        {
            // Passing null handlers means parseMenu skips event registration entirely.
            return loadFromXML(filename, null, null, content);
        }

        /// <summary>
        /// Reads one Menu element, builds the item, attaches it to parent and then recurses into
        /// its Menu children, so the tree is filled depth first.
        /// </summary>
        static void parseMenu(XmlElement current, Menu parent, Menu.MenuEvent me, Menu.Navigation[] navs, Microsoft.Xna.Framework.Content.ContentManager content)
        {
            string type = current.GetAttribute("type");
            string name = current.GetAttribute("name");

            string localizedName = Localization.TextManager.getString(name);
            if (!localizedName.Contains("_ERR")) name = localizedName;

            // A missing id gives -1; an id that is present but not numeric makes int.Parse throw
            // and aborts the whole load.
            int id = current.HasAttribute("id") ? int.Parse(current.GetAttribute("id")) : -1;

            string tooltip = current.HasAttribute("tooltip") ? current.GetAttribute("tooltip") : "";
            // The tooltip goes through the same localization fallback as the name.
            string localizedTooltip = Localization.TextManager.getString(tooltip);
            if (!localizedTooltip.Contains("_ERR")) tooltip = localizedTooltip;
            
            Menu m = null;

            // An unknown or missing type falls to the default case and produces a plain Menu
            // carrying only the name, id and tooltip.
            switch(type)
            {
                case "Value":
                    {
                        m = new Menu_Value(name);
                        ((Menu_Value)m).Value = Elnevo.Utilities.XmlValueParser.parseFloat(current, "val");
                        ((Menu_Value)m).Min = Elnevo.Utilities.XmlValueParser.parseFloat(current, "min");
                        ((Menu_Value)m).Max = Elnevo.Utilities.XmlValueParser.parseFloat(current, "max");
                        ((Menu_Value)m).Step = Elnevo.Utilities.XmlValueParser.parseFloat(current, "step");
                    } break;
                case "TimeSpan":
                    {
                        // Min, Max and Step fall back to zero, five minutes and one second when
                        // their attributes are absent.
                        m = new Menu_TimeSpan(name);
                        ((Menu_TimeSpan)m).Value = Utilities.XmlValueParser.parseTimeSpan(current, "val");
                        ((Menu_TimeSpan)m).Min = Utilities.XmlValueParser.parseTimeSpan(current, "min", new TimeSpan(0, 0, 0));
                        ((Menu_TimeSpan)m).Max = Utilities.XmlValueParser.parseTimeSpan(current, "max", new TimeSpan(0, 5, 0));
                        ((Menu_TimeSpan)m).Step = Utilities.XmlValueParser.parseTimeSpan(current, "step", new TimeSpan(0, 0, 1));                       
                    } break;
                case "Bool":
                    {
                        // Setting is read from the default attribute and is false when that
                        // attribute is missing.
                        m = new Menu_Bool(name);
                        ((Menu_Bool)m).Setting = Utilities.XmlValueParser.parseBool(current, "default", false);
                    } break;
                case "Color":
                    {
                        m = new Menu_Color(name);
                        ((Menu_Color)m).Color = Utilities.XmlValueParser.parseColor(current, "col");
                    } break;
                case "String":
                    {
                        // Only the description text is localized; the default text is used as
                        // written, and the length limit is 64 when limit is absent.
                        m = new Menu_TextInput(name);
                        if (current.HasAttribute("default"))
                        {
                            ((Menu_TextInput)m).Text = current.GetAttribute("default");
                        }

                        if (current.HasAttribute("description"))
                        {
                            string desc = current.GetAttribute("description");

                            string localDesc = Localization.TextManager.getString(desc);
                            if (!localDesc.Contains("_ERR")) desc = localDesc;

                            ((Menu_TextInput)m).Description = desc;
                        }

                        ((Menu_TextInput)m).MaxLength = Utilities.XmlValueParser.parseInt(current, "limit", 64);

                    } break;
                case "Vector3":
                    {
                        // Menu_Vector3 is taken to hold three Menu_Value children at indexes 0, 1
                        // and 2 for X, Y and Z. Each gets its own component of min, max and step;
                        // step defaults to 0.1 per axis, and val, min and max default to zero.
                        m = new Menu_Vector3(name);

                        Microsoft.Xna.Framework.Vector3 val = Utilities.XmlValueParser.parseVector3(current, "val", Microsoft.Xna.Framework.Vector3.Zero);
                        Microsoft.Xna.Framework.Vector3 min = Utilities.XmlValueParser.parseVector3(current, "min", Microsoft.Xna.Framework.Vector3.Zero);
                        Microsoft.Xna.Framework.Vector3 max = Utilities.XmlValueParser.parseVector3(current, "max", Microsoft.Xna.Framework.Vector3.Zero);
                        Microsoft.Xna.Framework.Vector3 step = Utilities.XmlValueParser.parseVector3(current, "step", new Microsoft.Xna.Framework.Vector3(0.1f, 0.1f, 0.1f));

                        ((Menu_Vector3)m).Vector = val;
                        ((Menu_Value)(m.getChildAt(0))).Min = min.X;
                        ((Menu_Value)(m.getChildAt(1))).Min = min.Y;
                        ((Menu_Value)(m.getChildAt(2))).Min = min.Z;

                        ((Menu_Value)(m.getChildAt(0))).Max = max.X;
                        ((Menu_Value)(m.getChildAt(1))).Max = max.Y;
                        ((Menu_Value)(m.getChildAt(2))).Max = max.Z;

                        ((Menu_Value)(m.getChildAt(0))).Step = step.X;
                        ((Menu_Value)(m.getChildAt(1))).Step = step.Y;
                        ((Menu_Value)(m.getChildAt(2))).Step = step.Z;
                    } break;
                case "DropList":
                    {
                        int defaultId = Utilities.XmlValueParser.parseInt(current, "default", -1);

                        // GetElementsByTagName searches all descendants, so DropItem elements
                        // inside nested Menu elements are collected here too; each item's id must
                        // be numeric or int.Parse throws.
                        XmlNodeList nodes = current.GetElementsByTagName("DropItem");
                        Menu_DropList.DropItem[] items = new Menu_DropList.DropItem[nodes.Count];
                        for (int i = 0; i < items.Length; i++)
                        {
                            items[i].name = ((XmlElement)nodes[i]).GetAttribute("name");
                            items[i].id = int.Parse(((XmlElement)nodes[i]).GetAttribute("id"));
                        }
                        m = new Menu_DropList(name, items);

                        // The default attribute value is handed to setSelectedItem as given; -1,
                        // the value when the attribute is absent, leaves the selection untouched.
                        if (defaultId != -1)
                        {
                            ((Menu_DropList)m).setSelectedItem(defaultId);
                        }
                    } break;
                case "IconList":
                    {
                        int defaultIndex = Utilities.XmlValueParser.parseInt(current, "default", -1);

                        XmlNodeList nodes = current.GetElementsByTagName("IconItem");
                        Menu_IconList.IconItem[] items = new Menu_IconList.IconItem[nodes.Count];
                        for (int i = 0; i < items.Length; i++)
                        {
                            items[i].Name = ((XmlElement)nodes[i]).GetAttribute("name");
                            // Each icon attribute is loaded as a Texture2D through the content
                            // manager, so it must name a content asset; the same descendant-wide
                            // search as DropList applies.
                            items[i].Icon = content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>(((XmlElement)nodes[i]).GetAttribute("icon"));
                        }
                        m = new Menu_IconList(name, items);

                        if (defaultIndex != -1)
                        {
                            ((Menu_IconList)m).setSelectedItem(defaultIndex);
                        }
                    } break;
                default:
                    {
                        m = new Menu(name);
                    } break;
            }

            m.MenuID = id;
            m.Tooltip = tooltip;

            // navs must be non-null whenever me is, because it is enumerated here.
            if (me != null)
            {
                foreach (Menu.Navigation n in navs)
                {
                    m.addEvent(me, n);
                    // Only direct children get the handler, such as the three axis items a
                    // Menu_Vector3 creates for itself; Menu children parsed later get it in their
                    // own parseMenu call.
                    for (int i = 0; i < m.ChildCount; i++)
                    {
                        m.getChildAt(i).addEvent(me, n);
                    }
                }
            }

            // The item is attached before its nested elements are read, so each recursive call
            // receives a menu that already has its parent.
            parent.addChild(m);

            for (XmlNode child = current.FirstChild; child != null; child = child.NextSibling)
            {
                if (child.Name == "Menu")
                {
                    parseMenu((XmlElement)child, m, me, navs, content);
                }
            }

        }


    }
}
