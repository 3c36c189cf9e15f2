/*
 * Drives the game through its real window. Play.Start gives a started game, and Play.Run calls a
 * callback once per frame with the frame number; returning false ends the run, and Run returns the
 * frame count the exit tests check. Frames are the timeline: the pointer is placed, then buttons
 * and keys are sent through xdotool at set frames, and the game state is read after the run. The
 * tests share the window collection, so state one test leaves behind, such as a held key, can
 * reach the next.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using PelsaLor.DEngine;
using PelsaLor.DGui;
using PelsaLor.TransformersGame;
using PelsaLor.TransformersGame.Actors;
using Xunit;

namespace Games.Tests
{
    [Collection("window")]
    public class TransformersGameTests
    {
        /// <summary>
        /// Reads the direct DButton children of the scene root in scene order, so index 0 is New
        /// Game and index 1 is Exit; the array is empty once a level has replaced the menu.
        /// </summary>
        static DButton[] Buttons(Engine game)
        {
            return game.SceneGraph.RootNode.Children.OfType<DButton>().ToArray();
        }

        [Fact]
        public void MenuButtonsAreCentredAndChangeColourUnderThePointer()
        {
            Play.OnWindowThread(() =>
            {
                TransformersGame game = Play.Start(new TransformersGame());
                Color hovered = Color.Transparent;
                Play.Run(game, frame =>
                {
                    // The button is looked up again each frame rather than held from before the
                    // run.
                    DButton newGame = Buttons(game)[0];
                    // The pointer is moved once, five pixels inside New Game's top-left corner,
                    // and the colour is read only at frame 20 so the hover has frames to take
                    // effect.
                    if (frame == 1)
                        Play.PointAt("Transformers", newGame.Position + new Vector2(5, 5));
                    if (frame < 20)
                        return true;
                    hovered = newGame.CurrentFillColor;
                    return false;
                });
                DButton[] buttons = Buttons(game);
                Assert.Equal("Transformers", game.Window.Title);
                Assert.Equal(new[] { "New Game", "Exit" }.Length, buttons.Length);
                // Both buttons are centred on x = 512 by subtracting half the first button's
                // width, and their rows sit 80 apart, at 344 and 424.
                Assert.Equal(new Vector2(512 - buttons[0].Width / 2f, 344), buttons[0].Position);
                Assert.Equal(new Vector2(512 - buttons[0].Width / 2f, 424), buttons[1].Position);
                // The hovered New Game shows the light fill, while Exit, never under the pointer,
                // keeps the darker one.
                Assert.Equal(new Color(221, 234, 255), hovered);
                Assert.Equal(new Color(135, 179, 255), buttons[1].CurrentFillColor);
            });
        }

        [Fact]
        public void ClickingExitEndsTheGame()
        {
            Play.OnWindowThread(() =>
            {
                TransformersGame game = Play.Start(new TransformersGame());
                // The callback always returns true, so only the Exit click can end the run.
                int frames = Play.Run(game, frame =>
                {
                    if (frame == 1)
                        Play.PointAt("Transformers", Buttons(game)[1].Position + new Vector2(5, 5));
                    if (frame == 10)
                        Play.Xdotool("mousedown 1");
                    if (frame == 15)
                        Play.Xdotool("mouseup 1");
                    return true;
                });
                // The button goes down at frame 10 and up at frame 15, so at least 16 frames have
                // run before the game can stop; 100 caps the wait.
                Assert.InRange(frames, 16, 100);
            });
        }

        [Fact]
        public void EscapeEndsTheGame()
        {
            Play.OnWindowThread(() =>
            {
                TransformersGame game = Play.Start(new TransformersGame());
                int frames = Play.Run(game, frame =>
                {
                    // Escape goes down at frame 5, so the run must end at frame 6 or later and
                    // within a few frames after that.
                    if (frame == 5)
                        Play.Xdotool("keydown Escape");
                    return true;
                });
                // The key is let go in a game that ignores it, so later games do not see it held.
                Play.Xdotool("keyup Escape");
                // A bare Engine is run for five frames to take in the key-up.
                Play.Run(Play.Start(new Engine()), frame => frame < 5);
                Assert.InRange(frames, 6, 11);
            });
        }

        [Fact]
        public void NewGameLoadsTheFirstLevelAndBumblebeeStandsOnTheGround()
        {
            Play.OnWindowThread(() =>
            {
                TransformersGame game = Play.Start(new TransformersGame());
                Play.Run(game, frame =>
                {
                    // New Game is clicked in code at frame 0, and 60 frames follow to let
                    // Bumblebee fall and settle.
                    if (frame == 0)
                        Buttons(game)[0].PerformClick();
                    return frame < 60;
                });
                // The menu is gone and the level's actors are in order: Bumblebee, its spawn
                // point, then a plain Actor.
                Assert.Empty(Buttons(game));
                Assert.IsType<Bumblebee>(game.Actors[0]);
                Assert.IsType<PlayerSpawn>(game.Actors[1]);
                Assert.Equal(typeof(Actor), game.Actors[2].GetType());
                Assert.Same(game.Actors[0], game.CameraFollowActor);
                Assert.True(game.Actors[1].EditorVisibleOnly);
                // The ground's top is at 680, so Bumblebee (64 high) rests with its centre at 648.
                Assert.Equal(648, game.Actors[0].Position.Y, 0.5);
                // A vertical speed near zero shows Bumblebee is resting rather than still falling.
                Assert.Equal(0, game.Actors[0].Body.LinearVelocity.Y, 0.5);
            });
        }

        [Fact]
        public void TemplatesCloneIntoTheirOwnClass()
        {
            Play.OnWindowThread(() =>
            {
                TransformersGame game = Play.Start(new TransformersGame());
                // One frame runs before the buttons are read, as the other tests that click
                // without Play.Run also do.
                game.RunOneFrame();
                Buttons(game)[0].PerformClick();
                Actor template = game.GetTemplateActorByName("GreenLaser");
                // A clone must come back as the template's own subclass and as a new object, yet
                // share equal Sprites.
                Actor clone = template.Clone();
                Assert.IsType<GreenLaser>(clone);
                Assert.NotSame(template, clone);
                Assert.Equal(template.Sprites, clone.Sprites);
                // A name with no template gives null.
                Assert.Null(game.GetTemplateActorByName("Megatron"));
            });
        }

        [Fact]
        public void HeldLeftButtonFiresBlueLasersAsTheGunAllows()
        {
            Play.OnWindowThread(() =>
            {
                TransformersGame game = Play.Start(new TransformersGame());
                System.Collections.Generic.List<int> shots = new System.Collections.Generic.List<int>();
                int lasers = 0;
                Play.Run(game, frame =>
                {
                    if (frame == 0)
                        Buttons(game)[0].PerformClick();
                    if (frame == 30)
                    {
                        Play.PointAt("Transformers", new Vector2(1000, 100));
                        Play.Xdotool("mousedown 1");
                    }
                    // A rise in the number of BlueLaser actors from one frame to the next records
                    // that frame as a shot.
                    int now = game.Actors.OfType<BlueLaser>().Count();
                    if (now > lasers)
                        shots.Add(frame);
                    lasers = now;
                    if (frame == 80)
                        Play.Xdotool("mouseup 1");
                    // The button is held from frame 30 to 80.
                    return frame < 85;
                });
                // Over those 50 frames, shots 11 frames apart fit three to five times, depending
                // on when the first one lands.
                Assert.InRange(shots.Count, 3, 5);
                for (int i = 1; i < shots.Count; i++)
                    Assert.Equal(11, shots[i] - shots[i - 1]);
                BlueLaser shot = game.Actors.OfType<BlueLaser>().First();
                // The pointer is at y = 100, far above Bumblebee's centre at 648, so the shot
                // heads right and up, with a negative Y.
                Assert.True(shot.ShootVector.X > 0 && shot.ShootVector.Y < 0);
            });
        }

        [Fact]
        public void TheGunsChargeNoFurtherThanFull()
        {
            Play.OnWindowThread(() =>
            {
                TransformersGame game = Play.Start(new TransformersGame());
                int blue = 0, green = 0;
                Play.Run(game, frame =>
                {
                    if (frame == 0)
                        Buttons(game)[0].PerformClick();
                    if (frame == 1)
                        Play.PointAt("Transformers", new Vector2(1000, 100));
                    if (frame == 10 || frame == 15)
                    {
                        // A long rest with both buttons up, then both held for as long again.
                        for (int i = 0; i < 1000; i++)
                            game.Actors[0].Update(new GameTime());
                        // Lasers counted at frame 10 are subtracted and those at frame 15 added,
                        // so the totals hold only the shots fired while both buttons were down.
                        int sign = frame == 10 ? -1 : 1;
                        blue += sign * game.Actors.OfType<BlueLaser>().Count();
                        green += sign * game.Actors.OfType<GreenLaser>().Count();
                        // The buttons are pressed after the resting updates and let go after the
                        // held ones.
                        Play.Xdotool(frame == 10 ? "mousedown 1 mousedown 3" : "mouseup 1 mouseup 3");
                    }
                    return frame < 15;
                });
                // A full charge of 300 is 30 blue shots of 10, or 10 green shots of 30.
                Assert.Equal(30, blue);
                Assert.Equal(10, green);
            });
        }

        [Fact]
        public void AShotLeavesTheSceneWhenItHitsSomething()
        {
            Play.OnWindowThread(() =>
            {
                TransformersGame game = Play.Start(new TransformersGame());
                game.RunOneFrame();
                Buttons(game)[0].PerformClick();
                // A BlueLaser is cloned by hand and set at y = 690, below the ground's top at 680,
                // so it starts inside the ground.
                BlueLaser shot = (BlueLaser)game.GetTemplateActorByName("BlueLaser").Clone();
                shot.Position = new Vector2(1000, 690);
                // Initialize runs on the clone before it joins the root's children.
                shot.Initialize();
                game.SceneGraph.RootNode.Children.Add(shot);
                game.RunOneFrame();
                game.RunOneFrame();
                // Two frames are enough for the hit to take the shot out of the root's children.
                Assert.DoesNotContain(shot, game.SceneGraph.RootNode.Children);
            });
        }
        [Fact]
        public void WithoutGameXmlTheErrorIsLoggedAndNewGameLoadsNothing()
        {
            Play.OnWindowThread(() =>
            {
                // Game.xml is moved only after Start, so the menu still comes up and just New Game
                // finds the file missing.
                string xml = Path.Combine(AppContext.BaseDirectory, "Content", "Game.xml");
                StringWriter log = new StringWriter();
                TextWriter stderr = Console.Error;
                TransformersGame game = Play.Start(new TransformersGame());
                File.Move(xml, xml + ".away");
                // Standard error goes into a StringWriter so the logged message can be checked.
                Console.SetError(log);
                try
                {
                    game.RunOneFrame();
                    Buttons(game)[0].PerformClick();
                }
                finally
                {
                    Console.SetError(stderr);
                    File.Move(xml + ".away", xml);
                }
                Assert.Contains("Error loading game defs file Game.xml", log.ToString());
                Assert.Empty(Buttons(game));
                // With no definitions, New Game clears the menu yet loads no actors.
                Assert.Empty(game.Actors);
            });
        }

        [Fact]
        public void BumblebeeWalksStopsAndJumps()
        {
            Play.OnWindowThread(() =>
            {
                TransformersGame game = Play.Start(new TransformersGame());
                Actor bee = null;
                // stopped starts at -1 so that a speed never read cannot pass as 0; highest starts
                // at 1000 and keeps the smallest Y seen, which is the highest point because Y
                // grows downward.
                float walking = 0, stopped = -1, highest = 1000;
                Play.Run(game, frame =>
                {
                    if (frame == 0)
                    {
                        Buttons(game)[0].PerformClick();
                        bee = game.Actors[0];
                        // The pointer is placed over the window before the keys are sent.
                        Play.PointAt("Transformers", new Vector2(512, 100));
                    }
                    if (frame == 30)
                        Play.Xdotool("keydown d");
                    // After 30 frames holding d, the horizontal speed is read just before the key
                    // is let go.
                    if (frame == 60)
                    {
                        walking = bee.Body.LinearVelocity.X;
                        Play.Xdotool("keyup d");
                    }
                    // Ten frames after letting go, the speed must be 0; space is then held for ten
                    // frames.
                    if (frame == 70)
                    {
                        stopped = bee.Body.LinearVelocity.X;
                        Play.Xdotool("keydown space");
                    }
                    if (frame == 80)
                        Play.Xdotool("keyup space");
                    highest = Math.Min(highest, bee.Position.Y);
                    return frame < 230;
                });
                // The walking speed has to lie between 320 and 340.
                Assert.InRange(walking, 320, 340);
                Assert.Equal(0, stopped);
                // The jump must rise above 600, at least 48 over the resting 648, yet stay below
                // 300.
                Assert.InRange(highest, 300, 600);
                // By frame 230 Bumblebee is back on the ground at 648 and not rotated.
                Assert.Equal(648, bee.Position.Y, 0.5);
                Assert.Equal(0, bee.Rotation);
            });
        }
    }
}
