/*
 * Drives the example program through ExampleRun and checks its printed lines to test possession.
 * HostBoughtAMonster is a shared script opening, and the tests append aiming and P presses to it.
 * In that opening the host directs, buys Puppet master, lands, teleports beside vent #0 and buys a
 * Hoarding bug. The Pair test runs separate host and client processes, paced by sleeps.
 */
using Xunit;

namespace LethalDirector.Tests
{
    /// <summary>Job 10 (possession): Puppet master lets the director take over and walk a monster.</summary>
    public class PossessionTests
    {
        /// <summary>The host directs and has bought a Hoarding bug beside it, with Puppet master.</summary>
        private const string HostBoughtAMonster = @"
press F
click Make Host director
click Start match
click Shop
click Buy Puppet master
press F
land
hour 12
frames 240
tp -30 -195 10
press F
click Director
click Buy Hoarding bug
press F
frames 300
";

        /// <summary>
        /// Credits are multiplied by 10 so the Hoarding bug is affordable. A grace of 0 stops
        /// possession being refused for grace.
        /// </summary>
        private static string Config() => ExampleRun.Config("[Economy]\nCreditMultiplier = 10\n[Match]\nGracePeriodSeconds = 0\n");

        [Fact]
        public void ClientDirectorPossessesWalksAndReleasesTheAimedMonster()
        {
            // The host toggles RandomMoons and lowers GracePeriodSeconds five times before
            // starting the match. The client buys the upgrade and the monster, possesses it, walks
            // with W and releases it with P. A third P then fails, because the host reports 0 uses
            // left.
            var (host, client) = ExampleRun.Pair(@"
press F
click Make Client director
click Settings
click RandomMoons
click GracePeriodSeconds -
click GracePeriodSeconds -
click GracePeriodSeconds -
click GracePeriodSeconds -
click GracePeriodSeconds -
click Match
click Start match
press F
sleep 4000
land
hour 12
frames 2400
sleep 14000", @"
sleep 2000
press F
click Shop
click Buy Puppet master
press F
sleep 4000
tp -30 -195 10
sleep 300
press F
click Director
click Buy Hoarding bug
sleep 5000
press F
look -30 -199 2
press P
sleep 500
screen
hold W
sleep 1000
release W
sleep 300
game
press P
sleep 500
look -30 -199 -2
press P");

            Assert.Contains("[Possess] Director possesses Hoarding bug (0 use(s) left).", host);
            Assert.Contains("[Toast] You control Hoarding bug", client);
            Assert.Contains("| Possessing Hoarding bug", client);
            // Handed to the director's client (1), it walked forward (-z) out of its vent at z = 2.
            Assert.Matches(@"Hoarding bug pos \(-30\.00, -200\.00, -\d\.\d\d\) destination \([^)]*\) target none owner 1 ", client);
            Assert.Contains("[Toast] You left the monster", client);
            // The monster at z = -2 is aimed at, but Puppet master has no use left.
            Assert.Contains("[Toast] (!) Buy 'Puppet master' in the shop to possess a monster", client);
        }

        [Fact]
        public void PossessedMonsterDeathEndsThePossession()
        {
            string output = ExampleRun.Host(HostBoughtAMonster + @"
look -30 -199 2
press P
enemy Hoarding kill
frames 1
game
screen", Config());

            Assert.Contains("[Possess] Director possesses Hoarding bug", output);
            Assert.Contains("[Toast] You left the monster", output);
            Assert.Matches(@"Hoarding bug pos .* dead True ", output);
            Assert.DoesNotContain("| Possessing", output.Substring(output.LastIndexOf("--- screen ---")));
        }

        [Fact]
        public void PossessedMonsterChangesOwnerOnlyToTheDirector()
        {
            string output = ExampleRun.Host(HostBoughtAMonster + @"
enemy Hoarding owner 1
game
look -30 -199 2
press P
game
enemy Hoarding owner 1
game", Config());

            // Splitting on "> game" makes games[1] to games[3] the output that follows each game
            // command in order.
            string[] games = output.Split("> game");
            // A free monster goes to client 1; possessed, it comes to the director (the host, 0) and stays.
            Assert.Matches(@"Hoarding bug .* owner 1 ", games[1]);
            Assert.Matches(@"Hoarding bug .* owner 0 ", games[2]);
            // A second owner change to client 1 leaves a possessed monster with the director.
            Assert.Matches(@"Hoarding bug .* owner 0 ", games[3]);
        }

        [Fact]
        public void PossessionIsRefusedWithoutAimUpgradeOrDuringGrace()
        {
            string config = ExampleRun.Config("[Economy]\nCreditMultiplier = 10\n\n[Match]\nGracePeriodSeconds = 0\nRandomMoons = false\n");
            // The first P aims at an empty spot and the second has no upgrade. After leaving and
            // buying the upgrade, grace is raised in Settings, so the last P falls inside the
            // grace period.
            string output = ExampleRun.Host(@"
press F
click Make Host director
click Start match
press F
land
hour 12
frames 240
tp -30 -195 10
press F
click Director
click Buy Hoarding bug
press F
frames 300
look -30 -195 1000
press P
look -30 -199 2
press P
leave
press F
click Shop
click Buy Puppet master
press F
land
hour 12
frames 240
tp -30 -195 10
press F
click Director
click Buy Hoarding bug
click Settings
click GracePeriodSeconds +
press F
frames 300
look -30 -199 2
press P", config);

            Assert.Contains("[Toast] (!) Aim at a monster to possess it", output);
            Assert.Contains("[Toast] (!) Buy 'Puppet master' in the shop to possess a monster", output);
            Assert.Contains("[Toast] (!) Grace period: you can't possess yet", output);
            // None of the three attempts succeeds.
            Assert.DoesNotContain("[Possess] Director possesses", output);
        }
    }
}
