using System;
using System.IO;
using PortalTweaks.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PortalTweaks.Tests
{
    /// <summary>
    /// One example host in a fresh working folder (so a fresh config file), with the console
    /// captured. Disposing it unloads the plug-in, so its patches come off before the next test.
    /// </summary>
    public sealed class Session : IDisposable
    {
        /// <summary>Places wood portals A and B 300m apart and links A to B through the panel.</summary>
        public static readonly string[] LinkAB = { "place A wood 0 0", "place B wood 300 0", "interact A", "choose 1", "save" };

        private readonly TextWriter _console = Console.Out;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "portaltweaks-" + Guid.NewGuid().ToString("N"));
        private readonly string _previousFolder = Directory.GetCurrentDirectory();
        private readonly StringWriter _output = new StringWriter();

        public Session(string configText = null)
        {
            Directory.CreateDirectory(Path.Combine(_folder, "BepInEx", "config"));
            Directory.SetCurrentDirectory(_folder);
            if (configText != null)
            {
                File.WriteAllText(ConfigPath, configText);
            }
            Console.SetOut(_output);
            Host = new Host();
        }

        public Host Host { get; }
        public string Output => _output.ToString();
        public string ConfigPath => Path.Combine(_folder, "BepInEx", "config", "com.user.xpandedportal.cfg");

        /// <summary>Runs the commands and returns what they printed; no exception may be logged on the way.</summary>
        public string Run(params string[] commands)
        {
            int start = _output.GetStringBuilder().Length;
            foreach (string command in commands)
            {
                Host.Execute(command);
            }
            string printed = _output.ToString().Substring(start);
            Assert.DoesNotContain("[Error  : Unity Log]", printed);
            return printed;
        }

        public void Dispose()
        {
            Host.Dispose();
            Console.SetOut(_console);
            Directory.SetCurrentDirectory(_previousFolder);
            Directory.Delete(_folder, true);
        }
    }
}
