// Stand-in for Kick's chat websocket server (a Pusher protocol subset), used by the example and the tests. Not Kick's server.
using System;
using System.Globalization;

namespace KickServer
{
    internal static class Program
    {
        /// <summary>
        /// Args: [port] [chatroomId], defaults 5123 and 1. Reads "user: text" lines from stdin and
        /// sends each to the chatroom; ends on EOF or "quit".
        /// </summary>
        private static int Main(string[] args)
        {
            int port = 5123;
            long chatroomId = 1;
            if ((args.Length > 0 && !int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
                || (args.Length > 1 && !long.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out chatroomId)))
            {
                Console.Error.WriteLine("usage: KickServer [port] [chatroomId]");
                return 2;
            }

            var server = new KickChatServer(port);
            server.Start();
            Console.Out.WriteLine("Kick stand-in listening on ws://127.0.0.1:" + port + "/ chatroom " + chatroomId);
            Console.Out.Flush();

            string line;
            while ((line = Console.In.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length == 0) continue;
                int colon = line.IndexOf(": ", StringComparison.Ordinal);
                if (colon <= 0)
                {
                    Console.Out.WriteLine("ignored (expected 'user: text'): " + line);
                }
                else
                {
                    int sent = server.Send(chatroomId, line.Substring(0, colon), line.Substring(colon + 2));
                    Console.Out.WriteLine("sent to " + sent + " socket(s)");
                }
                Console.Out.Flush();
            }
            server.Stop();
            return 0;
        }
    }
}
