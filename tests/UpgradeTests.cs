/*
 * Each test runs the example host on a script that buys upgrades from the match shop, then checks
 * the printed game state, toasts and screens for their effects. The `Buy` helper builds the
 * purchase lines spliced into those scripts.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace LethalDirector.Tests
{
    /// <summary>Job 14: each upgrade bought in the shop has its effect; job 20: the director's HUD shows them.</summary>
    public class UpgradeTests
    {
        /// <summary>
        /// Joins the names into one "click Buy" command per line, so Buy("A", "B") gives "click Buy
        /// A\nclick Buy B".
        /// </summary>
        private static string Buy(params string[] names) => "click Buy " + string.Join("\nclick Buy ", names);

        [Fact]
        public void SurvivorUpgradesDeliverItemsProtectAndAppraise()
        {
            string output = ExampleRun.Host(@"
press F
click Make Client director
click Start match
click Shop
" + Buy("Appraiser", "Shotgun", "Armored", "Tough", "Jetpack", "Rich moons", "Utility kit", "Featherweight") + @"
frames 100
land
damage 0 50 Blast
damage 0 30 Unknown
scrap 100
frames 1
game
leave", ExampleRun.Config("[Shop]\nPointsPerDay = 20\n"));

            foreach (string item in new[] { "Shotgun", "Jetpack", "Shovel", "Pro-flashlight" })
                Assert.Contains(" " + item + " value 0", output);
            // The exact count of two pins down how many ammo items are delivered; one more or one
            // fewer fails.
            Assert.Equal(2, Regex.Matches(output, " Ammo value 0").Count);
            Assert.Equal(2, Regex.Matches(output, " Stun grenade value 0").Count);
            // Rich moons: +6 scrap spawns; Armored: no blast damage; Tough: 30 becomes 20.
            Assert.Contains("[GAME] Scrap spawns: 14 to 18.", output);
            // The health traces as 100, minus 0 for the 50 blast, minus 20 for the reduced 30,
            // giving 80.
            Assert.Contains("player 0 Host pos (-1.00, 0.00, 1.00) health 80 ", output);
            // Featherweight: 1 + 0.25 x 0.4; Appraiser: +20% on delivery.
            Assert.Contains("Brass bell value 100 weight 1.10", output);
            Assert.Contains("[TIP] SCRAP DELIVERED: +120 to the quota", output);
        }

        [Fact]
        public void HeavySwingRaisesTheHitForceOfTheSurvivorsShovel()
        {
            string output = ExampleRun.Host(@"
press F
click Make Client director
click Start match
click Shop
click Buy Utility kit
act 0 grab
act 0 grab
act 0 grab
act 0 grab
act 0 swing
game
click Buy Heavy swing
act 0 swing
game", ExampleRun.Config("[Shop]\nPointsPerDay = 20\n"));

            // Index 0 is the text before the first "game" command, so games[1] is before Heavy
            // swing is bought and games[2] is after.
            string[] games = output.Split("> game");
            Assert.Contains(" Shovel value 0 weight 1.10 in ship True last hit force 1", games[1]);
            Assert.Contains(" Shovel value 0 weight 1.10 in ship True last hit force 2", games[2]);
        }

        [Fact]
        public void DirectorUpgradesChangePricesCreditsQuotaAndDamage()
        {
            string output = ExampleRun.Host(@"
press F
click Make Host director
click Start match
click Shop
" + Buy("Funding", "Bloodlust", "Head start", "Saboteur", "Wholesale", "High noon", "Greedy company", "Booby traps") + @"
frames 100
game
land
screen
hour 17
frames 2
damage 1 20 Unknown
click Director
screen
game", ExampleRun.Config("[Shop]\nPointsPerDay = 20\n[Match]\nQuota1Moons = Experimentation\n"));

            // The quota target of 1150 is above the 1000 seen in other tests.
            Assert.Contains("quota 0 / 1150", output);
            Assert.Contains("[GAME] Map objects TurretContainer: 3.75.", output);
            // Head start: the day opens with 50 credits; the HUD shows the grace and the uses.
            Assert.Contains("Box: Credits 50  (+0.2/s) | Hour 6:00 | Grace 75s | Enemies 0 / 6 | Orders 0 active  ·  cooldown 0.0s | Next ping", output);
            Assert.Contains("[Shop] High noon: 1 free monster(s).", output);
            // Funding: 10 units at 5 PM x moon 0.2 x 1.2.
            Assert.Contains("(+2.4/s)", output);
            // The client ends at 73 health, so the 20 damage dealt landed as 27.
            Assert.Contains("player 1 Client pos (1.00, 0.00, 1.00) health 73 ", output);
            Assert.Contains("Button: Cut the lights (45 cr)", output);
            // In the round tests, with no upgrades, the same catalog line costs 32 cr; here it is
            // 25 cr.
            Assert.Contains("Label: Hoarding bug  ·  25 cr  ·  50%", output);
        }
    }
}
