/*
 * Scene node that owns a Bezier spline and draws it as a line. The XML constructor builds the
 * spline and copies its bounding box into the node; drawMe sets the effect's world transform from
 * the node's world rotation and position, then hands the spline to SplineBlitter inside one effect
 * pass.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Elnevo.Scene;
using Elnevo.Graphics;

namespace Elnevo.Splines
{
    /// <summary>
    /// Scene graph 2d node that draws a spline on the screen
    /// </summary>
    public class SplineNode2D : SceneNode2D
    {
        protected BezierSpline2D _Spline = new BezierSpline2D();
        protected int _DrawDivisions = 10;

        public SplineNode2D(SceneNode2D parent, SceneView2D view)
            : base(parent, view)
        {
        }

        public SplineNode2D(SceneNode2D parent, SceneView2D view, Vector2 pos, float rot)
            : base(parent, view, pos, rot)
        {
        }

        public SplineNode2D(SceneNode2D parent, SceneView2D view, System.Xml.XmlElement rootElem)
            : base(parent, view)
        {
            // Any other element leaves the node with its default empty spline and base position.
            if (rootElem.Name != "Curve")
                return;

            Position = Utilities.XmlValueParser.parseVector2(rootElem, "position");
            // Load and combine
            Rotation = Utilities.XmlValueParser.parseFloat(rootElem, "angle");
            _Spline = new BezierSpline2D(rootElem);
            _AABB = _Spline.AABB;
        }

        public override void drawMe(GraphicsDevice device, Microsoft.Xna.Framework.GameTime time, BasicEffect basicEffect, SceneCamera2D camera)
        {
            base.drawMe(device, time, basicEffect, camera);

            // XNA multiplies row vectors, so rotation is applied before translation and the curve
            // turns about the node's origin.
            basicEffect.World = Matrix.CreateRotationZ(WorldRotation) * Matrix.CreateTranslation(new Vector3(WorldPosition, 0.0f));

            basicEffect.Begin();
            basicEffect.CurrentTechnique.Passes[0].Begin();

            // Draw this bezier spline
            SplineBlitter.drawSplineLine(device, _Spline, _DrawDivisions, true);

            // The pass and the effect end in the reverse of the order they began.
            basicEffect.CurrentTechnique.Passes[0].End();
            basicEffect.End();
        }

        public BezierSpline2D Spline
        {
            get { return _Spline; }
            set { _Spline = value; }
        }
    }
}
