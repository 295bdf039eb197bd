/*
 * Turns a curve given by an XML "Curve" element into a row of dots. It reads placement, lighting
 * and colour, then samples the Bezier spline evenly in its parameter at a set number of points per
 * unit of length. Each point is stored both in the curve's own space and transformed to world
 * space. A 2×2 texture in the curve's colour is built for the dots, and GlobalVerts and
 * SpriteTexture expose the results. All of this happens once, in the constructor.
 */
using System.Xml;
using Elnevo.Graphics;
using Elnevo.Scene;
using Elnevo.Utilities;
using Elnevo.Splines;
using Elnevo.Physics;
using Elnevo.Messaging;
using Elnevo.Input;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Snowboarder
{
    public class SpriteSpline : SceneNode2D
    {
        private VertPosUV4UV4ColNorm[] _GlobalVerts;
        private VertPosUV4UV4ColNorm[] _LocalVerts;
        private int _VertCount;
        private Texture2D _SpriteTexture;

        protected BezierSpline2D _Spline = new BezierSpline2D();

        float _SpecularPower = 25.0f;
        float _SpecularIntensity = 1.0f;
        float _ViewportHeight = 512;
        float _DotsPerUnit = 10.0f;
        float _DotSize = 0.1f;

        #region Constructors...
        public SpriteSpline(Game game, SceneNode2D parent, SceneView2D view, XmlElement rootElem, Effect effect, float viewportHeight, float dotsPerUnit)
            : base(parent, view)
        {
            //check root element name...
            if (rootElem.Name != "Curve")
                return;

            //parse position and rotation data...
            this.Position = XmlValueParser.parseVector2(rootElem, "Position");
            this.Rotation = XmlValueParser.parseFloat(rootElem, "Angle");

            _Spline = new BezierSpline2D(rootElem);
            _AABB = _Spline.AABB;

            _DotsPerUnit = dotsPerUnit;
            _ViewportHeight = viewportHeight;
           
            _SpecularPower = XmlValueParser.parseFloat(rootElem, "SpecularPower", 25.0f);
            _SpecularIntensity = XmlValueParser.parseFloat(rootElem, "SpecularIntensity", 1.0f);

            // Each colour channel defaults to 60 when its attribute is absent; parsed values are
            // cast straight to byte.
            byte R = 60, G = 60, B = 60;
            if (rootElem.HasAttribute("ColorR"))
                R = (byte)XmlValueParser.parseInt(rootElem, "ColorR");
            if (rootElem.HasAttribute("ColorG"))
                G = (byte)XmlValueParser.parseInt(rootElem, "ColorG");
            if (rootElem.HasAttribute("ColorB"))
                B = (byte)XmlValueParser.parseInt(rootElem, "ColorB");

            Color spriteColour = new Color(R, G, B);

            // Dots are 2.2 times their spacing. At 10 dots per unit each dot is 0.22 wide against
            // a 0.1 spacing, so neighbours overlap.
            _DotSize = (1.0f / _DotsPerUnit) * 2.2f;

            // The vertex buffer needs the spline, density and dot size set above, so it must be
            // built after them.
            _buildVertBuffer();
            _SpriteTexture = _buildParticleTexture(game.GraphicsDevice, spriteColour);
        }
        #endregion

        private void _buildVertBuffer()
        {
            // The count is length × density, truncated. A curve 12.37 long at 10 dots per unit
            // gets 123 dots, and a curve shorter than one spacing gets none.
            _VertCount = (int)(_Spline.CashedLength * _DotsPerUnit);

            _LocalVerts = new VertPosUV4UV4ColNorm[_VertCount];
            _GlobalVerts = new VertPosUV4UV4ColNorm[_VertCount];

            // Rotation is applied before translation, so points turn about the node's own origin.
            // The world placement is captured here once, and moving the node afterwards does not
            // update GlobalVerts.
            Matrix transform = Matrix.CreateRotationZ(this.WorldRotation) *
                               Matrix.CreateTranslation(new Vector3( this.WorldPosition, 0f));
          
            for (int i = 0; i < _VertCount; i++)
            {
                // The parameter runs from 0 to 1 inclusive, so the first and last dots sit on the
                // curve's end points; a single dot sits on the start.
                Vector2 pos = _Spline.calculatePoint((float)i / (float)System.Math.Max(_VertCount-1, 1), 15);

                // UV1 carries the dot size in Z, and UV2 carries the specular power divided by 48
                // plus the intensity; power 25 gives about 0.52.
                _LocalVerts[i] = new VertPosUV4UV4ColNorm(new Vector3(pos, 0), 
                                new Vector4(0f, 0f, _DotSize, 0f), new Vector4(0f, 0f, _SpecularPower / 48.0f, _SpecularIntensity),
                                Color.White, Vector3.UnitZ);

                _GlobalVerts[i] = new VertPosUV4UV4ColNorm(Vector3.Transform(_LocalVerts[i].Position, transform),
                                                           _LocalVerts[i].UV1, _LocalVerts[i].UV2, _LocalVerts[i].Color,
                                                           _LocalVerts[i].Normal);
            }
        }

        private Texture2D _buildParticleTexture(GraphicsDevice device, Color col)
        {

            // Every pixel of the 2×2 texture has the same colour, so any sampling of it yields
            // that colour.
            Texture2D tex = new Texture2D(device, 2, 2, false, SurfaceFormat.Color);
            Color[] pixels = {col, col, 
                              col, col};

            tex.SetData(pixels);
           
            return tex;
        }
        #region Screen-Space Drawing
        public override void drawMe(GraphicsDevice device, GameTime time, BasicEffect basicEffect, SceneCamera2D camera)
        {
            // don't cull the particles... screwes teh particleSystem up...
            base.drawMe(device, time, basicEffect, camera);
        }
        #endregion

        public void drawNow(GraphicsDevice gd, GameTime gt, BasicEffect be, SceneCamera2D camera, string techniqueName, float viewportHeight)
        {
            
        }

        #region Properties...
        public BezierSpline2D Spline
        {
            get
            {
                return _Spline;
            }

            // Assigning a spline does not rebuild the vertices or the bounding box.
            set
            {
                _Spline = value;
            }
        }

        public VertPosUV4UV4ColNorm[] GlobalVerts
        {
            get
            {
                return _GlobalVerts;
            }
        }

        public Texture2D SpriteTexture
        {
            get
            {
                return _SpriteTexture;
            }
        }

        public float ViewportHeight
        {
            get
            {
                return _ViewportHeight;
            }
            set
            {
                _ViewportHeight = value;
            }
        }
        #endregion

    }
}
