/*
 * Actor with no behavior beyond its base class. It passes construction, loading and updates
 * through to Actor under the name PlayerSpawn, and TransformersGame builds it as a template when a
 * template with that name is added.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PelsaLor.DEngine;

namespace PelsaLor.TransformersGame.Actors
{
    public class PlayerSpawn : Actor
    {
        public PlayerSpawn(Microsoft.Xna.Framework.Game game)
            : base(game, "PlayerSpawn")
        {
        }

        protected override void LoadContent()
        {
            base.LoadContent();
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
        }
    }
}
