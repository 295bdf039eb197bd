/*
 * Camera that eases toward a scene node and toward a target view width. Each update closes a fixed
 * fraction of the remaining gap in both, then derives view height from the aspect ratio. The view
 * starts 50 by 30 at the origin wherever the node is, so it glides in over the first updates.
 * Matrices look down the Z axis from 10 units in front of the position, with an orthographic box
 * the size of the view.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Elnevo.Scene
{
    public class SceneCamera2D_BasicChase : SceneCamera2D
    {
        private SceneNode2D _ChaseNode      = null;

        private Vector2 _Position           = Vector2.Zero;

        private Vector2 _ViewSize           = new Vector2( 50, 30 );

        /// <summary>
        /// Fraction of the remaining gap closed per update: 1 snaps straight to the target and 0
        /// never moves.
        /// </summary>
        private float _ChaseFactor          = 0.01f;

        private float _GoalWidth            = 10.0f;

        public SceneCamera2D_BasicChase( SceneNode2D chaseNode, float viewWidth, float aspecRatio, float chaseFactor )
        {
            _Aspect = aspecRatio;
            _ChaseNode = chaseNode;
            _GoalWidth = viewWidth;
            _ChaseFactor = chaseFactor;
        }

        public override void update( float time )
        {
            if( ! Enabled )
            {
                return;
            }

            // With factor 0.1, a node at (10, 0) and the camera at the origin give (1, 0) after
            // one call and (1.9, 0) after the next. The time argument is not used, so the rate is
            // per call.
            Vector2 diffPosition    = ( _ChaseNode.WorldPosition - _Position ) * _ChaseFactor;
            // Width eases the same way, e.g. 50 toward 10 at factor 0.1 becomes 46. Height is then
            // recomputed from the new width.
            float diffWidth         = ( _GoalWidth - _ViewSize.X ) * _ChaseFactor;

            _Position += diffPosition;
            _ViewSize.X += diffWidth;
            _ViewSize.Y = _ViewSize.X / _Aspect;
        }

        public override Vector2 CameraPosition 
        { 
            get 
            { 
                return _Position; 
            } 
            set 
            { 
                _Position = value; 
            } 
        }

        public override Graphics.AABB2 CameraView 
        { 
            get 
            {
                Graphics.AABB2 aabb = new Graphics.AABB2( _Position + _ViewSize * 0.5f,
                                                          _Position - _ViewSize * 0.5f );
                return aabb;
            } 
            set 
            {
                // Takes the box's center and size directly; the next update resumes easing the
                // width toward the goal.
                _Position = value.Center;
                _ViewSize = value.Size;
            } 
        }

        public override Vector3 CameraPosition3
        {
            get
            {
                return new Vector3( CameraPosition, 10.0f );
            }
        }

        public override Matrix ViewMatrix { get { return Matrix.CreateLookAt( CameraPosition3, new Vector3( _Position, 0.0f ), Vector3.Up ); } }

        public override Matrix ProjectionMatrix  { get { return Matrix.CreateOrthographic( _ViewSize.X, _ViewSize.Y, 0.001f, 1000.0f ); } }

        public SceneNode2D ChaseNode 
        { 
            set 
            { 
                _ChaseNode = value; 
            } 
            get 
            { 
                return _ChaseNode;
            } 
        }

        public float GoalViewWidth 
        { 
            set 
            { 
                _GoalWidth = value; 
            } 
            get 
            { 
                return _GoalWidth; 
            } 
        }
    }
}
