using Microsoft.Xna.Framework;
using PelsaLor.DEngine;

namespace FactionsGame.Actors
{
    /// <summary>
    /// A unit with Health; its team is its collision group, so its own side's shots pass it.
    /// </summary>
    public class RTSActor : Actor
    {
        public int Health = 100;

        public RTSActor(Game game)
            : base(game, "RTSActor")
        {
        }

        protected override void LoadContent()
        {
            base.LoadContent();
            Geom.CollisionGroup = Team;
        }
    }
}
