/*
 * Draws one full-window grid line as a scene node. Initialize builds a one-pixel-thick texture
 * filled with the line colour. Its length is the window's client width for a horizontal line or
 * its client height for a vertical one. Draw then blits that texture each frame at the node's
 * Position through the engine's shared SpriteBatch.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using DSceneGraph;
using PelsaLor.DEngine;

namespace DEditor
{
    public class GridLine : SceneNode
    {
        public enum GridLineAlignment { Vertical, Horizontal };

        #region instance variables

        protected Engine engine;
        protected GridLineAlignment alignment = GridLineAlignment.Horizontal;

        /// <summary>
        /// Default is white with alpha 150 of 255, so the line is partly see-through.
        /// </summary>
        protected Color lineColor = new Color(255, 255, 255, 150);
        protected int lineWidth = 1;

        protected Texture2D lineTexture;

        protected Vector2 drawPos;
        public Vector2 Size;

        #endregion

        #region properties
        
        /// <summary>
        /// The texture is built only once, in Initialize, so Alignment and LineColor must be set
        /// before Initialize to take effect.
        /// </summary>
        public GridLineAlignment Alignment
        {
            get { return alignment; }
            set
            {
                alignment = value;
            }
        }

        public Color LineColor
        {
            get { return lineColor; }
            set { lineColor = value; }

        }

        public int LineWidth
        {
            get { return lineWidth; }
            set { lineWidth = value; }
        }

        #endregion

        #region public methods

        public GridLine(Engine game)
            : base(game)
        {
            engine = game;
        }

        public override void Initialize()
        {
            base.Initialize();
            CreateLineTexture();
        }

        protected override void LoadContent()
        {
            base.LoadContent();
        }

        public override void Update(GameTime gameTime)
        {
        }

        public override void Draw(GameTime gameTime)
        {
            drawPos = new Vector2(this.Position.X, this.Position.Y);
            // A White tint keeps the texture's own colours, with origin zero, scale 1 and the
            // node's Rotation.
            engine.SpriteBatch.Draw(lineTexture, drawPos, null, Color.White, Rotation, Vector2.Zero, 1f, SpriteEffects.None, 0);
        }

        #endregion

        #region protected methods

        protected void CreateLineTexture()
        {
            int width = 0;
            int height = 0;

            if (alignment == GridLineAlignment.Horizontal)
            {
                width = engine.Window.ClientBounds.Width;
                height = 1;
            }
            else
            {
                width = 1;
                height = engine.Window.ClientBounds.Height;
            }

            // For example, a horizontal line in an 800-pixel-wide window gives an 800 by 1 texture
            // holding 800 pixels of lineColor.
            int numPixels = width * height;

            Color[] colorData = new Color[numPixels];
            for (int i = 0; i < numPixels; i++)
            {
                colorData[i] = lineColor;
            }

            lineTexture = new Texture2D(engine.GraphicsDevice, width, height);
            lineTexture.SetData(colorData);

        }

        #endregion

    }
}
