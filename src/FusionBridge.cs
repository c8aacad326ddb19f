using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;

namespace MonsterParasite
{
    /// <summary>
    /// The mod's only link to LabFusion: lobby players, the local nickname and avatar, and the
    /// mod's own FX messages. Every other part of the mod goes through here.
    /// </summary>
    public static class FusionBridge
    {
        /// <summary>
        /// The tag of the mod's FX messages in the lobby.
        /// </summary>
        private const string FxTag = "MonsterParasite.FX";

        private static bool _ready;

        /// <summary>
        /// Registers the FX handler. Without LabFusion the bridge stays off and nothing throws.
        /// </summary>
        public static void TryInit()
        {
            try
            {
                RegisterHandler();
                _ready = true;
            }
            catch (Exception ex)
            {
                _ready = false;
                MelonLogger.Warning("[MonsterParasite] LabFusion not available, multiplayer features off: " + ex.Message);
            }
        }

        // Kept apart so a missing LabFusion fails here, inside TryInit's catch.
        private static void RegisterHandler()
        {
            Lobby.RegisterHandler(FxTag, OnFxMessage);
        }

        /// <summary>
        /// True while in a Fusion lobby.
        /// </summary>
        public static bool IsConnected => _ready && Lobby.IsOpen;

        public static NetworkPlayer FindPlayerByTransform(Transform t)
        {
            if (t == null || !IsConnected) return null;
            foreach (NetworkPlayer p in Lobby.Players)
            {
                if (p.HasRig && t.IsChildOf(p.RigRefs.RigManager.transform)) return p;
            }
            return null;
        }

        public static bool IsRemote(NetworkPlayer p) => p != null && Lobby.Players.Contains(p);

        private static NetworkPlayer FindById(byte id) => Lobby.Players.Find(p => p.PlayerID != null && p.PlayerID.SmallID == id);

        /// <summary>
        /// One candidate for each remote player with a rig.
        /// </summary>
        public static List<VesselCandidate> GatherCandidates()
        {
            List<VesselCandidate> list = new List<VesselCandidate>();
            if (!IsConnected) return list;
            foreach (NetworkPlayer p in Lobby.Players)
            {
                if (p.PlayerID == null || !p.HasRig) continue;
                Inspect(p, out float health, out float maxHealth, out Vector3 pos);
                list.Add(new VesselCandidate { Id = p.PlayerID.SmallID, Name = GetUsernameSafe(p), Health = health, MaxHealth = maxHealth, Pos = pos });
            }
            return list;
        }

        private static void Inspect(NetworkPlayer p, out float health, out float maxHealth, out Vector3 pos)
        {
            var rig = p.RigRefs.RigManager;
            health = rig.health != null ? rig.health.curr_Health : 0f;
            maxHealth = rig.health != null ? rig.health.max_Health : 0f;
            Transform pelvis = rig.physicsRig != null && rig.physicsRig.m_pelvis != null ? rig.physicsRig.m_pelvis : rig.transform;
            pos = pelvis.position;
        }

        /// <summary>
        /// False once the player has left; valid is false while they have no rig.
        /// </summary>
        public static bool TryInspectVessel(byte id, out bool valid, out float health, out float maxHealth, out Vector3 pos)
        {
            valid = false;
            health = 0f;
            maxHealth = 0f;
            pos = Vector3.zero;
            NetworkPlayer p = IsConnected ? FindById(id) : null;
            if (p == null) return false;
            if (!p.HasRig) return true;
            valid = true;
            Inspect(p, out health, out maxHealth, out pos);
            return true;
        }

        public static bool TryGetVesselPosition(byte id, out Vector3 pos)
        {
            return TryInspectVessel(id, out bool valid, out _, out _, out pos) && valid;
        }

        public static string TryGetAvatarBarcode(byte id)
        {
            NetworkPlayer p = IsConnected ? FindById(id) : null;
            return p != null && p.HasRig ? p.RigRefs.RigManager.AvatarCrate?.Barcode?.ID : null;
        }

        public static string GetUsernameSafe(NetworkPlayer p)
        {
            if (p == null) return "Unknown";
            if (!string.IsNullOrEmpty(p.Username)) return p.Username;
            return p.PlayerID != null ? "Player " + p.PlayerID.SmallID : "Unknown";
        }

        /// <summary>
        /// The name the others see: the nickname, or the username while there is none.
        /// </summary>
        public static string GetNickname()
        {
            return string.IsNullOrEmpty(LocalPlayer.Nickname) ? LocalPlayer.Username : LocalPlayer.Nickname;
        }

        /// <summary>
        /// Sets the local nickname and returns the one before.
        /// </summary>
        public static string SaveAndSetNicknameRaw(string nickname)
        {
            string before = LocalPlayer.Nickname;
            LocalPlayer.Nickname = nickname;
            return before;
        }

        /// <summary>
        /// Puts the tag into the current name in the given style and returns the nickname before.
        /// </summary>
        public static string SaveAndSetParasiteNickname(string tag, NicknameMode mode)
        {
            return SaveAndSetNicknameRaw(MonsterParasiteMod.BuildNick(GetNickname(), tag, mode));
        }

        public static void RestoreNickname(string nickname)
        {
            LocalPlayer.Nickname = nickname;
        }

        public static void SwapAvatarFusion(string barcode)
        {
            LocalPlayer.SwapAvatar(barcode);
        }

        // ---- FX messages: "B|x|y|z|isBloom|clip" and "S|kind|x|y|z|pitch|clip", the clip last so
        // that its name may hold any character.

        public static void BroadcastBloomFX(Vector3 pos, string clipName, bool isBloom)
        {
            Send("B|" + Num(pos.x) + "|" + Num(pos.y) + "|" + Num(pos.z) + "|" + (isBloom ? "1" : "0") + "|" + clipName);
        }

        public static void BroadcastSound(ParasiteSoundKind kind, string clipName, Vector3 pos, float pitch)
        {
            Send("S|" + (int)kind + "|" + Num(pos.x) + "|" + Num(pos.y) + "|" + Num(pos.z) + "|" + Num(pitch) + "|" + clipName);
        }

        private static string Num(float f) => f.ToString("R", CultureInfo.InvariantCulture);

        private static void Send(string text)
        {
            if (!IsConnected || MonsterParasiteMod.Instance == null || !MonsterParasiteMod.Instance.NetworkFxEnabled) return;
            Lobby.SendToOthers(FxTag, Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Plays another player's parasite effect here; a message that does not parse is dropped.
        /// </summary>
        private static void OnFxMessage(byte sender, byte[] data)
        {
            MonsterParasiteMod mod = MonsterParasiteMod.Instance;
            if (mod == null || data == null) return;
            string text = Encoding.UTF8.GetString(data);
            string[] f = text.Split('|', text.StartsWith("B|") ? 6 : 7);
            if (f[0] == "B" && f.Length == 6 && TryVector(f, 1, out Vector3 pos))
            {
                mod.PlayNetworkedBloomFX(pos, f[5], f[4] == "1");
            }
            else if (f[0] == "S" && f.Length == 7 && int.TryParse(f[1], out int kind) && Enum.IsDefined(typeof(ParasiteSoundKind), kind)
                && TryVector(f, 2, out pos) && float.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out float pitch))
            {
                mod.PlayNetworkedSound((ParasiteSoundKind)kind, f[6], pos, pitch);
            }
            else
            {
                MelonLogger.Warning("[MonsterParasite] Dropped an FX message that does not parse from player " + sender);
            }
        }

        private static bool TryVector(string[] f, int at, out Vector3 v)
        {
            v = Vector3.zero;
            if (!float.TryParse(f[at], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(f[at + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                || !float.TryParse(f[at + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                return false;
            }
            v = new Vector3(x, y, z);
            return true;
        }
    }
}
