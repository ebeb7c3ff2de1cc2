/*
 * An exception type with only a parameterless and a message constructor, marked serializable.
 */
namespace BrataFen.Exceptions
{
    [System.Serializable]
    public class CommandNotAcceptedException : System.Exception
    {
        public CommandNotAcceptedException() {}
        public CommandNotAcceptedException(string message)
            : base(message) { }
    }
}
