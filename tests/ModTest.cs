using System;
using System.IO;
using System.Text;
using MonsterParasite.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MonsterParasite.Tests
{
    /// <summary>
    /// Each test gets a new game folder and world, with the mod loaded by the example host; what
    /// the stand-ins print is read back as the player's view.
    /// </summary>
    public abstract class ModTest : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        protected readonly string GameDir = Path.Combine(Path.GetTempPath(), "mp-test-" + Guid.NewGuid().ToString("N"));
        protected Host Host;

        protected ModTest()
        {
            Console.SetOut(_log);
            Boot();
        }

        /// <summary>
        /// Starts the game anew, with these lines saved in the cfg under [MonsterParasite].
        /// </summary>
        protected void Boot(params string[] cfgLines)
        {
            if (cfgLines.Length > 0)
            {
                Directory.CreateDirectory(Path.Combine(GameDir, "UserData"));
                File.WriteAllText(CfgPath, "[MonsterParasite]\n" + string.Join("\n", cfgLines) + "\n");
            }
            Host = new Host(GameDir);
            Host.Start();
        }

        protected void Triple(string button = "A")
        {
            for (int i = 0; i < 3; i++) Host.Press(button);
        }

        /// <summary>
        /// Sets an avatar slot (the Regular parasite form unless named) to an avatar (Monster
        /// unless named), then wears Human again.
        /// </summary>
        protected void SetForm(string slot = "OTHER PRESETS > PARASITE FORM", string avatar = "Example.Avatar.Monster")
        {
            Host.SetAvatar("me", avatar);
            Host.Tap("Avatars (Per Preset) > " + slot + " > SET");
            Host.SetAvatar("me", "Example.Avatar.Human");
        }

        /// <summary>
        /// Opens the lobby with Bob 3 m away and plants the parasite in him by triple tap.
        /// </summary>
        protected void InfectBob()
        {
            Host.OpenLobby();
            Host.Join("Bob", new Vector3(3f, 0f, 0f));
            Triple();
        }

        /// <summary>
        /// Infects Bob, lets him die and waits out the pre-bloom telegraph.
        /// </summary>
        protected void BloomFromBob()
        {
            InfectBob();
            Host.SetHealth("Bob", 0f);
            Host.Wait(2f);
        }

        /// <summary>
        /// Writes a RIFF/WAVE file: format 1 (PCM) or 3 (float), the samples interleaved, an unknown
        /// chunk before the data.
        /// </summary>
        protected static void WriteWav(string path, int format, int bits, int channels, int rate, float[] samples)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using BinaryWriter w = new BinaryWriter(File.Create(path));
            int size = samples.Length * bits / 8;
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(4 + 24 + 11 + 1 + 8 + size);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)format);
            w.Write((short)channels);
            w.Write(rate);
            w.Write(rate * channels * bits / 8);
            w.Write((short)(channels * bits / 8));
            w.Write((short)bits);
            // An odd-sized unknown chunk, padded to an even length.
            w.Write(Encoding.ASCII.GetBytes("LIST"));
            w.Write(3);
            w.Write(new byte[] { 1, 2, 3, 0 });
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(size);
            foreach (float f in samples)
            {
                if (format == 3) w.Write(f);
                else if (bits == 8) w.Write((byte)(f * 127f + 128f));
                else if (bits == 16) w.Write((short)(f * 32767f));
                else if (bits == 24) { int v = (int)(f * 8388607f); w.Write((byte)v); w.Write((byte)(v >> 8)); w.Write((byte)(v >> 16)); }
                else w.Write((int)(f * 2147483647f));
            }
        }

        protected string SoundDir(string cue) => Path.Combine(GameDir, "UserData", "MonsterParasite", "Sounds", cue);

        protected string Avatar => Host.Rig.AvatarCrate.Barcode.ID;

        protected string CfgPath => Path.Combine(GameDir, "UserData", "MelonPreferences.cfg");

        protected string Cfg => File.ReadAllText(CfgPath);

        protected int Mark => _log.GetStringBuilder().Length;

        protected string Since(int mark) => _log.ToString().Substring(mark);

        protected string Log => _log.ToString();

        public void Dispose()
        {
            Console.SetOut(_console);
            try
            {
                Directory.Delete(GameDir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
