using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace DSceneGraph
{
    /// <summary>
    /// A component placed in the scene graph; the graph updates and draws it, then its children.
    /// </summary>
    public class SceneNode : DrawableGameComponent
    {
        private Vector2 position;
        private float rotation;
        private List<SceneNode> children = new List<SceneNode>();

        public SceneNode(Game game)
            : base(game)
        {
        }

        public virtual Vector2 Position
        {
            get { return position; }
            set { position = value; }
        }

        public virtual float Rotation
        {
            get { return rotation; }
            set { rotation = value; }
        }

        public List<SceneNode> Children
        {
            get { return children; }
        }

        /// <summary>
        /// Gives a copy made by MemberwiseClone children of its own.
        /// </summary>
        protected void DetachChildren()
        {
            children = new List<SceneNode>();
        }

        /// <summary>
        /// Walks a copy of the children, passing over those removed meanwhile, so a node may
        /// remove itself or others while the graph is being walked.
        /// </summary>
        internal void Walk(GameTime gameTime, bool draw)
        {
            if (draw)
                Draw(gameTime);
            else
                Update(gameTime);
            foreach (SceneNode child in children.ToArray())
                if (children.Contains(child))
                    child.Walk(gameTime, draw);
        }

        internal bool Remove(SceneNode node)
        {
            if (children.Remove(node))
                return true;
            foreach (SceneNode child in children)
                if (child.Remove(node))
                    return true;
            return false;
        }
    }

    public class SceneGraph
    {
        private SceneNode rootNode;

        public SceneGraph(Game game)
        {
            rootNode = new SceneNode(game);
        }

        public SceneNode RootNode
        {
            get { return rootNode; }
        }

        public void Update(GameTime gameTime)
        {
            rootNode.Walk(gameTime, false);
        }

        public void Draw(GameTime gameTime)
        {
            rootNode.Walk(gameTime, true);
        }

        public bool RemoveNode(SceneNode node)
        {
            return rootNode.Remove(node);
        }
    }
}
