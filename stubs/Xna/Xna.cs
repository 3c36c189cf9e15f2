// Stand-in for the XNA framework, for the net48 build of DEditor alone: no served XNA runs on
// .NET Framework, so DEngine and the Farseer stand-in compile there against these few members.
// Nothing is drawn, played or loaded; a Game here has no window.
using System;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
    public struct Vector2
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        public static Vector2 Zero { get { return new Vector2(); } }
        public static float Dot(Vector2 a, Vector2 b) { return a.X * b.X + a.Y * b.Y; }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.X + b.X, a.Y + b.Y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.X - b.X, a.Y - b.Y); }
        public static Vector2 operator *(Vector2 a, float f) { return new Vector2(a.X * f, a.Y * f); }
        public static Vector2 operator /(Vector2 a, float f) { return new Vector2(a.X / f, a.Y / f); }
        public static Vector2 operator /(Vector2 a, Vector2 b) { return new Vector2(a.X / b.X, a.Y / b.Y); }
    }

    public struct Rectangle
    {
    }

    public struct Color
    {
        /// <summary>
        /// Both colours are the default, with every channel zero, unlike XNA, where White is opaque
        /// white.
        /// </summary>
        public static Color White { get { return new Color(); } }
        public static Color CornflowerBlue { get { return new Color(); } }
    }

    public struct Matrix
    {
        /// <summary>
        /// Ignores its arguments and gives an all-zero matrix, unlike XNA, which gives the identity
        /// moved by x, y and z.
        /// </summary>
        public static Matrix CreateTranslation(float x, float y, float z) { return new Matrix(); }
    }

    public class GameTime
    {
        public TimeSpan ElapsedGameTime;
    }

    public class Game
    {
        private ContentManager content = new ContentManager();
        public ContentManager Content { get { return content; } }
        /// <summary>
        /// Always null in this stub, whereas an XNA game gives its device once graphics are set up.
        /// </summary>
        public GraphicsDevice GraphicsDevice { get { return null; } }
        public bool IsMouseVisible { get; set; }
        protected virtual void LoadContent() { }
        protected virtual void Update(GameTime gameTime) { }
        protected virtual void Draw(GameTime gameTime) { }
    }

    public class GraphicsDeviceManager
    {
        public GraphicsDeviceManager(Game game) { }
    }

    public class DrawableGameComponent
    {
        private bool initialized;
        public DrawableGameComponent(Game game) { Game = game; }
        public Game Game { get; private set; }
        public virtual void Initialize()
        {
            if (!initialized)
            {
                initialized = true;
                LoadContent();
            }
        }
        protected virtual void LoadContent() { }
        public virtual void Update(GameTime gameTime) { }
        public virtual void Draw(GameTime gameTime) { }
    }
}

namespace Microsoft.Xna.Framework.Content
{
    public class ContentManager
    {
        public string RootDirectory { get; set; }
    }
}

namespace Microsoft.Xna.Framework.Graphics
{
    public enum SpriteEffects { None, FlipHorizontally, FlipVertically }

    public struct Viewport
    {
        public int Width, Height;
    }

    public class GraphicsDevice
    {
        public Viewport Viewport;
        public void Clear(Color color) { }
    }

    public class Texture2D
    {
        public int Width, Height;
        /// <summary>
        /// Reads no file and gives a 0 by 0 texture, where XNA loads the image.
        /// </summary>
        public static Texture2D FromFile(GraphicsDevice device, string path) { return new Texture2D(); }
    }

    public class SpriteBatch
    {
        public SpriteBatch(GraphicsDevice device) { }
        public void Begin(Matrix? transformMatrix = null) { }
        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth) { }
        public void End() { }
    }
}

namespace Microsoft.Xna.Framework.Audio
{
    public class SoundEffect
    {
        public static SoundEffect FromFile(string path) { return new SoundEffect(); }
        public bool Play() { return false; }
    }
}
