using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace LethalDirector.Tests
{
    /// <summary>Job 1: the plug-in loads through the program's own start path.</summary>
    public class StartTests
    {
        /// <summary>The sections the config file must hold, listed here rather than read from the plug-in.</summary>
        private static readonly string[] Sections =
        {
            "Controls", "Visuals", "Vision", "Economy", "Spawning", "Match", "Shop", "Director Shop", "Orders", "Tricks", "Enemy Prices"
        };

        [Fact]
        public void PluginLoadWritesEveryConfigSectionAndPatchesTheGame()
        {
            string config = ExampleRun.NewConfigDir();
            string output = ExampleRun.Host("frames 1", config);

            // StartOfRound's start hook ran: network sync registered its handlers.
            Assert.Contains("[NetworkSync] Custom message handlers registered.", output);
            // Every patch found its game method: a missing or failing one is logged as a warning or an error.
            Assert.DoesNotMatch(@"\[(Warning|Error)", output);
            string cfg = File.ReadAllText(Path.Combine(config, "Lordevia.LethalDirector_1v1.cfg"));
            string[] written = Regex.Matches(cfg, @"^\[(.+)\]$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(Sections.OrderBy(s => s), written.OrderBy(s => s));
            // Enemy prices are bound from every moon's lists at start.
            Assert.Contains("Hoarding bug = 45", cfg);
        }
    }
}
