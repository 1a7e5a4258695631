/*
 * Holds one chat message's sender, text, message type and badge types in properties that only code
 * inside this class can set, and only the constructor shown here sets them.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using UnityEngine;

namespace KickChat
{
    public sealed class KickMessage
    {
        public string Username { get; private set; }
        public string Content { get; private set; }
        public string MessageType { get; private set; }
        public string[] BadgeTypes { get; private set; }
        /// <summary>
        /// Internal, so only this assembly can create messages; the badge array reference is stored
        /// as given, not copied.
        /// </summary>
        internal KickMessage(string username, string content, string messageType, string[] badgeTypes)
        {
            Username = username;
            Content = content;
            MessageType = messageType;
            BadgeTypes = badgeTypes;
        }
    }
}
