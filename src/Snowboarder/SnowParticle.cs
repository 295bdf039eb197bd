/*
 * Holds one particle's state and advances it by Euler steps: each update adds (Gravity + Wind) *
 * time to Velocity, then the new Velocity * time to Position, while LifeLeft counts down.
 */
using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Graphics;

using Elnevo.Graphics;

namespace Snowboarder {
	public class SnowParticle {
		public float LifeLeft;

		public Vector3 Position = Vector3.Zero;
		public Vector3 Velocity = Vector3.Zero;
		public Vector3 Gravity = new Vector3(0, -5, 0);
		public Vector3 Wind = Vector3.Zero;
		public Color Color = Color.White;
		public float Size = 0.2f;
        public Vector3 Normal = Vector3.UnitZ;

		public SnowParticle() { }
		public SnowParticle(SnowParticle a) {
			LifeLeft = a.LifeLeft;
			Position = a.Position;
			Velocity = a.Velocity;
			Gravity = a.Gravity;
			Wind = a.Wind;
			Color = a.Color;
			Size = a.Size;
            Normal = a.Normal;
		}

		/// <summary>
		/// Copies into an existing instance instead of allocating a new one.
		/// </summary>
		internal void copyMe(SnowParticle a) {
			LifeLeft = a.LifeLeft;
			Position = a.Position;
			Velocity = a.Velocity;
			Gravity = a.Gravity;
			Wind = a.Wind;
			Color = a.Color;
			Size = a.Size;
            Normal = a.Normal;
		}

		public void update(float time) {
			if (LifeLeft > 0) {
				LifeLeft -= time;
				// With the default gravity of -5 and time 0.1, Velocity.Y falls by 0.5 before the
				// position moves, so the step already uses the new velocity.
				Velocity.X += (Gravity.X + Wind.X) * time;
				Velocity.Y += (Gravity.Y + Wind.Y) * time;
				Velocity.Z += (Gravity.Z + Wind.Z) * time;

				Position.X += Velocity.X * time;
				Position.Y += Velocity.Y * time;
				Position.Z += Velocity.Z * time;

				// An expired particle is moved to (0, -1000, 0) and is no longer advanced, since
				// LifeLeft is not positive.
				if (LifeLeft <= 0) {
					Position.X = 0;
					Position.Y = -1000;
					Position.Z = 0;
				}
			}
		}
	}
}
