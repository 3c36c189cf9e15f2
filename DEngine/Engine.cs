using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using FarseerGames.FarseerPhysics;
using DSceneGraph;

namespace PelsaLor.DEngine
{
    /// <summary>
    /// The game loop of every game on the engine: each update steps the physics, then updates
    /// the scene graph; each draw draws the graph through a camera that follows
    /// CameraFollowActor. Levels are XML files of actor templates and the actors made from them.
    /// </summary>
    public class Engine : Game
    {
        protected GraphicsDeviceManager graphics;
        protected Collection<Actor> actors = new Collection<Actor>();
        protected Collection<Actor> actorTemplates = new Collection<Actor>();

        private SceneGraph sceneGraph;
        private SpriteBatch spriteBatch;
        private PhysicsSimulator physicsSimulator = new PhysicsSimulator(new Vector2(0, 1000));
        private Dictionary<string, SoundEffect> sounds = new Dictionary<string, SoundEffect>();
        private Vector2 camera;
        private Actor cameraFollowActor;

        public Engine()
        {
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = Path.Combine(AppContext.BaseDirectory, "Content");
            IsMouseVisible = true;
            sceneGraph = new SceneGraph(this);
        }

        public SceneGraph SceneGraph { get { return sceneGraph; } }
        public Collection<Actor> Actors { get { return actors; } }
        public SpriteBatch SpriteBatch { get { return spriteBatch; } }
        public PhysicsSimulator PhysicsSimulator { get { return physicsSimulator; } }

        public Actor CameraFollowActor
        {
            get { return cameraFollowActor; }
            set { cameraFollowActor = value; }
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
        }

        protected override void Update(GameTime gameTime)
        {
            physicsSimulator.Update((float)gameTime.ElapsedGameTime.TotalSeconds);
            sceneGraph.Update(gameTime);
            if (cameraFollowActor != null)
                camera = cameraFollowActor.Position - new Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height) / 2;
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.CornflowerBlue);
            spriteBatch.Begin(transformMatrix: Matrix.CreateTranslation(-camera.X, -camera.Y, 0));
            sceneGraph.Draw(gameTime);
            spriteBatch.End();
            base.Draw(gameTime);
        }

        public void MoveCameraBy(float x, float y)
        {
            camera += new Vector2(x, y);
        }

        /// <summary>
        /// The world point under a window point.
        /// </summary>
        public Vector2 AbsoluteCoordinates(int x, int y)
        {
            return new Vector2(x, y) + camera;
        }

        /// <summary>
        /// Plays Content/Sounds/name.wav; without a sound device the error is logged.
        /// </summary>
        public void PlaySound(string name)
        {
            try
            {
                SoundEffect sound;
                if (!sounds.TryGetValue(name, out sound))
                    sounds[name] = sound = SoundEffect.FromFile(Path.Combine(Content.RootDirectory, "Sounds", name + ".wav"));
                sound.Play();
            }
            catch (Exception e)
            {
                Log.Message("Cannot play sound " + name + ": " + e.Message);
            }
        }

        public Actor GetTemplateActorByName(string name)
        {
            foreach (Actor template in actorTemplates)
                if (template.Name == name)
                    return template;
            return null;
        }

        /// <summary>
        /// Registers a template read from a level; games override this to register their own
        /// classes by name.
        /// </summary>
        protected virtual void AddTemplateActor(Actor actor)
        {
            actorTemplates.Add(actor);
        }

        /// <summary>
        /// Reads Template elements (name, width, height, scale, sprites: names of PNGs in
        /// Content/Sprites) and Actor elements (template, x, y, team, static, editorOnly), and
        /// puts a clone of the template in the scene for each actor.
        /// </summary>
        public void LoadLevelFromXml(string path)
        {
            try
            {
                XmlDocument level = new XmlDocument();
                level.Load(path);
                foreach (XmlElement e in level.GetElementsByTagName("Template"))
                {
                    Actor template = new Actor(this, e.GetAttribute("name"));
                    template.Size = new Vector2(Number(e, "width", 0), Number(e, "height", 0));
                    template.Scale = Number(e, "scale", 1);
                    foreach (string sprite in e.GetAttribute("sprites").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        template.Sprites.Add(Texture2D.FromFile(GraphicsDevice, Path.Combine(Content.RootDirectory, "Sprites", sprite.Trim() + ".png")));
                    AddTemplateActor(template);
                }
                foreach (XmlElement e in level.GetElementsByTagName("Actor"))
                {
                    Actor template = GetTemplateActorByName(e.GetAttribute("template"));
                    if (template == null)
                        throw new InvalidDataException("no template " + e.GetAttribute("template"));
                    Actor actor = template.Clone();
                    actor.Position = new Vector2(Number(e, "x", 0), Number(e, "y", 0));
                    actor.Team = (int)Number(e, "team", 1);
                    actor.Static = e.GetAttribute("static") == "true";
                    actor.EditorVisibleOnly = e.GetAttribute("editorOnly") == "true";
                    actor.Initialize();
                    sceneGraph.RootNode.Children.Add(actor);
                    actors.Add(actor);
                }
            }
            catch (Exception e)
            {
                Log.Message("Error loading level " + FileAccess.GetFileNameFromPath(path) + ": " + e.Message);
            }
        }

        private static float Number(XmlElement e, string name, float otherwise)
        {
            string value = e.GetAttribute(name);
            return value.Length == 0 ? otherwise : float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
