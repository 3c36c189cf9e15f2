// Part of the stand-in for Farseer Physics (see Farseer.cs): its Mathematics namespace, which
// the actors only name in `using' lines. An empty namespace exists only in the compilation that
// holds it, so this file is compiled into each project whose code names it.
namespace FarseerGames.FarseerPhysics.Mathematics
{
}
