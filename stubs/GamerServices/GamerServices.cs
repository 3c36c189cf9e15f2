// Stand-in for XNA's Microsoft.Xna.Framework.GamerServices, which MonoGame does not have: the
// game only names it in `using' lines, so the namespace is empty.
namespace Microsoft.Xna.Framework.GamerServices
{
}
