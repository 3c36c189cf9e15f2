/*
 * A clickable text button as a scene node: the constructor loads the font and sizes the box,
 * Update tracks the mouse each frame and raises OnClick on release, and Draw paints border, fill
 * and text through the engine's shared SpriteBatch, so it has to be drawn while the engine's batch
 * is open.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using DSceneGraph;
using PelsaLor.DEngine;

namespace PelsaLor.DGui
{
    public delegate void ButtonEventHandler();

    /// <summary>
    /// A bordered button sized to its text, which it draws with the DGui font (Content/DGuiFont,
    /// built by the content builder). OnClick fires when the left button is pressed and released
    /// over it.
    /// </summary>
    public class DButton : SceneNode
    {
        /// <summary>
        /// Space on every side of the text: text measuring 60 by 20 gives a 76 by 36 button.
        /// </summary>
        private const int Padding = 8;

        public Color BorderColor = Color.Black;
        public Color FillColor = Color.LightGray;
        public Color HoverFillColor = Color.White;
        public Color ClickedFillColor = Color.Gray;
        public event ButtonEventHandler OnClick;

        private string text;
        private SpriteFont font;
        private Texture2D pixel;
        private int width, height;
        private bool hover, pressed;

        public DButton(Game game, int x, int y, string text)
            : base(game)
        {
            this.text = text;
            Position = new Vector2(x, y);
            font = game.Content.Load<SpriteFont>("DGuiFont");
            Vector2 size = font.MeasureString(text);
            width = (int)size.X + 2 * Padding;
            height = (int)size.Y + 2 * Padding;
        }

        public int Width { get { return width; } }

        /// <summary>
        /// The fill colour for the pointer's state: clicked, hovered or neither.
        /// </summary>
        public Color CurrentFillColor
        {
            // Pressed with the pointer moved off shows the plain fill, since the clicked colour
            // needs both flags.
            get { return pressed && hover ? ClickedFillColor : hover ? HoverFillColor : FillColor; }
        }

        protected override void LoadContent()
        {
            // One white pixel, tinted and stretched by Draw to paint both rectangles.
            pixel = new Texture2D(GraphicsDevice, 1, 1);
            pixel.SetData(new[] { Color.White });
        }

        public override void Update(GameTime gameTime)
        {
            MouseState mouse = Mouse.GetState();
            // Any frame with the left button held over the box latches pressed; on release the
            // click fires only if the pointer is still over it, so dragging off cancels, and
            // pressed always clears.
            hover = new Rectangle((int)Position.X, (int)Position.Y, width, height).Contains(mouse.X, mouse.Y);
            if (mouse.LeftButton == ButtonState.Pressed)
                pressed |= hover;
            else
            {
                if (pressed && hover)
                    PerformClick();
                pressed = false;
            }
        }

        public void PerformClick()
        {
            if (OnClick != null)
                OnClick();
        }

        public override void Draw(GameTime gameTime)
        {
            SpriteBatch batch = ((Engine)Game).SpriteBatch;
            Rectangle box = new Rectangle((int)Position.X, (int)Position.Y, width, height);
            batch.Draw(pixel, box, BorderColor);
            // Shrinking by 2 leaves a 2-pixel border of BorderColor around the fill.
            box.Inflate(-2, -2);
            batch.Draw(pixel, box, CurrentFillColor);
            batch.DrawString(font, text, Position + new Vector2(Padding, Padding), BorderColor);
        }
    }
}
