/*
 * Fires green lasers toward the mouse while the right button is held. The flow is the same as in
 * BlueLaserGun, but each shot costs more and the cooldown is longer. Each shot clones the
 * GreenLaser template, places it at the parent's body position plus the barrel offset, hands it
 * the normalized aim direction, initializes it and registers it with the scene graph and the
 * engine's actor list. Bumblebee creates the gun and calls its Update each frame, and the gun
 * draws nothing.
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
    public class GreenLaserGun : Actor
    {
        #region Members
        private Vector2 barrelVector = new Vector2(62, -16);
        private float gunEnergy = 300;

        private const float GUN_ENERGY_MAX = 300;
        /// <summary>
        /// At 30 per shot, a full charge of 300 gives 10 shots before the button has to be released
        /// to recharge.
        /// </summary>
        private const float GUN_ENERGY_COST = 30;
        /// <summary>
        /// After a shot the counter restarts at 0, so holding the button fires once every 51
        /// updates.
        /// </summary>
        private const float GUN_FIRE_RATE = 50;
        private const float GUN_FIRE_SPREAD = 2f;

        private float gunShotCost = GUN_ENERGY_COST;
        /// <summary>
        /// Starts at the threshold so the first right click fires at once.
        /// </summary>
        private float gunFireCounter = GUN_FIRE_RATE;

        private Actor parentActor;

        private Engine engine;
        private GreenLaser templateLaser;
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

        public GreenLaserGun(Microsoft.Xna.Framework.Game game, Actor parent)
            : base(game, "GreenLaserGun")
        {
            engine = (Engine)game;
            parentActor = parent;
        }

        protected override void LoadContent()
        {
            // Every shot clones this template, so it must be loaded before the first Update that
            // fires.
            templateLaser = (GreenLaser)engine.GetTemplateActorByName("GreenLaser");
        }

        public override void Update(GameTime gameTime)
        {
            MouseState state = Mouse.GetState();

            // Firing control
            if (state.RightButton == ButtonState.Pressed)
            {
                // When either gate blocks, the counter still advances, so the cooldown keeps
                // running while the button is held.
                if (gunFireCounter >= GUN_FIRE_RATE && gunEnergy >= gunShotCost)
                {
                    // Get the direction in which to fire the laser
                    Vector2 shootTo = engine.AbsoluteCoordinates(state.X, state.Y);
                    Vector2 shootVector = shootTo - Parent.Position;
                    shootVector.Normalize();

                    // Clone the laser actor
                    GreenLaser templateLaserClone = (GreenLaser)templateLaser.Clone();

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
                // Energy refills one point per update only while the button is up, up to the
                // maximum.
                gunEnergy = Math.Min(gunEnergy + 1, GUN_ENERGY_MAX);
                // An empty gun is back to full after 300 updates with the button released.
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
