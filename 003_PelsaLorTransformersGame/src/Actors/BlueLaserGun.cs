/*
 * Fires blue lasers toward the mouse while the left button is held, spending energy on each shot
 * and waiting out a cooldown between shots. Each shot clones the BlueLaser template loaded in
 * LoadContent and places it at the parent's body position plus the barrel offset. It then gives
 * the clone the normalized direction from the parent to the mouse in world coordinates,
 * initializes it and adds it to both the scene graph and the engine's actor list. The gun draws
 * nothing. Bumblebee creates it and calls its Update each frame.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PelsaLor.DEngine;

namespace PelsaLor.TransformersGame.Actors
{
    public class BlueLaserGun : Actor
    {
        #region Members
        /// <summary>
        /// Offset added to the parent's body position to place each new shot.
        /// </summary>
        private Vector2 barrelVector = new Vector2(48, -16);
        private float gunEnergy = 300;
        
        private const float GUN_ENERGY_MAX = 300;
        /// <summary>
        /// Each shot costs 10, so a full charge of 300 gives 30 shots before the button has to be
        /// released to recharge.
        /// </summary>
        private const float GUN_ENERGY_COST = 10;
        /// <summary>
        /// Cooldown threshold. After a shot the counter restarts at 0 and must climb back to 10, so
        /// holding the button fires once every 11 updates.
        /// </summary>
        private const float GUN_FIRE_RATE = 10;
        private const float GUN_FIRE_SPREAD = 0.1f;

        private float gunShotCost = GUN_ENERGY_COST;
        /// <summary>
        /// Starts at the threshold so the first press fires at once.
        /// </summary>
        private float gunFireCounter = GUN_FIRE_RATE;
        private float gunFireSpread = GUN_FIRE_SPREAD;

        private Actor parentActor;

        private Engine engine;
        private BlueLaser templateLaser;
        #endregion

        #region Properties
        public Actor Parent
        {
            get
            {
                return parentActor;
            }
            set
            {
                parentActor = value;
            }
        }

        public Vector2 Barrel
        {
            get
            {
                return barrelVector;
            }
            set
            {
                barrelVector = value;
            }
        }
        #endregion

        public BlueLaserGun(Microsoft.Xna.Framework.Game game, Actor parent)
            : base(game, "BlueLaserGun")
        {
            engine = (Engine)game;
            parentActor = parent;
        }

        // Utility ----------------------------------------------------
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
            unitVector.Normalize();
            return (float)Math.Atan2(unitVector.X, unitVector.Y);
        }

        private Vector2 RadianToUnitVector(float angle)
        {
            return new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
        }

        private Vector2 FireConeRandomUnitVector(Vector2 shootVector, float inaccuracy)
        {
            float coneAngle = RandomFireConeAngle(inaccuracy);
            shootVector.Normalize();
            coneAngle += UnitVectorToRadian(shootVector);
            return RadianToUnitVector(coneAngle);
        }

        private float RandomFireConeAngle(float inaccuracy)
        {
            Random random = new Random();
            float fixedInaccuracy = ((float)(1 - ((random.NextDouble() * 2)))) * inaccuracy;
            return (float)(fixedInaccuracy * Math.PI);
        }
        //-------------------------------------------------------------

        protected override void LoadContent()
        {
            // Every shot clones this template, so it must be loaded before the first Update that
            // fires.
            templateLaser = (BlueLaser)engine.GetTemplateActorByName("BlueLaser");
        }

        public override void Update(GameTime gameTime)
        {
            MouseState state = Mouse.GetState();

            // Firing control
            if (state.LeftButton == ButtonState.Pressed)
            {
                // Both gates must pass. When either one blocks, the counter still advances, so the
                // cooldown keeps running while the button stays down.
                if (gunFireCounter >= GUN_FIRE_RATE && gunEnergy >= gunShotCost)
                {
                    // Get the direction in which to fire the laser
                    Vector2 shootTo = engine.AbsoluteCoordinates(state.X, state.Y);
                    Vector2 shootVector = shootTo - Parent.Position;
                    // Normalizing makes the launch speed independent of how far the cursor is from
                    // the parent.
                    shootVector.Normalize();

                    // Clone the laser actor
                    BlueLaser templateLaserClone = (BlueLaser)templateLaser.Clone();

                    // Set the laser's position to Bumblebee's body position + Bumblebee's barrel vector
                    templateLaserClone.Position = new Vector2(Parent.Body.Position.X + barrelVector.X, Parent.Body.Position.Y + barrelVector.Y);

                    // Set the direction in which to shoot
                    templateLaserClone.ShootVector = shootVector;

                    // Initialize the laser into the game
                    templateLaserClone.Initialize();

                    // Add the laser actor to the scene graph
                    engine.SceneGraph.RootNode.Children.Add(templateLaserClone);
                    engine.Actors.Add(templateLaserClone);

                    // Restarts the cooldown and spends the energy. Energy does not refill while
                    // the button is held.
                    gunFireCounter = 0;
                    gunEnergy -= gunShotCost;
                }
                else
                {
                    gunFireCounter++;
                }
            }
            else
            {
                // Refills one energy point per update while the left button is up, up to the maximum.
                gunEnergy = Math.Min(gunEnergy + 1, GUN_ENERGY_MAX);
                // The cooldown also runs while the button is up. An empty gun is back to full
                // after 300 updates with the button released.
                gunFireCounter++;
            }
        }

        /// <summary>
        /// Empty override, so the gun itself never renders.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
        }
    }
}
