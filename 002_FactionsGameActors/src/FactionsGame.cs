/*
 * Sets up a gravity-free game engine and registers two actor templates that share one 1x1 white
 * texture. LoadContent describes each template as a plain Actor with a name and a size. The
 * AddTemplateActor override replaces the names TankProjectile and EnergyExplosion with instances
 * of their own classes, and hands any other name to the engine's own registration.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PelsaLor.DEngine;
using FactionsGame.Actors;

namespace FactionsGame
{
    /// <summary>
    /// The strategy game's engine: seen from above, so without gravity. It registers the
    /// templates its actors clone by name, TankProjectile and EnergyExplosion.
    /// </summary>
    public class FactionsGame : Engine
    {
        public FactionsGame()
        {
            Window.Title = "Factions";
            PhysicsSimulator.Gravity = Vector2.Zero;
        }

        protected override void LoadContent()
        {
            base.LoadContent();
            // Blank placeholder art.
            Texture2D blank = new Texture2D(GraphicsDevice, 1, 1);
            blank.SetData(new[] { Color.White });
            Actor projectile = new Actor(this, "TankProjectile");
            projectile.Size = new Vector2(8, 8);
            projectile.Sprites.Add(blank);
            AddTemplateActor(projectile);
            Actor explosion = new Actor(this, "EnergyExplosion");
            explosion.Size = new Vector2(48, 48);
            explosion.Sprites.Add(blank);
            AddTemplateActor(explosion);
        }

        protected override void AddTemplateActor(Actor actor)
        {
            Actor templateActor;
            if (actor.Name == "TankProjectile")
                templateActor = new TankProjectile(this);
            else if (actor.Name == "EnergyExplosion")
                templateActor = new EnergyExplosion(this);
            else
            {
                base.AddTemplateActor(actor);
                return;
            }
            // Only scale, size and sprites carry over from the described actor; anything else set
            // on it is not passed on.
            templateActor.Scale = actor.Scale;
            templateActor.Size = actor.Size;
            templateActor.Sprites = actor.Sprites;
            // The described actor itself is not registered, only its typed replacement.
            actorTemplates.Add(templateActor);
        }
    }
}
