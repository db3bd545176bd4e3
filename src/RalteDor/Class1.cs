/*
 * Declares an empty class in the RalteDor namespace.
 */
namespace RalteDor
{
    public class Class1
    {
    }
}
