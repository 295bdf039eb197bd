/*
 * Tests engine rules that can be checked without the shared game: attribute parsing, Bézier length
 * and point sampling, thick-strip fold smoothing, boxes and math helpers. EngineFontTests, in the
 * "Game" collection, measures and draws the game's own font on the running device. Element turns
 * an XML string into its root element, and Near compares vectors within 1e-4.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using Elnevo.Graphics;
using Elnevo.Splines;
using Elnevo.UI;
using Elnevo.Utilities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Xunit;
using Color = Microsoft.Xna.Framework.Color;

namespace Snowboarder.Tests
{
    /// <summary>
    /// Not in the "Game" collection and takes no fixture.
    /// </summary>
    public class EngineRulesTests
    {
        static XmlElement Element(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        static void Near(Vector2 expected, Vector2 actual)
        {
            // Compares by Euclidean distance and puts both vectors in the failure message.
            Assert.True(Vector2.Distance(expected, actual) < 1e-4f, "expected " + expected + " got " + actual);
        }

        // Level and menu files are read the same on a machine whose culture writes 0,5.
        [Fact]
        public void ValuesParseInvariantSplitOnSpacesWithDefaults()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German culture writes 0,5, so culture-dependent parsing of "1.5" would give a
            // different value or throw.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                XmlElement e = Element("<Curve Position=\"1.5 -2\" Size=\"0.25 3 -4.5\" col=\"1 0 1\" colA=\"0 1 0 0\" Angle=\"0.5\" limit=\"32\"/>");
                Assert.Equal(new Vector2(1.5f, -2f), XmlValueParser.parseVector2(e, "Position"));
                Assert.Equal(new Vector3(0.25f, 3f, -4.5f), XmlValueParser.parseVector3(e, "Size", Vector3.One));
                // Components are read as 0 to 1 and scaled to bytes: "1 0 1" gives (255, 0, 255)
                // with alpha 255 when only three are given.
                Assert.Equal(new Color(255, 0, 255, 255), XmlValueParser.parseColor(e, "col"));
                // A fourth component sets alpha, so "0 1 0 0" is green with alpha 0.
                Assert.Equal(new Color(0, 255, 0, 0), XmlValueParser.parseColor(e, "colA"));
                Assert.Equal(0.5f, XmlValueParser.parseFloat(e, "Angle"));
                // The present attribute wins over the default of 64.
                Assert.Equal(32, XmlValueParser.parseInt(e, "limit", 64));

                // A missing attribute gives the default passed in.
                Assert.Equal(Vector3.One, XmlValueParser.parseVector3(e, "missing", Vector3.One));
                Assert.Equal(0.1f, XmlValueParser.parseFloat(e, "missing", 0.1f));
                Assert.Equal(64, XmlValueParser.parseInt(e, "missing", 64));
            }
            finally
            {
                // Restored in finally so later tests keep their culture.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Theory]
        [InlineData("<Menu default=\"1\"/>", false, true)]
        [InlineData("<Menu default=\"true\"/>", true, false)]
        [InlineData("<Menu/>", true, true)]
        public void BoolIsTrueOnlyForOne(string xml, bool defaultVal, bool expected)
        {
            // Only "1" reads as true: "true" gives false even with a default of true, and only a
            // missing attribute falls back to the default.
            Assert.Equal(expected, XmlValueParser.parseBool(Element(xml), "default", defaultVal));
        }

        /// <summary>
        /// Three points, each with a centre and two handles; the middle point's handles are level
        /// with each other but off its centre.
        /// </summary>
        const string Curved = "<Curve>"
            + "<Point handle1=\"-1 0\" center=\"0 0\" handle2=\"1 2\"/>"
            + "<Point handle1=\"3 2\" center=\"4 0\" handle2=\"5 -2\"/>"
            + "<Point handle1=\"7 -1\" center=\"8 0\" handle2=\"9 1\"/></Curve>";

        // Two straight segments of lengths 3 and 1, each with evenly spaced handles.
        const string Straight = "<Curve>"
            + "<Point handle1=\"-1 0\" center=\"0 0\" handle2=\"1 0\"/>"
            + "<Point handle1=\"2 0\" center=\"3 0\" handle2=\"3.5 0\"/>"
            + "<Point handle1=\"3.5 0\" center=\"4 0\" handle2=\"5 0\"/></Curve>";

        [Fact]
        public void SplineFromXmlMeasuresItsLength()
        {
            BezierSpline2D straight = new BezierSpline2D(Element(Straight));
            Assert.Equal(3, straight.Points.Count);
            // Lengths 3 + 1 = 4, both from the stored value and from a fresh measure with 20
            // divisions.
            Assert.Equal(4f, straight.CashedLength, 4);
            Assert.Equal(4f, straight.calculateLength(20), 4);
            // The box spans the centres (0,0) to (4,0); the outer handles at x -1 and 5 lie
            // outside it.
            Assert.Equal((Vector2.Zero, new Vector2(4, 0)), (straight.AABB.Min, straight.AABB.Max));

            // Chords fall short of the curve and approach it as the divisions grow.
            BezierSpline2D curved = new BezierSpline2D(Element(Curved));
            float coarse = curved.calculateLength(2), fine = curved.calculateLength(200);
            // Two chords are longer than the straight line from (0,0) to (8,0) but shorter than
            // 200 chords.
            Assert.True(Vector2.Distance(Vector2.Zero, new Vector2(8, 0)) < coarse && coarse < fine);
            // The stored length matches the 200-division measure to one decimal place.
            Assert.Equal(fine, curved.CashedLength, 1);

            // The same curve wrapped one level deeper inside a Spline element measures 0.
            Assert.Equal(0f, new BezierSpline2D(Element("<Spline>" + Curved + "</Spline>")).CashedLength);
        }

        // SpriteSpline places its dots with calculatePoint(i / (n - 1), 15) and the intro camera
        // with calculatePoint(d, 20), on splines measured with 25 divisions.
        [Theory]
        [InlineData(Straight, 0.875f, 25, 3.5f, 0f)]
        [InlineData(Curved, 0f, 15, 0f, 0f)]
        [InlineData(Curved, 1f, 15, 8f, 0f)]
        public void CalculatePointFollowsArcShares(string xml, float d, int divisions, float x, float y)
        {
            // On the straight curve, d 0.875 of length 4 is 3.5, halfway along the second segment
            // (3 to 4), so (3.5, 0); on the curved one, 0 and 1 give its end centres.
            Near(new Vector2(x, y), new BezierSpline2D(Element(xml)).calculatePoint(d, divisions));
        }

        // A quarter turn of radius 1 to the right, about (0, -1), in two segments. Drawn 2 thick
        // on its inner side, the offset edge folds all along it and across the join.
        const string TightTurn = "<Curve>"
            + "<Point handle1=\"-0.265 0\" center=\"0 0\" handle2=\"0.265 0\"/>"
            + "<Point handle1=\"0.5196 -0.1054\" center=\"0.7071 -0.2929\" handle2=\"0.8946 -0.4804\"/>"
            + "<Point handle1=\"1 -0.735\" center=\"1 -1\" handle2=\"1 -1.265\"/></Curve>";

        // The fold's offset vertices (all but the last) move to their average, about the turn's
        // centre less the average direction to its points; the end pair keeps the caller's colours.
        [Theory]
        [InlineData(1)]
        [InlineData(3)] // the padding reaches past the last sampled point and across the join
        public void ThickSplineFlattensItsFoldAndKeepsItsColours(int kinkSmoothPad)
        {
            // A 2-thick strip of the tight turn in blue and green with the given padding; 8 and
            // 0.01 are passed as they stand.
            ThickSpline strip = new ThickSpline(new BezierSpline2D(Element(TightTurn)), 2f, 8, 0.01f, Color.Blue, Color.Green, kinkSmoothPad);
            // The private vertex array, read by reflection.
            VertexPositionColor[] verts = (VertexPositionColor[])typeof(ThickSpline).GetField("_Verts", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(strip);
            // Every odd vertex except those of the final pair must sit within 0.02 of one shared
            // point.
            for (int i = 1; i < verts.Length - 2; i += 2)
                Assert.True(Vector3.Distance(new Vector3(-0.605f, -1.667f, 0), verts[i].Position) < 0.02f, i + ": " + verts[i].Position);
            // The last pair keeps the two colours passed to the constructor.
            Assert.Equal((Color.Blue, Color.Green), (verts[verts.Length - 2].Color, verts[verts.Length - 1].Color));
        }

        [Fact]
        public void BoxGrowsFromFirstPointAndMovesWithNode()
        {
            // A box made with false contains no point, not even the origin.
            AABB2 box = new AABB2(false);
            Assert.False(box.contains(Vector2.Zero));
            box.expandToInclude(new Vector2(2, 1));
            box.expandToInclude(new Vector2(0, 0));
            // After (2,1) then (0,0), the box is (0,0) to (2,1).
            Assert.Equal((new Vector2(0, 0), new Vector2(2, 1)), (box.Min, box.Max));
            // A point on its edge at x 2 counts as inside, so the bounds are inclusive.
            Assert.True(box.contains(new Vector2(2, 0.5f)));

            // Rotated a quarter turn anticlockwise about the origin, then moved by (10, 20).
            AABB2 moved = box.translatedAABB(new Vector2(10, 20), MathHelper.PiOver2);
            // The corners (0,0), (2,0), (0,1) and (2,1) turn to (0,0), (0,2), (-1,0) and (-1,2),
            // giving x from -1 to 0 and y from 0 to 2, then shifted by (10,20).
            Near(new Vector2(9, 20), moved.Min);
            Near(new Vector2(10, 22), moved.Max);
        }

        [Theory]
        [InlineData(2f, 1f, true)]   // touching corner
        [InlineData(1f, -5f, false)] // beside in y only
        [InlineData(-5f, 0f, false)] // beside in x only
        public void BoxesIntersectIncludingEdges(float x, float y, bool expected)
        {
            // For (2,1) the node's corner touches the view's corner (2,1); for the other two rows
            // the boxes overlap on one axis only.
            AABB2 view = new AABB2(new Vector2(0, 0), new Vector2(2, 1));
            AABB2 node = new AABB2(new Vector2(x, y), new Vector2(x + 1, y + 1));
            Assert.Equal(expected, node.intersects(view));
        }

        [Fact]
        public void RotateVectorTurnsAnticlockwiseAlsoInPlace()
        {
            Near(new Vector2(0, 1), MathHelpers.rotateVector(Vector2.UnitX, MathHelper.PiOver2));
            Vector2 v = new Vector2(1, 2);
            MathHelpers.rotateVector(ref v, MathHelper.PiOver2);
            // The ref overload changes v in place: (1,2) turned a quarter anticlockwise gives
            // (-2,1).
            Near(new Vector2(-2, 1), v);
        }

        [Theory]
        [InlineData(-MathHelper.PiOver2, 3 * MathHelper.PiOver2)]
        [InlineData(MathHelper.TwoPi, 0f)]
        public void NormalizeAngleWrapsIntoOneTurn(float angle, float expected)
        {
            // Results fall in [0, 2π): -π/2 wraps to 3π/2, and a full turn gives 0.
            Assert.Equal(expected, MathHelpers.normalizeAngle(angle), 4);
        }

        [Fact]
        public void ClipAndSlerpStayBetweenTheirEnds()
        {
            // Values below, above and inside 0..5 give 0, 5 and 2.
            Assert.Equal((0f, 5f, 2f), (MathHelpers.clipToLimits(-1f, 0f, 5f), MathHelpers.clipToLimits(7f, 0f, 5f), MathHelpers.clipToLimits(2f, 0f, 5f)));
            Vector2 p = new Vector2(-3, 9);
            MathHelpers.clipToLimits(ref p, Vector2.Zero, new Vector2(5, 5));
            // The vector overload clamps each component on its own: (-3,9) becomes (0,5).
            Assert.Equal(new Vector2(0, 5), p);
            Assert.Equal(10f, MathHelpers.slerp(10, 20, 0), 4);
            Assert.Equal(15f, MathHelpers.slerp(10, 20, 0.5f), 4);
            // 0, 0.5 and 1 give 10, 15 and 20, so the ends are kept exactly.
            Assert.Equal(20f, MathHelpers.slerp(10, 20, 1), 4);
        }

        [Fact]
        public void TimeShowsHundredthsWithoutRoundingUp()
        {
            // 1 min 5.995 s shows as 1:05.99, so hundredths are cut off rather than rounded up to
            // 1:06.00.
            Assert.Equal("1:05.99", MathHelpers.timeSpanToString(new TimeSpan(0, 0, 1, 5, 995)));
        }
    }

    // The game's own font on the running game's device: its glyphs are 6 wide and 8 high, '{'
    // among them, on a plain white texture.
    [Collection("Game")]
    public class EngineFontTests
    {
        readonly GameFixture game;

        public EngineFontTests(GameFixture fixture) { game = fixture; }

        [Fact]
        public void UnclosedBraceIsACharacterAndWrappedRowsAreAGlyphHigh()
        {
            GraphicsDevice device = game.Game.GraphicsDevice;
            TextureFont font = new TextureFont(FileFinder.getFullPathTo("Content/Fonts/font_main.xml"), device, new ContentManager(game.Game.Services, "Content"));
            // Measured on another task so that endless measuring fails after 5 seconds instead of
            // hanging the run.
            Task<Vector2> size = Task.Run(() => new Vector2(font.stringWidth("a{b", 1), font.stringSize("a{b", Vector2.One).X));
            Assert.True(size.Wait(5000), "measuring an unclosed brace never ends");
            // Three glyphs 6 wide give 18 with both measures, so the unclosed brace counts as a
            // normal character.
            Assert.Equal(new Vector2(18, 18), size.Result);
            Assert.Equal(8f, font.stringHeightWrap("a{b", Vector2.One, 100, 1));
            // Two rows ("AB " is 72 wide at scale 4, so "CD" wraps), each 8 * 4 * 1.5 high.
            Assert.Equal(96f, font.stringHeightWrap("AB CD", new Vector2(4, 4), 100, 1.5f));

            // The same string drawn straight and wrapped on the current target must not throw or
            // hang.
            font.begin();
            font.drawString("a{b", Vector2.Zero, Color.White);
            font.drawStringWrap("a{b", Vector2.Zero, Vector2.One, Color.White, false, 100, 1);
            font.end();

            RenderTarget2D target = new RenderTarget2D(device, 16, 40);
            device.SetRenderTarget(target);
            device.Clear(Color.Transparent);
            font.begin();
            // A wrap width of 13: "A " takes 12, and "B" would end at 18, so it moves to the
            // second row.
            font.drawStringWrap("A B", Vector2.Zero, Vector2.One, Color.White, false, 13, 1);
            font.end();
            // Unbinds the target before its pixels are read.
            device.SetRenderTarget(null);
            Color[] pixels = new Color[16 * 40];
            target.GetData(pixels);
            target.Dispose();
            // "B" starts the second row one glyph height down, at y 8.
            Assert.Equal((255, 0), (pixels[10 * 16 + 2].A, pixels[26 * 16 + 2].A));
        }
    }
}
