/*
 * Moves a single blue laser shot. On its first update it turns the body to face ShootVector and
 * sets its velocity once. After that it counts down a fixed lifetime and removes itself from the
 * scene graph when the count runs out or on its first collision. BlueLaserGun sets Position and
 * ShootVector on a clone before calling Initialize, so both must be in place before the first
 * Update. The body ignores gravity and has collision response off, so the shot flies straight and
 * the collision event serves only to end it.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FarseerGames.FarseerPhysics.Collisions;
using PelsaLor.DEngine;

namespace PelsaLor.TransformersGame.Actors
{
    public class BlueLaser : Actor
    {
        #region Members
        /// <summary>
        /// Holds -90 degrees in radians and is added to the aim angle, so a rightward shot (1, 0)
        /// gets rotation 0 and a downward one (0, 1) gets π/2.
        /// </summary>
        private float rotationOffset;

        // Physics
        protected Vector2 shootVector;
        /// <summary>
        /// Speed scale for ShootVector: with the unit vector the gun supplies, the shot starts at a
        /// speed of 700 plus InitialVelocity.
        /// </summary>
        protected float multiplier = 700f;
        /// <summary>
        /// Set after the first Update, so the aim and the launch velocity are applied only once.
        /// </summary>
        protected bool forceApplied;

        // Effects
        protected Vector2 initialVelocity;

        // Destroy
        protected int lifeCounter = 100;
        /// <summary>
        /// Guards the collision handler so the removal and the hit sound happen once, even if
        /// contacts keep being reported.
        /// </summary>
        private bool dissipate = false;

        private Engine engine;
        #endregion

        #region Properties
        public Vector2 ShootVector
        {
            get
            {
                return shootVector;
            }
            set
            {
                shootVector = value;
            }
        }

        public Vector2 InitialVelocity
        {
            get
            {
                return initialVelocity;
            }
            set
            {
                initialVelocity = value;
            }
        }
        #endregion

        public BlueLaser(Microsoft.Xna.Framework.Game game)
            : base(game, "BlueLaser")
        {
            engine = (Engine)game;
            rotationOffset = DegreeToRadian(-90);
        }

        protected override void LoadContent()
        {
            base.LoadContent();
            base.Geom.CollisionResponseEnabled = false;
            base.Body.IgnoreGravity = true;
            base.Geom.Collision += new FarseerGames.FarseerPhysics.Collisions.Geom.CollisionEventHandler(CollisionHandler);
        }

        /// <summary>
        /// Runs for each reported contact. Because response is disabled the shot passes through
        /// what it touches, so this handler is what ends it. It returns true in every case.
        /// </summary>
        protected bool CollisionHandler(Geom geom1, Geom geom2, ContactList contactList)
        {
            if (!dissipate)
            {
                engine.SceneGraph.RemoveNode(this);
                engine.PlaySound("HunHit2");
                dissipate = true;
            }

            return true;
        }

        // Utility------------------------------------------------------------
        private float RadianToDegree(float angle)
        {
            return angle * (180.0f / (float)Math.PI);
        }

        private float DegreeToRadian(float angle)
        {
            double da = ((Math.PI / 180.0) * (((double)angle)));
            return (float)da;
        }

        private float UnitVectorToRadian(Vector2 unitVector)
        {
            return (float)Math.Atan2(unitVector.X, unitVector.Y);
        }

        private Vector2 RadianToUnitVector(float angle)
        {
            return new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
        }
        // ------------------------------------------------------------------

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            if (!forceApplied)
            {
                // Example: ShootVector (1, 0) gives π - π/2 = π/2, and adding rotationOffset
                // brings the rotation to 0.
                float newAngle = (float)((Math.PI) - Math.Atan2((double)shootVector.X, (double)shootVector.Y));
                base.Body.Rotation = newAngle + rotationOffset;

                Vector2 pVel = new Vector2(shootVector.X * multiplier, shootVector.Y * multiplier);
                pVel += initialVelocity;
                base.Body.LinearVelocity = pVel;

                forceApplied = true;

                engine.PlaySound("HunFire");
            }

            // The count starts at 100, so without a hit the shot is removed on the 101st update.
            lifeCounter--;
            if (lifeCounter < 0)
            {
                engine.SceneGraph.RemoveNode(this);
            }
        }
    }
}
