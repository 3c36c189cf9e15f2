/*
 * Entry point that creates the game, runs it, then disposes it.
 */
namespace PelsaLor.TransformersGame
{
	static class Program
	{
		static void Main(string[] args)
		{
			// The using block disposes the game even if Run throws.
			using (TransformersGame game = new TransformersGame())
			{
				game.Run();
			}
		}
	}
}
