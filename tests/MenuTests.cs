using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace LethalDirector.Tests
{
    /// <summary>The jobs run from the Director menu: director choice, camera, spawning, tricks, match, shop, settings.</summary>
    public class MenuTests
    {
        private const string Rich = "[Economy]\nCreditMultiplier = 10\nMoonPowerDivisor = 5\n[Match]\nGracePeriodSeconds = 0\n";

        [Fact]
        public void ClientAsksTheHostForTheDirectorAndEveryPeerLearnsIt()
        {
            var (host, client) = ExampleRun.Pair("sleep 1500", @"
sleep 500
press F
click Make Client director
sleep 1000
screen");

            Assert.Contains("[Director] Set to: Client (ClientId=1)", host);
            Assert.Contains("Label: Client  [DIRECTOR]", client);
        }

        [Fact]
        public void DirectorCannotChangeDuringAMatchOrOnTheMoon()
        {
            string output = ExampleRun.Host(@"
press F
click Make Host director
click Start match
click Make Client director
frames 1
screen
click Abort match
land
click Make Client director
frames 1
screen
leave
click Make Client director
frames 1
screen");

            string[] screens = output.Split("--- screen ---").Skip(1).ToArray();
            // Every click reached its button.
            Assert.DoesNotContain("[example] nothing to click", output);
            Assert.Contains("[Match] Match aborted by host.", output);
            // During the match and on the moon the host keeps its director; back in orbit the same click changes it.
            Assert.Contains("Label: Host  [DIRECTOR]", screens[0]);
            Assert.Contains("Label: Host  [DIRECTOR]", screens[1]);
            Assert.Contains("Label: Client  [DIRECTOR]", screens[2]);
        }

        [Fact]
        public void DirectorCameraFliesTeleportsAndTogglesNightVision()
        {
            string output = ExampleRun.Host(@"
press F
click Make Host director
press F
land
hold W
frames 60
release W
game
scroll 1
press N
press T
game
press F
click Director
click Teleport to facility
game
screen");

            // One second forward at the default speed of 12, from the spawn at z = 1.
            Assert.Matches(@"player 0 Host pos \(-1\.00, 0\.00, 1[23]\.\d\d\)", output);
            // T lands 1.5 above the next survivor; the menu's teleport goes inside the facility.
            Assert.Contains("player 0 Host pos (1.00, 1.50, 1.00)", output);
            Assert.Contains("player 0 Host pos (0.00, -198.80, -48.00)", output);
            Assert.Contains("Speed 14", output);
            Assert.Contains("Toggle: [ ] Night vision", output);
        }

        [Fact]
        public void BuyingSpawnsInsideThroughAVentAndOutsideAtANode()
        {
            string output = ExampleRun.Host(@"
press F
click Make Host director
land
hour 17
frames 60
click Director
click Buy Hoarding bug
click Buy MouthDog
frames 300
game", ExampleRun.Config(Rich));

            Assert.Contains("[Director] Scheduled inside spawn: Hoarding bug (OffMoon=False) at vent #0.", output);
            // After the vent delay the monster stands at the vent's floor node.
            Assert.Contains("Hoarding bug pos (-30.00, -200.00, 2.00)", output);
            Assert.Contains("[Director] Spawned outside: MouthDog", output);
            // The game's own hourly spawns are blocked while a director is active.
            Assert.Equal(2, Regex.Matches(output, @"\[GAME\] enemy ").Count);
        }

        [Fact]
        public void TricksChangeTheWorldAndAreRefusedWhenTheyWouldNot()
        {
            string output = ExampleRun.Host(@"
press F
click Make Host director
land
hour 17
frames 120
click Director
click Cut the lights
click Cut the lights
click Burst steam valves
click Ambient sound
click Meteor shower
frames 5
game", ExampleRun.Config(Rich));

            Assert.Contains("power off", output);
            // A second blackout changes nothing, so it is not played (nor paid).
            Assert.Single(Regex.Matches(output, "Cut facility lights"));
            Assert.Equal(3, Regex.Matches(output, @"valve pos \([^)]*\) burst True").Count);
            Assert.Matches("sounds played .*Ambience", output);
            Assert.Contains("[TIP] METEOR SHOWER", output);
        }

        [Fact]
        public void MatchRunsThreeQuotasToAWinner()
        {
            string output = ExampleRun.Host(@"
press F
click Make Client director
click Start match
frames 100
route Titan
land
scrap 80
leave
screen
frames 1900
land
leave
frames 1900
land
scrap 60
leave
screen", ExampleRun.Config("[Match]\nQuotaTarget = 50\nDaysPerQuota = 1\nQuota1Moons = Vow\n"));

            Assert.Contains("[Match] Quota 1: routing to 31 Vow.", output);
            Assert.Contains("[TIP] ROUTE LOCKED", output);
            Assert.Contains("[TIP] SCRAP DELIVERED: +80 to the quota", output);
            Assert.Contains("QUOTA 1 RECAP  ·  Host takes it | Sold 80 / 50", output);
            Assert.Contains("[Match] Quota 2 -> Director (0/50). Score 1-1.", output);
            Assert.Contains("MATCH WINNER: Host", output);
        }

        [Fact]
        public void RecapCountsEachDaysSpawnsAndCreditsOnce()
        {
            string output = ExampleRun.Host(@"
press F
click Make Host director
click Start match
land
hour 12
frames 600
click Director
click Buy Hoarding bug
click Buy Centipede
click Ambient sound
leave
screen
frames 1900
deadline
screen", ExampleRun.Config("[Economy]\nCreditMultiplier = 10\n\n[Match]\nGracePeriodSeconds = 0\nDaysPerQuota = 1\n"));

            Assert.Contains("QUOTA 1 RECAP  ·  Host takes it | Sold 0 / 1000 | Enemies spawned 2  ·  Credits spent 83 |", output);
            // Quota 2 never landed: nothing of quota 1's last day is carried into it.
            Assert.Contains("QUOTA 2 RECAP  ·  Host takes it | Sold 0 / 1000 | Enemies spawned 0  ·  Credits spent 0 |", output);
        }

        [Fact]
        public void ShopUpgradesApplyUntilTheQuotaEndsAndPointsStay()
        {
            string output = ExampleRun.Host(@"
press F
click Make Client director
click Start match
click Shop
click Buy Quick feet
click Buy Appraiser
frames 1
game
screen
deadline
frames 1
game
screen");

            Assert.Contains("[Shop] Survivor bought Quick feet (x1).", output);
            Assert.Contains("player 0 Host pos (-1.00, 0.00, 1.00) health 100 speed 5.75", output);
            // The second purchase reached its button but finds no point left: nothing is counted.
            Assert.DoesNotContain("[example] nothing to click", output);
            string quota1 = output.Split("--- screen ---")[1];
            Assert.Contains("SURVIVOR SHOP  ·  0 point(s)", quota1);
            Assert.Contains("Label: Appraiser x0 ", quota1);
            // The missed deadline ends quota 1: upgrades reset, quota 2 grants 2 points.
            Assert.Contains("player 0 Host pos (-1.00, 0.00, 1.00) health 100 speed 4.60", output);
            Assert.Contains("SURVIVOR SHOP  ·  2 point(s)", output);
        }

        [Fact]
        public void SettingsAreSteppedRebindAndSaved()
        {
            string config = ExampleRun.NewConfigDir();
            string output = ExampleRun.Host(@"
press F
click Settings
click CommandCost +
click MaxAliveEnemies -
click ShowESP
click MenuKey: F
press K
press K
screen", config);

            string cfg = File.ReadAllText(Path.Combine(config, "Lordevia.LethalDirector_1v1.cfg"));
            Assert.Contains("CommandCost = 15", cfg);
            Assert.Contains("MaxAliveEnemies = 5", cfg);
            Assert.Contains("ShowESP = false", cfg);
            Assert.Contains("MenuKey = K", cfg);
            // The rebound key closes the menu; moon lists are shown, not edited.
            Assert.DoesNotContain("DIRECTOR MENU", output.Substring(output.LastIndexOf("--- screen ---")));
            Assert.DoesNotContain("Button: Quota1Moons", output);
        }
    }
}
