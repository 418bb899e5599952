// Stand-in for SharpDX.DirectWrite: the namespace exists only because the code declares an alias to it.
namespace SharpDX.DirectWrite
{
    internal class TextFormat : ComObject
    {
    }
}
