/*
 * Records contact points reported by the Box2DX world into a fixed, preallocated pool and can draw
 * them as debug lines. The Add and Result callbacks both append to the same pool, so one contact
 * may appear once per callback. Count only grows until Reset is called. Without a Reset between
 * physics steps, the pool keeps earlier steps' contacts and eventually stops recording.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Snowboarder
{
    class GamePhysicsContactListener : Box2DX.Dynamics.ContactListener
    {
        public static int MaxContacts = 512;

        public int Count = 0;
        /// <summary>
        /// Slots are created once in the constructor and then overwritten field by field, so
        /// recording allocates nothing per contact.
        /// </summary>
        public Box2DX.Dynamics.ContactResult[] Contacts = new Box2DX.Dynamics.ContactResult[MaxContacts];

        public GamePhysicsContactListener()
        {
            for (int i = 0; i < MaxContacts; i++)
            {
                Contacts[i] = new Box2DX.Dynamics.ContactResult();
            }
        }

        public void Reset()
        {
            Count = 0;
        }

        public override void Add(Box2DX.Dynamics.ContactPoint point)
        {
            // Recording stops once Count reaches MaxContacts - 1, so at most 511 entries are kept
            // with the default size; further contacts are dropped without notice.
            if (Count >= MaxContacts - 1) return;

            base.Add(point);
            Contacts[Count].Normal = point.Normal;
            Contacts[Count].Shape1 = point.Shape1;
            Contacts[Count].Shape2 = point.Shape2;
            Contacts[Count].Position = point.Position;
            Contacts[Count].ID = point.ID;
            Count++;
        }

        public override void Result(Box2DX.Dynamics.ContactResult point)
        {
            if (Count >= MaxContacts - 1) return;

            base.Result(point);
            Contacts[Count].Normal = point.Normal;
            Contacts[Count].NormalImpulse = point.NormalImpulse;
            Contacts[Count].Position = point.Position;
            Contacts[Count].Shape1 = point.Shape1;
            Contacts[Count].Shape2 = point.Shape2;
            Contacts[Count].TangentImpulse = point.TangentImpulse;
            Count++;
        }

        public void RenderContacts(Microsoft.Xna.Framework.Graphics.GraphicsDevice device, Microsoft.Xna.Framework.Graphics.BasicEffect effect)
        {
            if (Count == 0) return;

            Microsoft.Xna.Framework.Graphics.VertexPositionColor[] points = new Microsoft.Xna.Framework.Graphics.VertexPositionColor[Count * 2];
            for (int i = 0; i < Count; i++)
            {
                points[i * 2] = new Microsoft.Xna.Framework.Graphics.VertexPositionColor(new Microsoft.Xna.Framework.Vector3(Elnevo.Physics.Box2DHelpers.Vec2ToVector2(Contacts[i].Position), 0.0f), Microsoft.Xna.Framework.Graphics.Color.Yellow);
                // Each contact yields a yellow-to-green segment from its position along half its
                // normal; position (1,2) with normal (0,1) draws (1,2) to (1,2.5).
                points[i * 2 + 1] = new Microsoft.Xna.Framework.Graphics.VertexPositionColor(new Microsoft.Xna.Framework.Vector3(Elnevo.Physics.Box2DHelpers.Vec2ToVector2(Contacts[i].Position), 0.0f) + new Microsoft.Xna.Framework.Vector3((Elnevo.Physics.Box2DHelpers.Vec2ToVector2(Contacts[i].Normal)), 0) * 0.5f, Microsoft.Xna.Framework.Graphics.Color.Green);
            }

            effect.World = Microsoft.Xna.Framework.Matrix.Identity;
            effect.Begin();
            effect.CurrentTechnique.Passes[0].Begin();
            // LineList takes vertices in pairs, so Count primitives use all Count * 2 vertices.
            device.DrawUserPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.LineList, points, 0, Count);
            effect.CurrentTechnique.Passes[0].End();
            effect.End();
        }

    }
}
