/*
 * Declares an empty public class with no members or behavior.
 */
namespace QuadaRio.Utils
{
    public class X2Debug
    {
    }
}
