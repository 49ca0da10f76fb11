/*
 * Declares an empty class with no members, fields or behavior.
 */
namespace Echo.Audiovault
{
    class Class1
    {
    }
}
