using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FarseerGames.FarseerPhysics.Collisions;
using FarseerGames.FarseerPhysics.Dynamics;
using DSceneGraph;

namespace PelsaLor.DEngine
{
    /// <summary>
    /// A thing in a level: its sprites, and once loaded a body with a rectangle geometry of its
    /// Size times Scale in the engine's physics. Levels make actors by cloning templates.
    /// </summary>
    public class Actor : SceneNode
    {
        public string Name;
        public float Scale = 1;
        public Vector2 Size;
        public List<Texture2D> Sprites = new List<Texture2D>();
        public Body Body;
        public Geom Geom;
        /// <summary>
        /// The team, 1 until set; the editor offers 1 to 12.
        /// </summary>
        public int Team = 1;
        /// <summary>
        /// Shown in the editor only, never drawn in game.
        /// </summary>
        public bool EditorVisibleOnly;
        /// <summary>
        /// A body that never moves, such as the ground.
        /// </summary>
        public bool Static;
        public Color TintColor = Color.White;
        protected int spriteIndex;
        protected SpriteEffects spriteEffects = SpriteEffects.None;

        public Actor(Game game, string name)
            : base(game)
        {
            Name = name;
        }

        public override Vector2 Position
        {
            get { return Body != null ? Body.Position : base.Position; }
            set
            {
                base.Position = value;
                if (Body != null)
                    Body.Position = value;
            }
        }

        public override float Rotation
        {
            get { return Body != null ? Body.Rotation : base.Rotation; }
            set
            {
                base.Rotation = value;
                if (Body != null)
                    Body.Rotation = value;
            }
        }

        protected override void LoadContent()
        {
            Body = new Body();
            Body.Position = base.Position;
            Body.Rotation = base.Rotation;
            Body.IsStatic = Static;
            Geom = new Geom(Body, Size.X * Scale, Size.Y * Scale);
            Engine engine = (Engine)Game;
            engine.PhysicsSimulator.Add(Body);
            engine.PhysicsSimulator.Add(Geom);
        }

        public override void Draw(GameTime gameTime)
        {
            if (EditorVisibleOnly || Sprites.Count == 0)
                return;
            Texture2D sprite = Sprites[Math.Min(spriteIndex, Sprites.Count - 1)];
            Vector2 spriteSize = new Vector2(sprite.Width, sprite.Height);
            ((Engine)Game).SpriteBatch.Draw(sprite, Position, null, TintColor, Rotation, spriteSize / 2,
                Size * Scale / spriteSize, spriteEffects, 0);
        }

        /// <summary>
        /// A copy of the same class with no body yet: Initialize gives it its own.
        /// </summary>
        public virtual Actor Clone()
        {
            Actor copy = (Actor)MemberwiseClone();
            copy.DetachChildren();
            copy.Body = null;
            copy.Geom = null;
            return copy;
        }
    }
}
