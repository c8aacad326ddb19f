// Stand-in for the LabFusion multiplayer mod, with a lobby that lives on this machine: the host
// opens it and lets remote players join and leave; a message sent to the lobby prints, and one
// the host hands in as if from another player reaches the handler registered for its tag.
using System;
using System.Collections.Generic;
using System.Text;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Entities;

namespace LabFusion.Player
{
    public class PlayerID
    {
        public PlayerID(byte smallId)
        {
            SmallID = smallId;
        }

        public byte SmallID { get; }
    }

    /// <summary>
    /// The local player as the lobby knows them.
    /// </summary>
    public static class LocalPlayer
    {
        private static string _nickname = "";

        public static string Username { get; set; } = "Player";

        /// <summary>
        /// The name the others see over the player's head; empty shows the username.
        /// </summary>
        public static string Nickname
        {
            get => _nickname;
            set
            {
                _nickname = value ?? "";
                Console.WriteLine("[Nickname] now shown as \"" + (_nickname.Length > 0 ? _nickname : Username) + "\"");
            }
        }

        /// <summary>
        /// Wears the avatar and shows it to the lobby.
        /// </summary>
        public static void SwapAvatar(string barcode)
        {
            BoneLib.Player.RigManager.SwapAvatarCrate(new Barcode(barcode), true);
            Console.WriteLine("[Net] avatar " + barcode + " synced to the lobby");
        }
    }
}

namespace LabFusion.Entities
{
    public class RigRefs
    {
        public RigManager RigManager { get; set; }
    }

    public class NetworkPlayer
    {
        public LabFusion.Player.PlayerID PlayerID { get; set; }
        public string Username { get; set; }
        public RigRefs RigRefs { get; set; } = new RigRefs();
        public bool HasRig => RigRefs?.RigManager != null;
    }
}

namespace LabFusion.Network
{
    public static class Lobby
    {
        private static readonly Dictionary<string, Action<byte, byte[]>> Handlers = new Dictionary<string, Action<byte, byte[]>>();
        private static byte _nextId = 1;

        public static bool IsOpen { get; private set; }

        /// <summary>
        /// The other players in the lobby.
        /// </summary>
        public static List<NetworkPlayer> Players { get; } = new List<NetworkPlayer>();

        public static void Open()
        {
            IsOpen = true;
            Console.WriteLine("[Lobby] opened");
        }

        public static void Close()
        {
            IsOpen = false;
            Players.Clear();
            Console.WriteLine("[Lobby] closed");
        }

        public static NetworkPlayer Join(string username, RigManager rig)
        {
            NetworkPlayer p = new NetworkPlayer { PlayerID = new LabFusion.Player.PlayerID(_nextId++), Username = username };
            p.RigRefs.RigManager = rig;
            Players.Add(p);
            Console.WriteLine("[Lobby] " + username + " joined");
            return p;
        }

        public static void Leave(NetworkPlayer p)
        {
            Players.Remove(p);
            Console.WriteLine("[Lobby] " + p.Username + " left");
        }

        public static void RegisterHandler(string tag, Action<byte, byte[]> handler) => Handlers[tag] = handler;

        public static void SendToOthers(string tag, byte[] data)
        {
            Console.WriteLine("[Net] send " + tag + ": " + Encoding.UTF8.GetString(data));
        }

        /// <summary>
        /// Hands in a message as if the player of that small id had sent it.
        /// </summary>
        public static void Receive(byte sender, string tag, byte[] data)
        {
            if (Handlers.TryGetValue(tag, out Action<byte, byte[]> handler)) handler(sender, data);
        }
    }
}
