/*
 * Calls the Gateway directly for one user, with Example linked in the constructor before every
 * test. The tests check which links are refused, how removing links moves the start, and the
 * G-code made from the route.
 */
using System.Linq;
using System.Threading;
using Xunit;

namespace WindowsService3.Tests
{
    /// <summary>
    /// The rules of linking, link editing and G-code that the client jobs rest on, through the
    /// Gateway as handleClinet calls it.
    /// </summary>
    public class LinkerRulesTests
    {
        readonly Gateway gateway = new Gateway();
        readonly int user;

        public LinkerRulesTests()
        {
            user = gateway.AddUser("1");
            gateway.SetLinkerInput(user, ClientJobsTests.Example);
            // Waits at most 250 × 20 ms = 5 s for progress to reach 100, then 50 ms more before
            // reading the results.
            for (int i = 0; i < 250 && gateway.GetLinkerProgress(user) < 100; i++)
            {
                Thread.Sleep(20);
            }
            Thread.Sleep(50);
            Assert.Equal(ClientJobsTests.ExampleLinks, "Response}GetLinkerResults}" + gateway.GetLinkerResults(user));
        }

        [Fact]
        public void LinksAreRefusedWithinOneOutlineAcrossParentsTwoLevelsApartOrBetweenReachedOutlines()
        {
            Assert.False(gateway.AddLink(user, new[] { "AddLinkerUnion", "-1:0:0:1", "-1:0:0:2" }));
            Assert.False(gateway.AddLink(user, new[] { "AddLinkerUnion", "-1:1:0", "-1:0:1:2" }));
            Assert.False(gateway.AddLink(user, new[] { "AddLinkerUnion", "-1:1", "-1:0:1:2" }));
            Assert.False(gateway.AddLink(user, new[] { "AddLinkerUnion", "-1:0:1", "-1:1:2" }));
            Assert.Equal(ClientJobsTests.ExampleLinks, "Response}GetLinkerResults}" + gateway.GetLinkerResults(user));
        }

        [Fact]
        public void RemovingTheStartLinkHandsTheStartToTheNextLinkFromTheOutline()
        {
            gateway.RemoveLink(user, new[] { "RemoveLink", "-1:0:1", "0", "0" });
            gateway.GetLinkerResults(user);
            Assert.True(gateway.AddLink(user, new[] { "AddLinkerUnion", "-1:0:2", "-1:0:1:2" }));
            Assert.EndsWith("-1:0:0:0,0,10,10;-1:0:1:100,100,40,40;", gateway.GetLinkerResults(user));
            gateway.RemoveLink(user, new[] { "RemoveLink", "-1:0:0", "0", "0" });
            Assert.EndsWith("-1:1:100,0,200,0;-1:0:0:100,100,40,40;", gateway.GetLinkerResults(user));
        }

        [Fact]
        public void GcodeMovesRelativeToTheStartSkipsRepeatsAndReturns()
        {
            string[] lines = gateway.GetGCodeString(user, 120.5).TrimEnd('\n').Split('\n');
            // Moves are relative to the origin 5,5 with Y flipped, so vertex 0,0 gives X-5 Y5 and
            // 10,10 gives X5 Y-5; the feed comes from the argument.
            Assert.Equal(new[] { "G17 G90 G21", "G94", "G92 X0 Y0 Z0", "G54", "T08", "G00 S0 M03", "Z.24", "G1 F120.5", "X-5 Y5", "X5 Y-5" }, lines.Take(10));
            Assert.Equal("X0 Y0", lines.Last());
            // No two consecutive lines from the first move onward are equal.
            Assert.DoesNotContain(lines.Skip(8).Zip(lines.Skip(9), (a, b) => a == b), same => same);
            gateway.SetLinkerScale(user, 2);
            // Scale 2 doubles the first move to X-10 Y10.
            Assert.Equal("X-10 Y10", gateway.GetGCodeString(user, 350).Split('\n')[8]);
        }
    }
}
