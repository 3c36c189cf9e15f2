/*
 * Checks that a grid line builds its texture to span the game window. A horizontal line is one
 * pixel high and as wide as the client area, and a vertical line is one pixel wide and as tall.
 * Each is filled with its colour. The nested Line subclass only exposes the protected texture so
 * it can be read.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PelsaLor.DEngine;
using DEditor;
using Xunit;

namespace Games.Tests
{
    [Collection("window")]
    public class GridLineTests
    {
        class Line : GridLine
        {
            public Line(Engine game) : base(game) { }
            public Texture2D Texture { get { return lineTexture; } }
        }

        [Fact]
        public void LinesSpanTheWindowInTheirColour()
        {
            Play.OnWindowThread(() =>
            {
                Engine game = Play.Start(new Engine());
                game.RunOneFrame();
                Line horizontal = new Line(game);
                horizontal.Initialize();
                Line vertical = new Line(game);
                vertical.Alignment = GridLine.GridLineAlignment.Vertical;
                vertical.LineColor = Color.Yellow;
                vertical.Initialize();

                Assert.Equal(new Point(game.Window.ClientBounds.Width, 1), horizontal.Texture.Bounds.Size);
                Assert.Equal(new Point(1, game.Window.ClientBounds.Height), vertical.Texture.Bounds.Size);
                Color[] pixels = new Color[game.Window.ClientBounds.Width];
                horizontal.Texture.GetData(pixels);
                // The horizontal line was left with its default colour, which the test expects to
                // be white at alpha 150.
                Assert.All(pixels, p => Assert.Equal(new Color(255, 255, 255, 150), p));
                pixels = new Color[game.Window.ClientBounds.Height];
                vertical.Texture.GetData(pixels);
                Assert.All(pixels, p => Assert.Equal(Color.Yellow, p));
            });
        }
    }
}
