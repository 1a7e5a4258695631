/*
 * Plain data holder pairing a user name with a chat message's text.
 */
using Newtonsoft.Json;
using Unity.Netcode;

namespace TelroNex
{
    public class ChatMessage
    {
        public string User;
        public string Text;
    }
}
