/*
 * Runs a real FactionsGame frame by frame on the shared window thread to check a tank projectile.
 * A shot damages a unit of another team and leaves an explosion, passes through a unit of its own
 * team, and, when unhit, leaves the scene after a set number of updates and then strikes nothing.
 * Fire is the common setup: it places a 40 by 40 unit 300 ahead and clones the projectile template
 * as a team 1 shot along +X. The collection attribute keeps these tests from running beside other
 * window tests.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using PelsaLor.DEngine;
using FactionsGame.Actors;
using Xunit;

namespace Games.Tests
{
    [Collection("window")]
    public class FactionsGameTests
    {
        /// <summary>
        /// Fires a team 1 TankProjectile along +X from the origin, as a tank would, at a unit of
        /// targetTeam 300 ahead (none when targetTeam is 0).
        /// </summary>
        static TankProjectile Fire(FactionsGame.FactionsGame game, int targetTeam, out RTSActor target)
        {
            game.RunOneFrame();
            target = new RTSActor(game);
            target.Team = targetTeam;
            target.Size = new Vector2(40, 40);
            target.Position = new Vector2(300, 0);
            // With team 0 the unit is only built and is added to neither the scene nor the actor
            // list, so the last test can place and add it itself later.
            if (targetTeam != 0)
            {
                target.Initialize();
                game.SceneGraph.RootNode.Children.Add(target);
                game.Actors.Add(target);
            }
            TankProjectile shot = (TankProjectile)game.GetTemplateActorByName("TankProjectile").Clone();
            shot.Team = 1;
            shot.ShootVector = new Vector2(1, 0);
            // Set across the firing direction; the first test expects it to survive as the 5 in
            // the body's velocity, beside 2000 along ShootVector.
            shot.InitialVelocity = new Vector2(0, 5);
            shot.Initialize();
            game.SceneGraph.RootNode.Children.Add(shot);
            game.Actors.Add(shot);
            return shot;
        }

        [Fact]
        public void AProjectileStrikesAnotherTeamDamagesAndExplodes()
        {
            Play.OnWindowThread(() =>
            {
                FactionsGame.FactionsGame game = Play.Start(new FactionsGame.FactionsGame());
                RTSActor target;
                TankProjectile shot = Fire(game, 2, out target);
                game.RunOneFrame();
                // Expected to be 2000 along the ShootVector (1, 0), plus the initial (0, 5).
                Assert.Equal(new Vector2(2000, 5), shot.Body.LinearVelocity);
                Assert.Equal(Math.PI / 2, shot.Rotation, 3);
                for (int i = 0; i < 20; i++)
                    game.RunOneFrame();
                // The second test shows an untouched unit stays at 100, so this hit is expected to
                // take off 15.
                Assert.Equal(85, target.Health);
                EnergyExplosion explosion = Assert.Single(game.SceneGraph.RootNode.Children.OfType<EnergyExplosion>());
                Assert.Equal(0.6f, explosion.Scale);
                Assert.Equal(200, explosion.TintColor.A);
                Assert.DoesNotContain(shot, game.SceneGraph.RootNode.Children);
                Assert.True(shot.Body.IsDisposed);
            });
        }

        [Fact]
        public void AProjectilePassesItsOwnTeam()
        {
            Play.OnWindowThread(() =>
            {
                FactionsGame.FactionsGame game = Play.Start(new FactionsGame.FactionsGame());
                RTSActor target;
                Fire(game, 1, out target);
                for (int i = 0; i < 20; i++)
                    game.RunOneFrame();
                Assert.Equal(100, target.Health);
                Assert.Empty(game.SceneGraph.RootNode.Children.OfType<EnergyExplosion>());
            });
        }

        [Fact]
        public void AnUnhitProjectileLeavesAfter80Updates()
        {
            Play.OnWindowThread(() =>
            {
                FactionsGame.FactionsGame game = Play.Start(new FactionsGame.FactionsGame());
                // With a variable step, each RunOneFrame should give one update, so the frame
                // count below matches the update count in the test's name.
                game.IsFixedTimeStep = false;
                RTSActor target;
                TankProjectile shot = Fire(game, 0, out target);
                for (int i = 0; i < 80; i++)
                    game.RunOneFrame();
                Assert.Contains(shot, game.SceneGraph.RootNode.Children);
                // The 81st frame is the one expected to remove it.
                game.RunOneFrame();
                Assert.DoesNotContain(shot, game.SceneGraph.RootNode.Children);
                // Gone, it strikes nothing: not even a unit of another team where it stopped.
                target.Team = 2;
                target.Position = shot.Position;
                // Same three steps Fire takes for a live target, so the unit takes part as fully
                // as in the first test.
                target.Initialize();
                game.SceneGraph.RootNode.Children.Add(target);
                game.Actors.Add(target);
                game.RunOneFrame();
                Assert.Equal(100, target.Health);
                Assert.Empty(game.SceneGraph.RootNode.Children.OfType<EnergyExplosion>());
            });
        }
    }
}
