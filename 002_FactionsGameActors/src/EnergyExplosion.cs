using Microsoft.Xna.Framework;
using PelsaLor.DEngine;

namespace FactionsGame.Actors
{
    /// <summary>
    /// The flash a TankProjectile leaves where it strikes; it pushes nothing.
    /// </summary>
    public class EnergyExplosion : Actor
    {
        public EnergyExplosion(Game game)
            : base(game, "EnergyExplosion")
        {
        }

        protected override void LoadContent()
        {
            base.LoadContent();
            Body.IgnoreGravity = true;
            Geom.CollisionResponseEnabled = false;
        }
    }
}
