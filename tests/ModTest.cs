using System;
using System.IO;
using MonsterParasite.Example;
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
