/*
 * Declares an empty public class in the failsafe proxy namespace.
 */
namespace EchoUI.FailsafeProxy
{
    public class TakeoverQueue
    {
    }
}
