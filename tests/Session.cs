using System;
using System.IO;
using System.Linq;
using OdinsNudge.Example;
using Xunit;

// The game's statics are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OdinsNudge.Tests
{
    // The plug-in loaded by the example's host from a fresh config folder (Cooldown 5, DebugLog on, then
    // the test's own settings); all that goes to the console is kept.
    internal sealed class Session : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _out = new StringWriter();
        public readonly string Folder = Directory.CreateTempSubdirectory("odinsnudge").FullName;
        public readonly Game Game;

        public Session(string settings = "")
        {
            File.WriteAllText(Path.Combine(Folder, Plugin.Guid + ".cfg"),
                "[General]\nCooldown = 5\n[Debug]\nDebugLog = true\n" + settings.Replace(';', '\n'));
            Console.SetOut(_out);
            Game = new Game(Folder);
        }

        public string Output => _out.ToString();

        // Event lines split at ';'; returns what they printed.
        public string Do(string events)
        {
            int from = _out.GetStringBuilder().Length;
            foreach (string line in events.Split(';'))
            {
                Game.Do(line.Trim());
            }
            return Output.Substring(from);
        }

        public static int Count(string text, string part) => text.Split(part).Length - 1;

        public string Screen() => string.Join("\n", Output.Split('\n').Where(l => l.StartsWith("[screen]")));

        public void Dispose()
        {
            Game.Stop();
            Console.SetOut(_console);
            Directory.Delete(Folder, true);
        }
    }
}
