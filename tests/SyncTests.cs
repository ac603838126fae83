using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace LethalDirector.Tests
{
    /// <summary>Jobs 15 (slow), 16 (bad weather), 17 (terminal lock) and 19 (network sync).</summary>
    public class SyncTests
    {
        private const string Bad = "(Stormy|Rainy|Flooded)";
        private const string ForcedWeather = "weather Experimentation=Rainy, Assurance=Stormy, Vow=Flooded, Offense=Rainy, March=Stormy, Adamance=Flooded, Rend=Rainy, Titan=Stormy, Artifice=Flooded";

        /// <summary>The parts of an output that follow each "game" command.</summary>
        private static string[] Games(string output) => output.Split("> game").Skip(1).ToArray();

        /// <summary>A host, then clients started one after the other once the host has run for a while.</summary>
        private static string[] Late(string hostConfig, string hostScript, params (int delayMs, string script)[] clients)
        {
            int port = ExampleRun.FreePort();
            using var host = ExampleRun.Start("host", port, hostConfig ?? ExampleRun.NewConfigDir());
            var outputs = new[] { ExampleRun.Feed(host, hostScript) }.ToList();
            foreach (var (delayMs, script) in clients)
            {
                Thread.Sleep(delayMs);
                var client = ExampleRun.Start("client", port, ExampleRun.NewConfigDir());
                outputs.Add(ExampleRun.Feed(client, script).ContinueWith(t => { client.Dispose(); return t.Result; }));
            }
            return outputs.Select(t => t.Result).ToArray();
        }

        [Fact]
        public void MolassesSlowsTheSurvivorOnTheClientForTheSetTime()
        {
            var (host, client) = ExampleRun.Pair(@"
press F
click Make Host director
click Settings
click SlowDuration +
click SlowDuration +
click SlowDuration +
click SlowDuration +
click Match
click Start match
click Shop
click Buy Molasses
land
press F
press J
sleep 8000", @"
sleep 3500
game
sleep 5000
game");

            Assert.Contains("[Toast] Survivors slowed for 5s", host);
            Assert.Contains("[Toast] (!) You are slowed for 5s!", client);
            string[] games = Games(client);
            // 25% slower while slowed, then back to the base speed.
            Assert.Matches(@"player 1 Client pos \([^)]*\) health 100 speed 3\.45 ", games[0]);
            Assert.Matches(@"player 1 Client pos \([^)]*\) health 100 speed 4\.60 ", games[1]);
        }

        [Fact]
        public void SlowIsRefusedWithoutMolassesAndOnceUsedTheSameDay()
        {
            string output = ExampleRun.Host(@"
press F
click Make Host director
click Start match
land
press F
press J
leave
press F
click Shop
click Buy Molasses
land
press F
press J
press J
leave
land
press J");

            Assert.Contains("[Toast] (!) Buy 'Molasses' in the shop to slow survivors", output);
            Assert.Single(Regex.Matches(output, @"Slow already used today"));
            // Once on the day of the purchase, once again the next day.
            Assert.Equal(2, Regex.Matches(output, @"\[Toast\] Survivors slowed for 3s").Count);
        }

        [Fact]
        public void BadOmenForcesBadWeatherUntilTheQuotasUpgradesReset()
        {
            string output = ExampleRun.Host(@"
press F
click Make Host director
click Start match
click Shop
click Buy Bad omen
game
land
leave
game
deadline
game");

            string[] games = Games(output);
            // Each moon gets a bad weather from its own list, again after the game's roll at departure.
            Assert.Contains(ForcedWeather, games[0]);
            Assert.Contains(ForcedWeather, games[1]);
            // The quota is missed, the upgrades reset: the weather the game rolled at departure is back.
            Assert.Contains("weather Experimentation=None, Assurance=Stormy, Vow=None, Offense=Rainy, March=None, Adamance=Flooded, Rend=Foggy, Titan=Stormy, Artifice=None", games[2]);
        }

        [Fact]
        public void TerminalCreditsAreZeroDuringAMatchAndComeBackAfter()
        {
            var (host, client) = ExampleRun.Pair(@"
game
press F
click Make Host director
click Start match
frames 1
game
sleep 3000
click Abort match
frames 1
game
sleep 3000", @"
sleep 2800
game
sleep 3500
game");

            string[] hostGames = Games(host), clientGames = Games(client);
            Assert.Contains("terminal credits 250", hostGames[0]);
            Assert.Contains("terminal credits 0,", hostGames[1]);
            Assert.Contains("terminal credits 250", hostGames[2]);
            Assert.Contains("terminal credits 0,", clientGames[0]);
            Assert.Contains("terminal credits 250", clientGames[1]);
        }

        [Fact]
        public void ClientFollowsTheHostsFinalRulingAndTheDeadlineItSets()
        {
            var (host, client) = ExampleRun.Pair(@"
press F
click Make Host director
click Start match
land
leave
deadline
frames 1900
deadline
game
sleep 4000", @"
sleep 4000
game");

            Assert.Contains("[Match] Match over -> Director.", host);
            // The host's skipped calls stay on the host; both show the deadline the match set.
            Assert.Contains("quota 0 / 1000, days left 3,", Games(host)[0]);
            Assert.Contains("quota 0 / 1000, days left 3,", Games(client)[0]);
            Assert.DoesNotContain("FIRED", client);
        }

        [Fact]
        public void ClientJoiningMidMatchGetsTheHostsState()
        {
            // The ship starts on Experimentation, so the match always routes it elsewhere.
            string[] outputs = Late(ExampleRun.Config("[Match]\nQuota1Moons = Vow\n"), @"
press F
click Make Host director
click Settings
click CommandCost +
click Match
click Start match
frames 300
click Shop
click Buy Bad omen
sleep 8000", (3500, @"
sleep 1500
press F
screen
click Shop
screen
click Settings
screen
game"));
            string client = outputs[1];

            Assert.Contains("[Director] Set to: Host (ClientId=0)", client);
            string moon = Regex.Match(outputs[0], @"\[Match\] Quota 1: routing to (\d+ \w+)\.").Groups[1].Value;
            Assert.Contains("Quota 1 of 3  ·  Score 0 - 0  ·  Sold 0 / 1000  ·  3 day(s) left  ·  Moon " + moon + "\n", client);
            Assert.Contains("SURVIVOR SHOP  ·  1 point(s)", client);
            Assert.Contains("CommandCost: 15", client);
            Assert.Contains(ForcedWeather, client);
        }

        [Fact]
        public void HostIgnoresDirectorRequestsFromAClientThatIsNotTheDirector()
        {
            // The second client (id 2) also plays the "Client" slot, so it believes it directs
            // while the director is client 1.
            string config = ExampleRun.Config("[Match]\nGracePeriodSeconds = 0\n[Shop]\nItemCost = 0\n[Economy]\nCreditMultiplier = 10\n[Tricks]\nCutLightsCost = 0\n");
            string[] outputs = Late(config, @"
sleep 1500
press F
click Make Client director
click Start match
sleep 5000
land
hour 12
sleep 9000
game", (700, @"
sleep 1500
press F
click Shop
click Buy Molasses
click Buy High noon
disconnect"), (3000, @"
sleep 1000
press F
click Shop
click Buy Funding
sleep 2500
screen
click Director
sleep 6000
click Cut the lights
click Buy
press F
tp 0 -200 0
look 10 -200 10
press G
press J
sleep 1500
screen"));
            string host = outputs[0], impostor = outputs[2];
            string[] screens = impostor.Split("--- screen ---").Skip(1).ToArray();

            // The real director's purchases and the free noon monster go through.
            Assert.Contains("[Shop] Director bought High noon (x1).", host);
            Assert.Single(Regex.Matches(host, @"Scheduled inside spawn"));
            // Every click of the impostor reached its button and its order was sent, yet the host
            // changes nothing for it: the host's counts reach it (Molasses) but Funding stays at 0,
            Assert.DoesNotContain("[example] nothing to click", impostor);
            Assert.Contains(" m  ·  10 cr", impostor);
            Assert.Contains("Label: Molasses x1 ", screens[0]);
            Assert.Contains("Label: Funding x0 ", screens[0]);
            // the free blackout leaves the power on,
            Assert.Matches(@"quota .*, power on", host);
            // no order runs and the slow stays unused, so the survivor keeps its speed.
            Assert.Contains("Orders 0 active", screens[1]);
            Assert.Contains("Slows left 1", screens[1]);
            Assert.Matches(@"player 0 Host pos \([^)]*\) health 100 speed 4\.60 ", host);
        }

        [Fact]
        public void DisconnectDropsTheHostsMatchWeatherAndTerminalLock()
        {
            var (_, client) = ExampleRun.Pair(@"
press F
click Make Host director
click Start match
click Shop
click Buy Bad omen
sleep 5000", @"
sleep 2500
press F
screen
game
disconnect
screen
game");

            string[] parts = client.Split("> disconnect");
            Assert.Contains("Quota 1 of 3", parts[0]);
            Assert.Contains(ForcedWeather, parts[0]);
            Assert.DoesNotContain("Quota 1 of 3", parts[1]);
            Assert.Contains("weather Experimentation=Rainy, Assurance=Eclipsed, Vow=None", parts[1]);
            Assert.Contains("terminal credits 250", parts[1]);
            Assert.Contains("Director: None", parts[1]);
        }

        [Fact]
        public void HostSettingEditReachesTheClientButNotItsControls()
        {
            var (_, client) = ExampleRun.Pair(@"
press F
click Settings
click CommandCost +
click MenuKey
press K
sleep 2000", @"
sleep 2500
press F
click Settings
screen");

            Assert.Contains("CommandCost: 15", client);
            // Controls are a local section: the host's rebinding stays on the host.
            Assert.Contains("MenuKey: F", client);
        }

        [Fact]
        public void AbortRestoresTheGamesWeatherAndANewMatchClearsTheClientsShop()
        {
            var (host, client) = ExampleRun.Pair(@"
press F
click Make Host director
click Start match
click Shop
click Buy Bad omen
sleep 5000
click Match
click Abort match
frames 1
game
click Settings
click PointsPerDay -
click Match
click Start match
sleep 4000", @"
sleep 4000
press F
click Shop
click Buy Quick feet
sleep 1000
game
sleep 3000
game
screen");

            const string GameWeather = "weather Experimentation=Rainy, Assurance=Eclipsed, Vow=None, Offense=Rainy, March=None";
            Assert.Contains(GameWeather, Games(host)[0]);
            string[] games = Games(client);
            Assert.Contains(ForcedWeather, games[0]);
            Assert.Contains("speed 5.75", games[0]);
            Assert.Contains(GameWeather, games[1]);
            // The new match, with no points to grant, still sends the cleared shop.
            Assert.Contains("Quick feet x0", games[1]);
        }
    }
}
