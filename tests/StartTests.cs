using System.IO;
using Xunit;

namespace LethalDirector.Tests
{
    /// <summary>Jobs 1 and 19 (network basics): the plug-in loads through the program's own start path.</summary>
    public class StartTests
    {
        [Fact]
        public void PluginLoadWritesEveryConfigSectionAndPatchesTheGame()
        {
            string config = ExampleRun.NewConfigDir();
            string output = ExampleRun.Host(@"
press F
click Make Host director
land
damage 0 50 Blast
damage 1 30 Blast
game", config);

            // StartOfRound's start hook ran: network sync registered its handlers.
            Assert.Contains("[NetworkSync] Custom message handlers registered.", output);
            string cfg = File.ReadAllText(Path.Combine(config, "Lordevia.LethalDirector_1v1.cfg"));
            foreach (string section in ConfigManager.SectionOrder)
                Assert.Contains("[" + section + "]", cfg);
            // Enemy prices are bound from every moon's lists at start.
            Assert.Contains("Hoarding bug = 45", cfg);
            // The director takes no damage once the round is active; a survivor does.
            Assert.Contains("player 0 Host pos", output);
            Assert.Matches(@"player 0 Host pos \([^)]*\) health 100 ", output);
            Assert.Matches(@"player 1 Client pos \([^)]*\) health 70 ", output);
        }

        [Fact]
        public void ClientReadsTheHostsMessagesWithTheSameValues()
        {
            var (host, client) = ExampleRun.Pair(@"
sleep 1000
press F
click Make Client director
click Start match
sleep 2000", @"
sleep 3500
press F
screen");

            Assert.Contains("[Director] Set to: Client (ClientId=1)", host);
            // The director and the match state written by the host are read back on the client.
            Assert.Contains("[Director] Set to: Client (ClientId=1)", client);
            Assert.Contains("Quota 1 of 3  ·  Score 0 - 0  ·  Sold 0 / 1000  ·  3 day(s) left", client);
        }
    }
}
