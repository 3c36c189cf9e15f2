// Stand-in for Farseer Physics, which no registry serves: a small working 2D simulator with the
// members the engine and the actors call. Own code: rigid bodies without rotation dynamics,
// axis-aligned rectangle geometry, gravity, forces, drag, collision events and response.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FarseerGames.FarseerPhysics.Collisions;
using FarseerGames.FarseerPhysics.Dynamics;

namespace FarseerGames.FarseerPhysics.Dynamics
{
    public class Body : IDisposable
    {
        public Vector2 Position;
        public Vector2 LinearVelocity;
        public Vector2 Force;
        public float Rotation;
        public float AngularVelocity;
        public float Torque;
        public float Mass = 1;
        public float LinearDragCoefficient = 0.001f;
        public bool IgnoreGravity;
        public bool IsStatic;
        public bool IsDisposed;

        public void ApplyForce(Vector2 force)
        {
            Force += force;
        }

        public void ClearTorque()
        {
            Torque = 0;
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }
}

namespace FarseerGames.FarseerPhysics.Collisions
{
    public class Contact
    {
        public Vector2 Normal;
        public float Separation;
    }

    public class ContactList : List<Contact>
    {
    }

    /// <summary>
    /// A rectangle of Width by Height centred on its body.
    /// </summary>
    public class Geom
    {
        public delegate bool CollisionEventHandler(Geom geometry1, Geom geometry2, ContactList contactList);

        /// <summary>
        /// Raised on each geometry of a touching pair, itself first; a handler that returns false
        /// cancels the response.
        /// </summary>
        public event CollisionEventHandler Collision;

        public Body Body;
        public float Width, Height;
        /// <summary>
        /// Two geometries in the same group other than 0 never collide.
        /// </summary>
        public int CollisionGroup;
        public bool CollisionResponseEnabled = true;

        public Geom(Body body, float width, float height)
        {
            Body = body;
            Width = width;
            Height = height;
        }

        internal bool Raise(Geom other, ContactList contacts)
        {
            return Collision == null || Collision(this, other, contacts);
        }
    }
}

namespace FarseerGames.FarseerPhysics
{
    public class PhysicsSimulator
    {
        public Vector2 Gravity;
        private List<Body> bodies = new List<Body>();
        private List<Geom> geoms = new List<Geom>();

        public PhysicsSimulator(Vector2 gravity)
        {
            Gravity = gravity;
        }

        public void Add(Body body) { bodies.Add(body); }
        public void Add(Geom geom) { geoms.Add(geom); }

        /// <summary>
        /// Takes the body and its geometries out of the simulation.
        /// </summary>
        public void Remove(Body body)
        {
            bodies.Remove(body);
            geoms.RemoveAll(g => g.Body == body);
        }

        public void Update(float dt)
        {
            foreach (Body b in bodies.ToArray())
            {
                if (b.IsStatic || b.IsDisposed)
                    continue;
                Vector2 a = b.Force / b.Mass - b.LinearVelocity * b.LinearDragCoefficient;
                if (!b.IgnoreGravity)
                    a += Gravity;
                b.LinearVelocity += a * dt;
                b.Position += b.LinearVelocity * dt;
                b.Rotation += b.AngularVelocity * dt;
                b.Force = Vector2.Zero;
                b.Torque = 0;
            }
            Geom[] all = geoms.ToArray();
            for (int i = 0; i < all.Length; i++)
                for (int j = i + 1; j < all.Length; j++)
                    Collide(all[i], all[j]);
        }

        private void Collide(Geom g1, Geom g2)
        {
            Body b1 = g1.Body, b2 = g2.Body;
            if ((b1.IsStatic && b2.IsStatic) || (g1.CollisionGroup != 0 && g1.CollisionGroup == g2.CollisionGroup)
                || !geoms.Contains(g1) || !geoms.Contains(g2))
                return;
            Vector2 d = b2.Position - b1.Position;
            float px = (g1.Width + g2.Width) / 2 - Math.Abs(d.X);
            float py = (g1.Height + g2.Height) / 2 - Math.Abs(d.Y);
            if (px <= 0 || py <= 0)
                return;
            Contact c = new Contact();
            c.Normal = px < py ? new Vector2(Math.Sign(d.X), 0) : new Vector2(0, Math.Sign(d.Y));
            c.Separation = -Math.Min(px, py);
            ContactList contacts = new ContactList { c };
            bool r1 = g1.Raise(g2, contacts), r2 = g2.Raise(g1, contacts);
            if (!r1 || !r2 || !g1.CollisionResponseEnabled || !g2.CollisionResponseEnabled)
                return;
            // Push the movable bodies apart along the normal and stop them closing on each other.
            float share1 = b1.IsStatic ? 0 : b2.IsStatic ? 1 : 0.5f;
            b1.Position += c.Normal * c.Separation * share1;
            b2.Position -= c.Normal * c.Separation * (1 - share1);
            float closing = Vector2.Dot(b1.LinearVelocity - b2.LinearVelocity, c.Normal);
            if (closing > 0)
            {
                b1.LinearVelocity -= c.Normal * closing * share1;
                b2.LinearVelocity += c.Normal * closing * (1 - share1);
            }
        }
    }
}
