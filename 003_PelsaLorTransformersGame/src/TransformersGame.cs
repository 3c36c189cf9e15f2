/*
 * Game entry class built on Engine. It sets a 1024×768 window, shows New Game and Exit buttons
 * centered on screen, and reads Game.xml for the window title and an ordered list of level file
 * names. Clicking New Game removes both buttons, loads the first listed level from the levels
 * directory and points the camera at the first actor. AddTemplateActor maps actor names to this
 * game's own actor classes, and that mapping is how BlueLaserGun and GreenLaserGun later find the
 * BlueLaser and GreenLaser templates by name.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Collections.ObjectModel;
using PelsaLor.DEngine;
using PelsaLor.DGui;
using PelsaLor.TransformersGame.Actors;

namespace PelsaLor.TransformersGame
{
    public class TransformersGame : Engine
    {
        DButton newGameButton;
        DButton exitGameButton;

        /// <summary>
        /// Level file names in the order Game.xml lists them. New Game loads only the first one.
        /// </summary>
        private Collection<string> levels;

        public TransformersGame()
        {
            // Default title, which LoadGameXml replaces when Game.xml has a Game element.
            Window.Title = "Transformers";

            // Levels
            levels = new Collection<string>();

            // Resolution
            graphics.PreferredBackBufferWidth = 1024;
            graphics.PreferredBackBufferHeight = 768;
        }
        
        // Initialize
        protected override void Initialize()
        {
            base.Initialize();

            // Screen center, (512, 384) at this resolution. The buttons sit 40 above and 40 below
            // it.
            Vector2 startPosition = new Vector2(graphics.PreferredBackBufferWidth / 2f, graphics.PreferredBackBufferHeight / 2f);

            // NewGame button
            newGameButton = new DButton(this, 0, 0, "New Game");
            newGameButton.BorderColor = new Color(20, 20, 20);
            newGameButton.FillColor = new Color(135, 179, 255);
            newGameButton.HoverFillColor = new Color(221, 234, 255);
            newGameButton.ClickedFillColor = new Color(79, 146, 255);
            // Subtracting half the button width centers the button horizontally. The Exit button
            // below reuses this same X, computed from the New Game button's width.
            newGameButton.Position = new Vector2((startPosition.X - (newGameButton.Width / 2f)), startPosition.Y - 40);
            newGameButton.Initialize();
            newGameButton.OnClick += new ButtonEventHandler(newGameButton_OnClick);
            SceneGraph.RootNode.Children.Add(newGameButton);
            
            // Exit button
            exitGameButton = new DButton(this, 0, 0, "Exit");
            exitGameButton.BorderColor = new Color(20, 20, 20);
            exitGameButton.FillColor = new Color(135, 179, 255);
            exitGameButton.HoverFillColor = new Color(221, 234, 255);
            exitGameButton.ClickedFillColor = new Color(79, 146, 255);
            exitGameButton.Position = new Vector2((startPosition.X - (newGameButton.Width / 2f)), startPosition.Y + 40);
            exitGameButton.Initialize();
            exitGameButton.OnClick += new ButtonEventHandler(exitGameButton_OnClick);
            SceneGraph.RootNode.Children.Add(exitGameButton);

            // Called at the end of Initialize, so the levels list is filled before a click on New
            // Game can be handled.
            LoadGameXml();
        }

        private void exitGameButton_OnClick()
        {
            Exit();
        }

        private void newGameButton_OnClick()
        {
            // Remove the buttons from the graph so we don't create a race condition
            SceneGraph.RemoveNode(newGameButton);
            SceneGraph.RemoveNode(exitGameButton);

            // With no levels listed, the buttons are still removed and nothing is loaded.
            if (levels.Count > 0)
            {
                // Get the dir to levels
                string levelDir = PelsaLor.DEngine.FileAccess.GetLevelsDir();

                // Append the file name to the full path
                levelDir = Path.Combine(levelDir, levels[0]);

                // Load the level
                LoadLevelFromXml(levelDir);

                // Set the camera to follow the player
                if (actors.Count > 0)
                {
                    // The camera follows whichever actor is first in actors after the load.
                    CameraFollowActor = actors[0];
                }
            }
        }

        // Loaded once
        protected override void LoadContent()
        {
            base.LoadContent();
        }

        // Called to clean data of each actor
        protected override void UnloadContent()
        {
            Content.Unload();
        }

        // Called when the game has determined that game logic needs to be processed
        protected override void Update(GameTime gameTime)
        {
            KeyboardState keyState = Keyboard.GetState();

            // Exit the game
            if (keyState.IsKeyDown(Keys.Escape))
            {
                // Escape quits from the menu and from a running level alike.
                Exit();
            }

            // Move the camera
            if (keyState.IsKeyDown(Keys.Left))
            {
                MoveCameraBy(0, 0);
            }

            base.Update(gameTime);
        }
       
        // Load the data for the game
        protected void LoadGameXml()
        {
            // Get the directory to the file
            string filePath = Path.Combine(Content.RootDirectory, "Game.xml");

            XmlTextReader reader = null;            

            try
            {
                reader = new XmlTextReader(filePath);
                // With no resolver set, the reader does not fetch external resources referenced by
                // the file.
                reader.XmlResolver = null;

                while (reader.Read())
                {
                    XmlNodeType nType = reader.NodeType;
                    switch (nType)
                    {
                        case XmlNodeType.Element:
                            // A Game element's name attribute becomes the window title. Each Level
                            // element adds its name attribute to levels in document order, and
                            // every other node is read and ignored.
                            if (reader.Name == "Game")
                            {
                                Window.Title = reader.GetAttribute("name");
                            }
                            if (reader.Name == "Level")
                            {
                                levels.Add(reader.GetAttribute("name"));
                            }
                            break;
                        case XmlNodeType.Attribute:
                            break;
                        case XmlNodeType.Text:
                            break;
                        case XmlNodeType.Whitespace:
                            break;
                        case XmlNodeType.SignificantWhitespace:
                            break;
                        case XmlNodeType.EndElement:
                            break;
                    }
                }
                
            }
            catch (Exception e)
            {
                // Errors are only logged. Levels read before the failure stay in the list, and the
                // game keeps running with them.
                Log.Message("Error loading game defs file " + (PelsaLor.DEngine.FileAccess.GetFileNameFromPath(filePath)) + ": " + e.Message);
            }
            finally
            {
                // The reader stays null if its constructor threw, hence the check.
                if (reader != null)
                    reader.Close();
            }
        }

        /// <summary>
        /// Builds a typed template for each known name, copying Scale, Size and Sprites from the
        /// generic actor passed in, and leaves any other name to the base implementation. Templates
        /// are later looked up by name and cloned, so each name here must match what the guns ask
        /// for.
        /// </summary>
        protected override void AddTemplateActor(Actor actor)
        {
            // Add actor based on type
            if (actor.Name == "PlayerSpawn")
            {
                PlayerSpawn templateActor = new PlayerSpawn(this);
                templateActor.Scale = actor.Scale;
                templateActor.Size = actor.Size;
                templateActor.Sprites = actor.Sprites;

                actorTemplates.Add(templateActor);
            }
            else if (actor.Name == "Bumblebee")
            {
                Bumblebee templateActor = new Bumblebee(this);
                templateActor.Scale = actor.Scale;
                templateActor.Size = actor.Size;
                templateActor.Sprites = actor.Sprites;

                actorTemplates.Add(templateActor);
            }
            else if (actor.Name == "BlueLaser")
            {
                BlueLaser templateActor = new BlueLaser(this);
                templateActor.Scale = actor.Scale;
                templateActor.Size = actor.Size;
                templateActor.Sprites = actor.Sprites;

                actorTemplates.Add(templateActor);
            }
            else if (actor.Name == "GreenLaser")
            {
                GreenLaser templateActor = new GreenLaser(this);
                templateActor.Scale = actor.Scale;
                templateActor.Size = actor.Size;
                templateActor.Sprites = actor.Sprites;

                actorTemplates.Add(templateActor);
            }
            else
            {
                base.AddTemplateActor(actor);
            }
        }
    }
}
