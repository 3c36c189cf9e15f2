/*
 * A bullet-like actor that flies in a set direction and harms the first unit it touches. On its
 * first update it takes its heading and speed from ShootVector plus InitialVelocity, so both must
 * be set before then. On its first contact it takes damage off a hit RTSActor, spawns an explosion
 * and removes itself. Three fields control this: forceApplied makes the launch happen once,
 * dissipated makes the hit happen once, and lifeCounter counts updates.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using PelsaLor.DEngine;
using Microsoft.Xna.Framework.Graphics;
using FarseerGames.FarseerPhysics.Dynamics;
using FarseerGames.FarseerPhysics.Mathematics;
using FarseerGames.FarseerPhysics.Collisions;
using DSceneGraph;


namespace FactionsGame.Actors
{
    public class TankProjectile : Actor
    {
        /// <summary>
        /// Scales the shoot direction into speed, so a shoot vector of (0,-1) gives a velocity of
        /// (0,-2000) before InitialVelocity is added.
        /// </summary>
        protected float multiplier = 2000f;
        protected int lifeCounter = 80;
        protected int damage = 15;

        /// <summary>
        /// Added to the angle computed from shootVector when the body is first rotated.
        /// </summary>
        private float rotationOffset;

        protected Vector2 shootVector;
        public Vector2 ShootVector
        {
            get { return shootVector; }
            set { shootVector = value; }
        }

        /// <summary>
        /// Set after the first launch, so later changes to ShootVector or InitialVelocity do not
        /// reach the body.
        /// </summary>
        protected bool forceApplied;
        protected Vector2 initialVelocity;

        public Vector2 InitialVelocity
        {
            get { return initialVelocity; }
            set { initialVelocity = value; }
        }

        public TankProjectile(FactionsGame game)
            : base(game, "TankProjectile")
        {
            engine = game;
        }

        protected override void LoadContent()
        {
            base.LoadContent();
            // With collision response off, the projectile passes through what it touches instead
            // of bouncing, but its Collision event still fires.
            Geom.CollisionResponseEnabled = false;
            Body.IgnoreGravity = true;
            Geom.Collision += this.CollisionHandler;
            // Farseer does not collide geometries that share a nonzero collision group, so units
            // of the same team are not hit.
            Geom.CollisionGroup = Team;
        }

        /// <summary>
        /// Makes sure that touching several geometries only applies damage and spawns an explosion
        /// once.
        /// </summary>
        bool dissipated = false;
        FactionsGame engine;

        protected bool CollisionHandler(Geom geom1, Geom geom2, ContactList contactList)
        {
            if (!dissipated)
            {
                foreach (Actor actor in engine.Actors)
                {

                    // Finds the actor that owns the touched geometry; a hit on an actor that is
                    // not an RTSActor still explodes.
                    if (actor.Geom == geom2)
                    {
                        if (actor is RTSActor)
                        {
                            RTSActor hit = (RTSActor)actor;
                            hit.Health -= damage;
                        }
                        break;
                    }
                }

                Actor explosion = engine.GetTemplateActorByName("EnergyExplosion");
                EnergyExplosion projExplosion = (EnergyExplosion)explosion.Clone();
                projExplosion.Position = new Vector2(Position.X, Position.Y);
                projExplosion.Scale = 0.6f;
                projExplosion.TintColor = new Color((byte)255, (byte)255, (byte)255, (byte)200);
                projExplosion.Initialize();
                engine.SceneGraph.RootNode.Children.Add(projExplosion);
                engine.Actors.Add(projExplosion);

                engine.SceneGraph.RemoveNode(this);
                engine.PhysicsSimulator.Remove(Body);
                Body.Dispose();
                Dispose();
                dissipated = true;
            }

            return true;
        }

        private float RadianToDegree(float angle)
        {
            return (float)(angle * (180.0 / Math.PI));
        }

        private float DegreeToRadian(float angle)
        {
            return (float)((Math.PI / 180) * angle);
        }

        private float UnitVectorToRadian(Vector2 unitVector)
        {
            return (float)Math.Atan2(unitVector.X, unitVector.Y);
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
                // For example, a shoot vector of (1,0) gives π − π/2 = π/2, and (0,1) gives π.
                float angle = (float)(Math.PI - Math.Atan2(shootVector.X, shootVector.Y));
                Body.Rotation = angle + rotationOffset;

                // For example, (1,0) × 2000 + (50,0) gives (2050,0).
                Vector2 velocity = new Vector2(shootVector.X * multiplier, shootVector.Y * multiplier);
                velocity += initialVelocity;
                Body.LinearVelocity = velocity;
                forceApplied = true;
            }

            // With 80 updates of life, the projectile leaves the scene and the simulator on the
            // 81st update.
            lifeCounter--;
            if (lifeCounter < 0)
            {
                engine.SceneGraph.RemoveNode(this);
                engine.PhysicsSimulator.Remove(Body);
            }
        }
    }
}
