/*
 * Moves a single green laser shot. On its first update it sets the launch velocity from
 * ShootVector, and on every update it turns the body to face its current direction of travel. It
 * then counts down a lifetime and removes itself from the scene graph when the count expires or on
 * its first collision. Unlike BlueLaser it leaves the body's gravity setting as it is, so if the
 * simulator applies gravity the shot curves. The per-update rotation keeps the sprite pointed
 * along that curve.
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
    public class GreenLaser : Actor
    {
        #region Members
        private float rotationOffset;

        // Physics
        protected Vector2 shootVector;
        /// <summary>
        /// Launch speed scale: a unit ShootVector gives a speed of 850 plus InitialVelocity.
        /// </summary>
        protected float multiplier = 850f;
        protected bool forceApplied;

        // Effects
        protected Vector2 initialVelocity;

        // Destroy
        protected int lifeCounter = 1000;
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

        public GreenLaser(Microsoft.Xna.Framework.Game game)
            : base(game, "GreenLaser")
        {
            engine = (Engine)game;
            rotationOffset = DegreeToRadian(-90);
        }

        protected override void LoadContent()
        {
            base.LoadContent();
            // With response off the shot passes through what it touches, and CollisionHandler is
            // what ends it.
            base.Geom.CollisionResponseEnabled = false;
            base.Geom.Collision += new FarseerGames.FarseerPhysics.Collisions.Geom.CollisionEventHandler(CollisionHandler);
        }

        /// <summary>
        /// Runs for each reported contact and returns true in every case.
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

        // Utility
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
            return (float)Math.Atan2(unitVector.Y, unitVector.X);
        }

        private Vector2 RadianToUnitVector(float angle)
        {
            return new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            if (!forceApplied)
            {
                // Initial aim. The rotation computed below replaces it in the same update, using
                // the velocity just set.
                float newAngle = (float)((Math.PI) - Math.Atan2((double)shootVector.X, (double)shootVector.Y));
                base.Body.Rotation = newAngle + rotationOffset;

                Vector2 pVel = new Vector2(shootVector.X * multiplier, shootVector.Y * multiplier);
                pVel += initialVelocity;
                base.Body.LinearVelocity = pVel;

                forceApplied = true;

                engine.PlaySound("HunFire");
            }

            Vector2 moveVector = base.Body.LinearVelocity;
            moveVector.Normalize();

            // The angle follows the direction of travel. Example: moving straight down, (0, 1)
            // gives π - 0 = π, and the -π/2 offset makes the rotation π/2.
            float newAngle2 = (float)((Math.PI) - Math.Atan2((double)moveVector.X, (double)moveVector.Y));
            base.Body.Rotation = newAngle2 + rotationOffset;

            // The count starts at 1000, so without a hit the shot is removed on the 1001st update.
            lifeCounter--;
            if (lifeCounter < 0)
            {
                engine.SceneGraph.RemoveNode(this);
            }
        }
    }
}
