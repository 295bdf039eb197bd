/*
 * Free camera steered by player 0's analog inputs. Each update pans by "A1_X"/"A1_Y" and changes
 * view width by "A2_X", scaled by elapsed seconds, then derives height from the aspect ratio. The
 * dispatcher must be non-null, and names with no stored state read as 0, so the camera stays still
 * until player 0 has input.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Elnevo.Input;

namespace Elnevo.Scene
{
    public class SceneCamera2D_Default : SceneCamera2D
    {
        private Vector2 _Position       = Vector2.Zero;

        private Vector2 _ViewSize       = new Vector2( 50, 28.12f );

        private InputDispatcher _Input  = null;

        private float _MoveSpeed = 30.0f;

        private float _ZoomSpeed = 20.0f;

        public SceneCamera2D_Default( InputDispatcher inputDispatch, float aspecRatio )
        {
            _Input = inputDispatch;
            _Aspect = aspecRatio;

            // Overwrites the initializer's height, e.g. width 50 at aspect 16/9 gives 28.125.
            _ViewSize.Y = _ViewSize.X / _Aspect;
        }

        public override void update( float time )
        {
            if( ! Enabled )
            {
                return;
            }

            // Displacement is axis value × seconds × speed, e.g. full deflection 1.0 over 0.016 s
            // at speed 30 moves 0.48 units.
            _Position.X     += ( _Input.getInputStateFloatCurrent( 0, "A1_X" ) * time * _MoveSpeed );
            _Position.Y     += ( _Input.getInputStateFloatCurrent( 0, "A1_Y" ) * time * _MoveSpeed );

            // Zoom works the same way, e.g. a value of 1 held for 0.5 s at speed 20 widens the
            // view by 10 units.
            _ViewSize.X     += ( _Input.getInputStateFloatCurrent( 0, "A2_X" ) * time * _ZoomSpeed );
            // The width goes through clipToLimits with bounds 1 and 1000 before height is derived
            // from it.
            _ViewSize.X      = Utilities.MathHelpers.clipToLimits( _ViewSize.X, 1, 1000.0f );
            _ViewSize.Y      = _ViewSize.X / _Aspect;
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
    }
}
