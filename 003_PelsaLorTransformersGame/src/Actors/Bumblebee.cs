/*
 * Player character. Each update it runs its base update and both laser guns, then turns the A, D
 * and Space keys into walking, air control and a held, capped jump. It does this by applying
 * forces to its physics body or pinning its velocity, and finally zeroes rotation so the body
 * stays upright. Flags carry state between updates: jumping marks an upward or in-air phase,
 * jumpSpeedReached and jumpPressed stop further jump thrust, and moveSpeedReached switches walking
 * from force to a fixed speed. IsFooted judges ground contact from vertical speed alone, and it
 * also clears the jump flags once a fall begins.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PelsaLor.DEngine;

namespace PelsaLor.TransformersGame.Actors
{
    public class Bumblebee : Actor
    {
        #region Members
        private Engine engine;

        /// <summary>
        /// Both guns are owned by this actor: they are created in LoadContent with this actor as
        /// parent and updated from this actor's Update.
        /// </summary>
        private BlueLaserGun blueLaserGun;
        private GreenLaserGun greenLaserGun;

        // Movement variables
        private const float WIND_DRAG = 0.01f;

        /// <summary>
        /// Ground walking speed cap. Once it is reached, the speed is held at exactly 320 instead
        /// of being pushed by MOVE_FORCE.
        /// </summary>
        private const float MOVE_VELOCITY = 320;
        private const float MOVE_FORCE = 2000;

        /// <summary>
        /// Air control only pushes until horizontal speed reaches 140, well below walking speed.
        /// </summary>
        private const float AIRBORNE_VELOCITY_CAP = 140;
        private const float AIRBORNE_MOVE_FORCE = 100;

        /// <summary>
        /// The jump force is applied on every update that Space is held, until upward speed reaches
        /// 570. Y is negative upward here.
        /// </summary>
        private const float JUMP_VELOCITY_CAP = 570;
        private const float JUMP_FORCE = 4800;

        // Stuff to control gravity/collision weirdness
        private bool jumping;
        private bool jumpSpeedReached;
        /// <summary>
        /// One flag serves both directions. It is reset only by the key-up checks below.
        /// </summary>
        private bool moveSpeedReached;
        private bool jumpPressed;
        #endregion

        public Bumblebee(Microsoft.Xna.Framework.Game game)
            : base(game, "Bumblebee")
        {
            engine = (Engine)game;
        }

        protected override void LoadContent()
        {
            base.LoadContent();
            base.Body.LinearDragCoefficient = WIND_DRAG;

            blueLaserGun = new BlueLaserGun(this.Game, this);
            blueLaserGun.Initialize();

            greenLaserGun = new GreenLaserGun(this.Game, this);
            greenLaserGun.Initialize();
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            blueLaserGun.Update(gameTime);
            greenLaserGun.Update(gameTime);

            KeyboardState state = Keyboard.GetState();

            // Jumping status
            if (base.Body.LinearVelocity.Y < -20)
            {
                jumping = true;
            }

            #region Raw movement
            // Walking controls
            if (state.IsKeyDown(Keys.A))
            {
                if (IsFooted())
                {
                    // Accelerates with force until the cap is reached, then sets moveSpeedReached
                    // and pins the speed exactly on later updates.
                    if (!moveSpeedReached)
                    {
                        if (base.Body.LinearVelocity.X > -MOVE_VELOCITY)
                        {
                            spriteIndex = 1;
                            base.Body.ApplyForce(new Vector2(-MOVE_FORCE, base.Body.Force.Y));
                            spriteEffects = SpriteEffects.FlipHorizontally;
                        }
                        else
                        {
                            moveSpeedReached = true;
                        }
                    }
                    else
                    {
                        base.Body.LinearVelocity = new Vector2(-MOVE_VELOCITY, base.Body.LinearVelocity.Y);
                    }
                }
                else if (!IsFooted())
                {
                    // In the air only a small push is allowed, and the speed is never pinned.
                    if (base.Body.LinearVelocity.X > -AIRBORNE_VELOCITY_CAP)
                    {
                        base.Body.ApplyForce(new Vector2(-AIRBORNE_MOVE_FORCE, base.Body.Force.Y));
                        spriteEffects = SpriteEffects.FlipHorizontally;
                    }
                }
            }

            if (state.IsKeyDown(Keys.D))
            {
                if (IsFooted())
                {
                    if (!moveSpeedReached)
                    {
                        if (base.Body.LinearVelocity.X < MOVE_VELOCITY)
                        {
                            spriteIndex = 1;
                            base.Body.ApplyForce(new Vector2(MOVE_FORCE, base.Body.Force.Y));
                            spriteEffects = SpriteEffects.None;
                        }
                        else
                        {
                            moveSpeedReached = true;
                        }
                    }
                    else
                    {
                        base.Body.LinearVelocity = new Vector2(MOVE_VELOCITY, base.Body.LinearVelocity.Y);
                    }
                }
                else if (!IsFooted())
                {
                    if (base.Body.LinearVelocity.X < AIRBORNE_VELOCITY_CAP)
                    {
                        base.Body.ApplyForce(new Vector2(AIRBORNE_MOVE_FORCE, base.Body.Force.Y));
                        spriteEffects = SpriteEffects.None;
                    }
                }
            }

            if (state.IsKeyDown(Keys.Space))
            {
                if (!jumpPressed)
                {
                    // A jump can start on the ground or continue while jumping is set. Holding
                    // Space therefore adds thrust each update until upward speed hits 570 or a
                    // release sets jumpSpeedReached, and releasing early gives a lower jump.
                    if (IsFooted() || jumping)
                    {
                        if (!jumpSpeedReached && base.Body.LinearVelocity.Y > -JUMP_VELOCITY_CAP)
                        {
                            base.Body.ApplyForce(new Vector2(base.Body.Force.X, -JUMP_FORCE));
                            jumping = true;
                        }
                        else
                        {
                            // Both flags end thrust for this press. jumpPressed clears when Space
                            // is released, and jumpSpeedReached clears only when IsFooted sees a
                            // fall begin.
                            jumpPressed = true;
                            jumpSpeedReached = true;
                        }
                    }
                }
            }

            // Stopping applies
            if (state.IsKeyUp(Keys.A))
            {
                // Releasing a key stops walking at once on the ground, but only when not moving in
                // the other direction, whose walk keeps its pinned speed.
                if (base.Body.LinearVelocity.X <= 0)
                {
                    if (IsFooted())
                    {
                        base.Body.LinearVelocity = new Vector2(0, base.Body.LinearVelocity.Y);
                        spriteIndex = 0;
                    }
                    moveSpeedReached = false;
                }
            }

            if (state.IsKeyUp(Keys.D))
            {
                if (base.Body.LinearVelocity.X >= 0)
                {
                    if (IsFooted())
                    {
                        base.Body.LinearVelocity = new Vector2(0, base.Body.LinearVelocity.Y);
                        spriteIndex = 0;
                    }
                    moveSpeedReached = false;
                }
            }

            if (state.IsKeyUp(Keys.Space))
            {
                if (jumping)
                {
                    // Releasing Space mid-jump blocks any further thrust until IsFooted resets the
                    // flags during the fall.
                    jumpSpeedReached = true;
                }
                jumpPressed = false;
            }
            #endregion

            // Force them to be straight
            base.Body.Rotation = 0;
            // Rotation, spin and torque are cleared every update, so contacts can never tip the
            // character over.
            base.Body.AngularVelocity = 0;
            base.Body.ClearTorque();
        }

        /// <summary>
        /// A vertical speed strictly between -8 and 8 counts as standing unless a jump is still
        /// marked. Example: at rest with vy = 0 it returns true, but at the top of a jump vy is
        /// also near 0 and jumping is still set, so it returns false. Any call made while jumping
        /// with vy above 8 (falling) clears both jump flags, so the next near-zero reading on
        /// landing counts as footed.
        /// </summary>
        private bool IsFooted()
        {
            if ((base.Body.LinearVelocity.Y < 8) && (base.Body.LinearVelocity.Y > -8))
            {
                if (jumping)
                {
                    return false;
                }
                

                return true;
            }
            else
            {
                if (jumping && base.Body.LinearVelocity.Y > 8)
                {
                    jumping = false;
                    jumpSpeedReached = false;
                }
            }

            return false;
        }
    }
}
