/*
 * After the engine's own initialization, adds two GridLine nodes to the scene root, one at y 200
 * and a yellow vertical one at x 300.
 */
using Microsoft.Xna.Framework;
using PelsaLor.DEngine;
using DEditor;

// An engine window crossed by a horizontal and a vertical grid line.
class GridGame : Engine
{
    protected override void Initialize()
    {
        // Runs first so the engine's content and graphics are ready; each line is initialized
        // before joining the root.
        base.Initialize();
        GridLine horizontal = new GridLine(this);
        horizontal.Position = new Vector2(0, 200);
        horizontal.Initialize();
        SceneGraph.RootNode.Children.Add(horizontal);
        GridLine vertical = new GridLine(this);
        vertical.Alignment = GridLine.GridLineAlignment.Vertical;
        vertical.LineColor = Color.Yellow;
        vertical.Position = new Vector2(300, 0);
        vertical.Initialize();
        SceneGraph.RootNode.Children.Add(vertical);
    }

    static void Main()
    {
        using (GridGame game = new GridGame())
            game.Run();
    }
}
