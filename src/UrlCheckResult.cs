/*
 * The outcome of one URL check: its state and the message shown to the user.
 */
namespace FavoForge.Core
{
    internal sealed class UrlCheckResult
    {
        public UrlCheckState State { get; }
        public string Message { get; }
        public UrlCheckResult(UrlCheckState state, string message) { State = state; Message = message; }
    }
}
