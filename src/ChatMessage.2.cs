using System.Collections.Concurrent;

namespace TelroNex
{
    /// <summary>
    /// One chat line: sender name and message text, both public fields.
    /// </summary>
    public class ChatMessage { public string User; public string Text; }
}
