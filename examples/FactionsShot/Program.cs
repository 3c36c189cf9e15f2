using System;
using Microsoft.Xna.Framework;
using PelsaLor.DEngine;
using FactionsGame.Actors;

// Starts FactionsGame with a team 2 unit ahead of the origin, fires one team 1 TankProjectile at
// it as a tank would, lets the game run a second and tells what happened.
class Program
{
    static void Main()
    {
        using (FactionsGame.FactionsGame game = new FactionsGame.FactionsGame())
        {
            game.RunOneFrame();
            RTSActor target = new RTSActor(game);
            target.Team = 2;
            target.Size = new Vector2(40, 40);
            target.Position = new Vector2(300, 0);
            target.Initialize();
            game.SceneGraph.RootNode.Children.Add(target);
            game.Actors.Add(target);

            TankProjectile shot = (TankProjectile)game.GetTemplateActorByName("TankProjectile").Clone();
            shot.Team = 1;
            shot.ShootVector = new Vector2(1, 0);
            shot.Initialize();
            game.SceneGraph.RootNode.Children.Add(shot);
            game.Actors.Add(shot);

            for (int i = 0; i < 60; i++)
                game.RunOneFrame();
            Console.WriteLine("target health: " + target.Health);
            Console.WriteLine("explosion in the scene: " + game.SceneGraph.RootNode.Children.Exists(n => n is EnergyExplosion));
        }
    }
}
