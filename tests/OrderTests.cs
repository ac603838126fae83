using System.Text.RegularExpressions;
using Xunit;

namespace LethalDirector.Tests
{
    /// <summary>Job 9 (orders): G selects a monster and sends it to a spot, H cancels.</summary>
    public class OrderTests
    {
        [Fact]
        public void SelectedMonsterWalksToTheAimedSpotUntilCancelled()
        {
            string output = ExampleRun.Host(@"
press F
click Make Host director
press F
land
hour 12
frames 400
tp -30 -195 10
press F
click Director
click Buy Hoarding bug
press F
frames 300
look -30 -199 2
press G
look -10 -200 0
press G
frames 60
game
press H
screen", ExampleRun.Config("[Economy]\nCreditMultiplier = 10\n\n[Match]\nGracePeriodSeconds = 0\n"));

            Assert.Contains("[Toast] Hoarding bug selected", output);
            Assert.Single(Regex.Matches(output, @"\[Director\] Order: Hoarding bug -> \(-10\.00, -200\.00, 0\.00\) \(10 cr\)"));
            // Out of its vent at x = -30, it walks toward the ordered spot.
            Assert.Matches(@"Hoarding bug pos \(-2\d\.\d\d, -200\.00, [^)]*\) destination \(-10\.00, -200\.00, 0\.00\)", output);
            Assert.Contains("[Toast] Order cancelled", output);
            Assert.Contains("Orders 0 active", output);
        }

        [Fact]
        public void OrdersAreRefusedWithoutMonsterDestinationCreditsOrDuringCooldown()
        {
            string output = ExampleRun.Host(@"
press F
click Make Host director
press F
land
hour 12
tp -30 -195 10
look -10 -200 0
press G
look -30 -195 1000
press G
frames 2000
press F
click Director
click Buy Hoarding bug
press F
frames 60
look -10 -200 0
press G
frames 600
press G
press G", ExampleRun.Config("[Spawning]\nVentSpawnDelaySeconds = 0.5\n\n[Match]\nGracePeriodSeconds = 0\n"));

            Assert.Contains("[Toast] (!) No enemy nearby", output);
            Assert.Contains("[Toast] (!) No valid destination here", output);
            // The monster bought, a few credits are left: too few for an order, then enough for one.
            Assert.Contains("[Toast] (!) Not enough credits (10 cr)", output);
            Assert.Contains("[Toast] (!) Orders on cooldown", output);
            Assert.Single(Regex.Matches(output, @"\[Director\] Order: Hoarding bug"));
        }

        [Fact]
        public void ClientDirectorsOrderEndsOnItsOwnScreenOnArrival()
        {
            var (host, client) = ExampleRun.Pair(@"
press F
click Make Client director
click Settings
click GracePeriodSeconds -
click GracePeriodSeconds -
click GracePeriodSeconds -
click GracePeriodSeconds -
click GracePeriodSeconds -
press F
sleep 3000
land
hour 12
frames 2400
sleep 20000", @"
sleep 4500
tp -30 -195 10
sleep 300
press F
click Director
click Buy Hoarding bug
press F
sleep 5000
look -30 -199 2
press G
sleep 300
look -10 -200 0
press G
sleep 9000
screen
game");

            Assert.Contains("[Director] Order: Hoarding bug -> (-10.00, -200.00, 0.00) (10 cr).", host);
            // Arrived on the client too, which drops its copy of the order although the host owns the monster.
            Assert.Contains("Hoarding bug pos (-10.00, -200.00, 0.00)", client);
            Assert.Contains("Orders 0 active", client);
            Assert.Contains("Box: Hoarding bug (selected)", client);
        }
    }
}
