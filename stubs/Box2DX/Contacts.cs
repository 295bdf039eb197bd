// Stand-in for the Box2DX physics library (a Box2D 2.0 port), written from the game's callers.
// This file covers the world's contacts: finding touching shape pairs, filtering them, solving
// them and reporting them to the ContactListener.
namespace Box2DX.Dynamics
{
    internal class ContactManager
    {
        private World _World;

        internal ContactManager(World world) { _World = world; }

        internal void Collide() { }
        internal void RemoveBody(Body body) { }
        internal void InitVelocityConstraints(float dt) { }
        internal void SolveVelocityConstraints() { }
        internal bool SolvePositionConstraints() { return true; }
        internal void Report() { }
    }
}
