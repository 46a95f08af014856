using Xunit;

namespace CustomHolsters.Tests
{
    /// <summary>Sharing holsters through the Fusion stand-in's lobby.</summary>
    public class FusionTests
    {
        [Fact]
        public void WithoutFusionThePageSaysNotInstalled()
        {
            var host = new Host();
            // Without --fusion, the sharing page and the lobby command both report Fusion missing.
            host.Run("wait 1\n9\nlobby join\n");
            Assert.Contains("1. Fusion: not installed", host.After("9"));
            Assert.Contains("4. Sharing: not in a lobby", host.After("9"));
            Assert.Contains("Fusion is not loaded", host.After("lobby join"));
        }

        [Fact]
        public void MovedHolsterItemIsHiddenAndStreamedUntilSharingIsTurnedOff()
        {
            var host = new Host();
            host.Run("wait 1\n3\n9 +\nwait 1\nitem LeftHip\nwait 1\nlobby join\nwait 2\nlobby\nback\n9\nwait 2\n"
                + "2\nwait 1\nlobby\n2\nwait 1\nback\n3\n9 +\nwait 1\nlobby leave\nwait 1\nholsters\nlobby join\nwait 1\nlobby\n", "--fusion");
            // The first lobby reply is taken while the item in the moved holster is shared.
            string joined = host.Reply("lobby", 1);
            Assert.Contains("sent slot remove: Gun 1 from SideLf", joined);
            // While the item is shared it is only removed from its vanilla slot, and no insert is
            // sent.
            Assert.DoesNotContain("slot insert", joined);
            Assert.Contains("streaming Gun 1 at (-0.160, 0.950, 0.020)", joined);
            Assert.Contains("4. Sharing: 1 holstered item(s) live", host.Reply("wait 2", 2));
            // Sharing off: Fusion hears the item is back in the holster, and streaming stops.
            string off = host.Reply("lobby", 2);
            Assert.Contains("sent slot insert: Gun 1 into SideLf", off);
            Assert.DoesNotContain("streaming", off);
            // Leaving re-seats locally (the item follows the holster moved in the lobby), and the
            // cleared hide flag makes a new lobby hide the item again.
            Assert.Contains("LeftHip \"Left Hip\" at (-0.150, 0.950, 0.020) holds Gun 1 at (-0.150, 0.950, 0.020)", host.Output);
            Assert.Contains("sent slot remove: Gun 1 from SideLf", host.Reply("lobby", -1));
        }

        [Fact]
        public void AddedHolstersStayInLobbiesOnlyWithTheSetting()
        {
            var host = new Host();
            host.Run("wait 1\nlobby join\nwait 1\n4\n2\nitem Added1\nwait 1\nlobby\nback\n4\n8\nwait 1\nholsters\nlobby leave\nwait 1\nholsters\n", "--fusion");
            string inLobby = host.Reply("lobby", 1);
            // In a lobby, the added holster's item is streamed and never inserted into a vanilla
            // slot.
            Assert.DoesNotContain("slot insert", inLobby);
            Assert.Contains("streaming Gun 1", inLobby);
            Assert.Contains("1. Added: 1 (off: off in Fusion (setting))", host.After("8"));
            // With the setting off, the added holster is left out while in the lobby and comes
            // back after leaving.
            Assert.DoesNotContain("Added1", host.Reply("holsters", 1));
            Assert.Contains("Added1 \"Pistol Holster\"", host.Reply("holsters", 2));
        }
    }
}
