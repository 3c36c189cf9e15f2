using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.Xna.Framework;
using Xunit;

namespace Games.Tests
{
    /// <summary>
    /// Runs a game in its own loop (which reads the real mouse and keyboard), calling step with
    /// the frame number after each update until it returns false; xdotool plays the person.
    /// </summary>
    static class Play
    {
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        static readonly System.Collections.Generic.List<Game> games = new System.Collections.Generic.List<Game>();

        /// <summary>
        /// Keeps a game from its finalizer, which would close its window from another thread.
        /// A game is never disposed either: in one process, that stops the next game's Run.
        /// </summary>
        public static T Start<T>(T game) where T : Game
        {
            games.Add(game);
            return game;
        }

        static Play()
        {
            Thread thread = new Thread(() =>
            {
                foreach (Action a in work.GetConsumingEnumerable())
                    a();
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Runs a test on the one thread that makes every window and graphics device.
        /// </summary>
        public static void OnWindowThread(Action test)
        {
            ExceptionDispatchInfo error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    try
                    {
                        test();
                    }
                    catch (Exception e)
                    {
                        error = ExceptionDispatchInfo.Capture(e);
                    }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
                error.Throw();
        }

        public static int Run(Game game, Func<int, bool> step)
        {
            Stepper stepper = new Stepper(game, step);
            game.Components.Add(stepper);
            game.Run();
            return stepper.Frame;
        }

        public static void Xdotool(string args)
        {
            using (Process p = Process.Start("xdotool", args))
                p.WaitForExit();
        }

        /// <summary>
        /// Moves the pointer to a point of the window titled title.
        /// </summary>
        public static void PointAt(string title, Vector2 at)
        {
            Xdotool("search --name " + title + " mousemove --window %1 " + (int)at.X + " " + (int)at.Y);
        }

        class Stepper : GameComponent
        {
            public int Frame;
            private Func<int, bool> step;

            public Stepper(Game game, Func<int, bool> step)
                : base(game)
            {
                this.step = step;
            }

            public override void Update(GameTime gameTime)
            {
                if (Frame < 1000 && step(Frame++))
                    return;
                Game.Exit();
            }
        }
    }

    [CollectionDefinition("window", DisableParallelization = true)]
    public class WindowCollection
    {
    }
}
