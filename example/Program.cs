// The example's start: a new world in the current folder, the mod loaded, then one command a line
// from standard input (see README.md). What the stand-ins show prints as it happens.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace MonsterParasite.Example
{
    /// <summary>
    /// Reads commands until end of input or quit. The mod is deinitialised exactly once either way:
    /// by Run on quit, or after the loop at end of input.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The optional first argument is the game folder, whose UserData holds the
            // preferences; without it, the current folder is used.
            Host host = new Host(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory());
            host.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with # are skipped without being echoed.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                // Only argument, format, index and cast errors are caught and printed after "?",
                // so a missing word or a bad number leaves the loop running; any other exception
                // ends the program.
                try
                {
                    if (!Run(host, line)) return 0;
                }
                catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is IndexOutOfRangeException || ex is InvalidCastException)
                {
                    Console.WriteLine("? " + ex.Message);
                }
            }
            host.Quit();
            return 0;
        }

        /// <summary>
        /// Invariant culture: "0.5" always parses with a dot, whatever the machine's locale.
        /// </summary>
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads three numbers from w[at] on; too few words throw IndexOutOfRangeException.
        /// </summary>
        private static Vector3 V(string[] w, int at) => new Vector3(F(w[at]), F(w[at + 1]), F(w[at + 2]));

        /// <summary>
        /// Runs one command; false after quit.
        /// </summary>
        private static bool Run(Host host, string line)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The text after the command word, inner spaces kept, for paths, titles and messages:
            // "tap Settings > Speed" gives "Settings > Speed".
            string rest = line.Substring(w[0].Length).Trim();
            switch (w[0].ToLowerInvariant())
            {
                case "press": host.Press(w[1]); break;
                case "hold": host.Press(w[1], F(w[2])); break;
                case "stick": host.Stick(F(w[1]), F(w[2])); break;
                case "look": host.Look(V(w, 1)); break;
                case "moveto": host.MoveTo(V(w, 1)); break;
                case "menu": Console.Write(host.MenuText(rest.Length > 0 ? rest : null)); break;
                case "tap": host.Tap(rest); break;
                case "up": host.Step(rest, 1); break;
                case "down": host.Step(rest, -1); break;
                case "lobby": host.OpenLobby(); break;
                case "join": host.Join(w[1], V(w, 2)); break;
                case "leave": host.Leave(w[1]); break;
                case "move": host.Move(w[1], V(w, 2)); break;
                case "hp": host.SetHealth(w[1], F(w[2])); break;
                case "avatar": host.SetAvatar(w[1], w[2]); break;
                case "grab": host.Grab(w[1], w[2]); break;
                // A velocity needs all five words, as in "release left 0 2 5"; shorter lines let
                // go at zero velocity.
                case "release": host.Release(w[1], w.Length >= 5 ? V(w, 2) : Vector3.zero); break;
                case "prop": host.PlaceProp(w[1], V(w, 2)); break;
                case "level": host.LoadLevel(rest); break;
                // The message is what follows the sender's name: "recv Bob hi there" sends "hi
                // there".
                case "recv": host.Receive(w[1], rest.Substring(w[1].Length).Trim()); break;
                case "wait": host.Wait(F(w[1])); break;
                case "status": Console.Write(host.Status()); break;
                case "quit":
                    host.Quit();
                    return false;
                default: throw new ArgumentException("unknown command " + w[0]);
            }
            return true;
        }
    }
}
