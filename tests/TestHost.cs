/*
 * Starts the example host for a test: a fresh world and plug-in, its settings file in a folder of
 * its own (optionally seeded with lines), and what the plug-in logged while loading.
 */
using System;
using System.IO;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VikingMushrooms.Tests
{
    internal sealed class TestHost : IDisposable
    {
        internal Host Host { get; }
        internal string Log => log.ToString();
        internal Player Player => Host.Player;
        readonly StringWriter log = new StringWriter();
        readonly TextWriter console = Console.Out;
        readonly string dir = Path.Combine(Path.GetTempPath(), "vm-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>settings: lines of the .cfg file to start from, e.g. "[HelVision]", "MaxMarkedEnemies = 200".</summary>
        internal TestHost(params string[] settings)
        {
            Directory.CreateDirectory(dir);
            if (settings.Length > 0) File.WriteAllLines(Path.Combine(dir, VikingMushrooms.Plugin.PluginGuid + ".cfg"), settings);
            Console.SetOut(log);
            try { Host = new Host(dir); }
            catch { Console.SetOut(console); throw; }
        }

        /// <summary>Runs one example command and returns what it printed.</summary>
        internal string Run(string command) => Host.Execute(command);

        public void Dispose()
        {
            Host?.Dispose();
            Console.SetOut(console);
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}
