using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using KickChat;
using UnityEngine;

namespace TelroNex.Example
{
    /// <summary>
    /// Plays the loader's and the game's part around the real plugin.
    /// Arguments: config folder, host|join, port, then optionally the Kick server URL, nolethalconfig,
    /// and the GUIDs of other plugins the loader lists as loaded.
    /// Commands are read from stdin, one per line; frames run in real time between them.
    /// </summary>
    internal static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3 || (args[1] != "host" && args[1] != "join"))
            {
                Console.WriteLine("usage: TelroNex.Example <config folder> host|join <port> [kick server url] [nolethalconfig] [other plugin GUID ...]");
                return 2;
            }
            // The Kick client is pointed at the given server, keeping its /app/<key>?... form.
            if (args.Length > 3 && args[3].Length > 0)
                KickChatClient.EndpointFormat = args[3].TrimEnd('/') + "/app/{1}?protocol=7&client=js&version=8.4.0&flash=false";
            string[] extras = args.Skip(4).ToArray();
            World world = World.Create(Path.GetFullPath(args[0]), args[1] == "host", int.Parse(args[2]),
                !extras.Contains("nolethalconfig"), extras.Where(extra => extra != "nolethalconfig"));
            world.RealTime = true;
            if (world.Network.IsHost) Console.WriteLine("[example] hosting on port " + world.Network.ListenPort);

            var commands = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) commands.Add(line);
                commands.CompleteAdding();
            }) { IsBackground = true }.Start();

            while (true)
            {
                if (commands.TryTake(out string command))
                {
                    try { if (!world.Command(command)) break; }
                    catch (Exception e) { Console.WriteLine("[example] " + command + ": " + e.Message); }
                }
                else if (commands.IsCompleted) break;
                else world.Wait(World.FrameSeconds);
            }
            EngineLoop.Quit();
            return 0;
        }
    }
}
