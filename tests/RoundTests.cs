using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace LethalDirector.Tests
{
    /// <summary>Jobs 3, 5, 7, 11 and 12 (the round), and the spawn and price rules they rest on.</summary>
    public class RoundTests
    {
        private const string Green = "RGBA(0.200, 1.000, 0.350, 0.450)";
        private const string Yellow = "RGBA(1.000, 0.850, 0.100, 0.600)";
        private const string Red = "RGBA(1.000, 0.200, 0.150, 0.600)";

        private static string[] Blocks(string output) => output.Split("\n> ");

        private static (float x, float z)[] Nests(string game) =>
            Regex.Matches(game, @"\[GAME\] nest RadMech pos \((\S+), \S+, (\S+)\)")
                .Select(m => (float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))).ToArray();

        [Fact]
        public void DirectorModeHidesAndShieldsTheDirectorUntilTheShipLeaves()
        {
            var (host, client) = ExampleRun.Pair(@"
sleep 1500
press F
click Make Host director
land
hour 12
frames 4800
tp 0 -200 -22
click Director
click Buy Hoarding bug
frames 400
damage 0 50 Blast
damage 1 30 Blast
game
sleep 5000
leave
game", @"
sleep 6500
game");

            string[] h = Blocks(host);
            string landed = h.First(b => b.StartsWith("game") && b.Contains("ship landed"));
            // The director's own machine: hidden, unhurt, no move input, night vision, vent overlays.
            Assert.Matches(@"player 0 Host pos \(0\.00, -200\.00, -22\.00\) health 100 .* visible False disableMoveInput True", landed);
            Assert.Matches(@"player 1 Client pos \S+ \S+ \S+ health 70 .* visible True", landed);
            Assert.Contains("light LethalDirector_NightVision on True", landed);
            Assert.Equal(4, Regex.Matches(landed, "overlay LethalDirector_VentHighlight on EnemyVent shown True").Count);
            // The monster beside the director does not take it as its target.
            Assert.Matches(@"enemy #\d+ Hoarding bug pos \S+ \S+ \S+ destination \S+ \S+ \S+ target none ", landed);
            // Another peer hides the director and spares it too.
            Assert.Matches(@"player 0 Host pos \S+ \S+ \S+ health 100 .* visible False", client);
            Assert.Matches(@"player 1 Client pos \S+ \S+ \S+ health 70 ", client);
            // Leaving puts the director back in the ship with its input.
            string orbit = h.Last(b => b.StartsWith("game"));
            Assert.Matches(@"player 0 Host pos \(-1\.00, 0\.00, 1\.00\) health 100 .* visible True disableMoveInput False", orbit);
            Assert.Contains("light LethalDirector_NightVision on False", orbit);
        }

        [Fact]
        public void GameCallsSpareTheDirectorButNotASurvivorInTheSamePlace()
        {
            string output = ExampleRun.Host(@"
press F
click Make Host director
land
scrap 100
act 0 step
act 0 interact
act 0 grab
game
act 1 step
act 1 interact
act 1 grab
hour 12
frames 240
tp 28 -200 -4
click Director
click Buy Hoarding bug
press F
frames 300
enemy Hoarding look
enemy Hoarding touch 0
noise 28 -200 -3
game
noise 30 -200 0
tp -20 -200 -20
act 0 mine
tp 28 -200 -4 1
enemy Hoarding look
enemy Hoarding touch 1
game
tp -20 -200 -20 1
act 1 mine
game", ExampleRun.Config("[Economy]\nCreditMultiplier = 10\n[Match]\nGracePeriodSeconds = 0\n"));

            string[] games = Blocks(output).Where(b => b.StartsWith("game")).ToArray();
            // In the ship, by the terminal and the scrap: the director makes no step, interaction or grab.
            Assert.Matches(@"player 0 Host .* footsteps 0 grabs 0", games[0]);
            Assert.Contains("trigger on Terminal interactions 0", games[0]);
            Assert.Matches(@"player 1 Client .* footsteps 1 grabs 1", games[1]);
            Assert.Contains("trigger on Terminal interactions 1", games[1]);
            // In the facility: neither the monster nor the turret takes the director, and a noise
            // 1 m from it goes unheard; a survivor at the same spot is seen, touched and targeted,
            // and a noise 4.5 m from the director is heard.
            Assert.Contains("sees none, none touches none heard none", games[1]);
            Assert.Contains("turret pos (20.00, -200.00, -20.00) target none", games[1]);
            Assert.Contains("sees Client, Client touches Client heard (30.00, -200.00, 0.00)", games[2]);
            Assert.Contains("turret pos (20.00, -200.00, -20.00) target Client", games[2]);
            // The director steps on and off the mine for nothing; the survivor sets it off.
            Assert.Contains("exploded False", games[2]);
            Assert.Contains("exploded True", games[3]);
        }

        [Fact]
        public void ClientDirectorCreditsFollowTheHourTheMoonAndTheHostsBalance()
        {
            var (_, client) = ExampleRun.Pair(@"
sleep 1000
press F
click Make Client director
sleep 300
land
sleep 3000
hour 12
frames 1200
sleep 4000
leave
route Titan
land
hour 12
sleep 4000", @"
sleep 3000
screen
sleep 4000
screen
sleep 4000
screen");

            string[] screens = Blocks(client).Where(b => b.StartsWith("screen")).ToArray();
            Assert.Equal(3, screens.Length);
            Assert.Contains("(+0.2/s) | Hour 6:00", screens[0]);
            Assert.Contains("(+1.0/s) | Hour 12:00", screens[1]);
            // The host ran 20 game seconds at 1 credit/s in a blink: the client shows its balance.
            Assert.True(int.Parse(Regex.Match(screens[1], @"Credits (\d+) ").Groups[1].Value) >= 15, screens[1]);
            Assert.Contains("(+3.1/s) | Hour 12:00", screens[2]);
        }

        [Fact]
        public void HostPlacesDormantOldBirdsAwayFromTheShipAndEachOtherAndABoughtOneTakesANest()
        {
            string output = ExampleRun.Host(@"
press F
click Make Host director
land
game
hour 18
frames 600
click Director
click Buy RadMech
frames 5
game", ExampleRun.Config("[Economy]\nCreditMultiplier = 10\n[Match]\nGracePeriodSeconds = 0\n[Spawning]\nOldBirdNestsPerMoon = 10\n"));

            string[] games = Blocks(output).Where(b => b.StartsWith("game")).ToArray();
            var nests = Nests(games[0]);
            // Six far nodes, two of them 14 m apart: five nests, none by the ship.
            Assert.Equal(5, nests.Length);
            Assert.All(nests, n => Assert.True(n.x * n.x + n.z * n.z >= 40 * 40));
            foreach (var a in nests)
                Assert.All(nests.Where(b => b != a), b => Assert.True((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z) >= 25 * 25));

            var left = Nests(games[1]);
            Assert.Equal(4, left.Length);
            var taken = nests.Except(left).Single();
            Assert.Contains(FormattableString.Invariant($"RadMech pos ({taken.x:0.00}, 0.00, {taken.z:0.00})"), games[1]);
        }

        [Fact]
        public void HighlightsFollowSelectionOrdersPingsAndTheSetting()
        {
            string output = ExampleRun.Host(@"
press F
click Make Host director
land
hour 12
tp 0 -200 -22
frames 60
game
frames 200
click Director
click Buy Hoarding bug
press F
frames 400
game
look 0 -199 -28
press G
game
look 10 -200 -22
press G
game
press F
click Settings
click ShowEnemyHighlights
frames 40
game", ExampleRun.Config("[Economy]\nCreditMultiplier = 10\n[Match]\nGracePeriodSeconds = 0\n"));

            string[] games = Blocks(output).Where(b => b.StartsWith("game")).ToArray();
            // The first ping shows the survivor.
            Assert.Matches(@"overlay LethalDirector_Highlight on Client shown True colour RGBA\(1\.000, 1\.000, 1\.000", games[0]);
            Assert.Contains("overlay LethalDirector_Highlight on Hoarding bug(Clone) shown True colour " + Green, games[1]);
            Assert.Contains("overlay LethalDirector_Highlight on Client shown False", games[1]);
            Assert.Contains("overlay LethalDirector_Highlight on Hoarding bug(Clone) shown True colour " + Yellow, games[2]);
            Assert.Contains("overlay LethalDirector_Highlight on Hoarding bug(Clone) shown True colour " + Red, games[3]);
            Assert.DoesNotContain("overlay LethalDirector_Highlight on Hoarding bug", games[4]);
        }

        [Fact]
        public void ShipLeavesByItselfWhenTheLastSurvivorDies()
        {
            string output = ExampleRun.Host(@"
press F
click Make Host director
land
frames 60
game
kill 1
game");

            string[] games = Blocks(output).Where(b => b.StartsWith("game")).ToArray();
            Assert.Contains("ship landed", games[0]);
            Assert.Contains("[TIP] SHIP: Everyone is dead: the autopilot takes the ship away.", output);
            Assert.Contains("ship leaving", games[1]);
        }

        [Fact]
        public void SpawnIsRefusedInGraceAtTheCapAndWithoutCredits()
        {
            string output = ExampleRun.Host(@"
press F
click Make Host director
land
click Director
click Buy Hoarding bug
hour 12
frames 4600
click Buy Jester
click Buy Hoarding bug
click Buy Centipede", ExampleRun.Config("[Economy]\nCreditMultiplier = 10\n[Match]\nMaxAliveEnemies = 1\n"));

            Assert.Contains("[Director] Spawn of 'Hoarding bug' refused: grace period.", output);
            Assert.Matches(@"\[Director\] Spawn of 'Jester' refused: not enough credits \(\d+ / 950\)\.", output);
            Assert.Contains("[Director] Scheduled inside spawn: Hoarding bug", output);
            Assert.Contains("[Director] Spawn of 'Centipede' refused: enemy cap reached.", output);
        }

        [Fact]
        public void CatalogListsNativesFirstAndPricesOffMoonMonstersHigher()
        {
            string output = ExampleRun.Host(@"
press F
click Make Host director
land
click Director
screen
leave
route Assurance
land
screen");

            string[] screens = Blocks(output).Where(b => b.StartsWith("screen")).ToArray();
            string[] inside = screens[0].Split("INSIDE")[1].Split("OUTSIDE")[0].Split('\n').Where(l => l.Contains(" cr ")).ToArray();
            // Natives by rarity (common cheaper, rare dearer within the clamp), then the off-moon ones.
            Assert.Equal("Label: Hoarding bug  ·  32 cr  ·  50%", inside[0]);
            Assert.Equal("Label: Puffer  ·  64 cr  ·  5%", inside[2]);
            Assert.All(inside.Skip(4), l => Assert.EndsWith("off-moon", l));
            Assert.Contains("Label: Blob  ·  325 cr  ·  off-moon", screens[0]);
            // The Old Bird off-moon has its own multiplier (1 by default).
            Assert.Contains("Label: RadMech  ·  195 cr  ·  off-moon", screens[0]);
            // On Assurance the hoarding bug is not native: five times its base price.
            Assert.Contains("Label: Hoarding bug  ·  225 cr  ·  off-moon", screens[1]);
        }
    }
}
