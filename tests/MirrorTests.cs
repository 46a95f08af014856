/*
 * Tests mirroring one holster, copying one body side onto the other and flipping the whole layout,
 * by running editor scripts and comparing listings with the saved Default layout. Placement parses
 * the saved JSON and returns one holster's entry, and Get reads one component of it, such as
 * Position.x. The checks thus compare stored values directly: across the body, position x and
 * rotation y and z change sign while the other components stay equal.
 */
using System.Text.Json;
using Xunit;

namespace CustomHolsters.Tests
{
    /// <summary>Mirroring a holster, copying one side to the other, flipping the layout.</summary>
    public class MirrorTests
    {
        private static JsonElement Placement(Host host, string id) =>
            JsonDocument.Parse(host.Layout("Default")).RootElement.GetProperty("Holsters").GetProperty(id);

        private static float Get(JsonElement p, string part, string axis) => p.GetProperty(part).GetProperty(axis).GetSingle();

        [Fact]
        public void MirrorOntoThePartnerReflectsAnchorOffsetAndTurn()
        {
            // Left Hip on the left thigh, moved, turned and with a wider grab radius, then mirrored.
            var host = new Host();
            // Attach To 14 puts Left Hip on the left thigh. It is then moved (9, 11), turned (13,
            // 14) and given a wider grab radius (15) before Mirror (19) runs.
            host.Run("wait 1\n3\n7\n14\n9 -\n11 +\n13 +\n14 +\n15 +\n19\nholsters\n");
            Assert.Contains("[Popup] Mirrored onto Right Hip", host.After("19"));
            var l = host.Position("LeftHip");
            Assert.Equal(new[] { -l[0], l[1], l[2] }, host.Position("RightHip"));

            var left = Placement(host, "LeftHip");
            var right = Placement(host, "RightHip");
            Assert.Equal("LeftThigh", left.GetProperty("Anchor").GetString());
            Assert.Equal("RightThigh", right.GetProperty("Anchor").GetString());
            Assert.Equal(-Get(left, "Position", "x"), Get(right, "Position", "x"));
            Assert.Equal(Get(left, "Position", "y"), Get(right, "Position", "y"));
            Assert.Equal(Get(left, "Position", "z"), Get(right, "Position", "z"));
            Assert.Equal(Get(left, "Rotation", "x"), Get(right, "Rotation", "x"));
            Assert.Equal(-Get(left, "Rotation", "y"), Get(right, "Rotation", "y"));
            Assert.Equal(-Get(left, "Rotation", "z"), Get(right, "Rotation", "z"));
            // Without this, the sign check on rotation y would also pass with both values zero.
            Assert.NotEqual(0f, Get(left, "Rotation", "y"));
            Assert.True(right.GetProperty("Moved").GetBoolean());
            // Right Hip keeps radius 1 although Left Hip's was widened, so mirroring does not
            // carry the grab radius across.
            Assert.Equal(1f, right.GetProperty("GrabRadius").GetSingle());
        }

        [Fact]
        public void MirrorOfAnAddedHolsterIsInPlace()
        {
            var host = new Host();
            // The added pistol starts at x 0 at Front Belt. Two 1 cm nudges take it to 0.02, and
            // mirroring in place gives -0.02.
            host.Run("wait 1\n4\n2\n9 +\n9 +\n19\nholsters\n");
            Assert.Contains("[Popup] Mirrored Pistol Holster in place", host.After("19"));
            Assert.Equal(new[] { -0.02f, 0.98f, 0.15f }, host.Position("Added1"));
        }

        [Fact]
        public void CopySideMirrorsMovedHolstersAndSendsTheRestToVanilla()
        {
            // Left Hip and Right Back moved. Right -> Left: Left Back mirrors Right Back, Left Hip goes
            // back to vanilla. Left -> Right: Right Back mirrors Left Back again, Right Hip stays vanilla.
            var host = new Host();
            host.Run("wait 1\n3\n9 -\n3\n3\n3\n9 +\nback\n10\n5\n4\nholsters\n");
            Assert.Contains("[Popup] Mirrored 2 holster(s) to the left", host.After("5"));
            Assert.Contains("[Popup] Mirrored 2 holster(s) to the right", host.After("4"));
            // Right Back ends at its vanilla x 0.13 because the copy goes right to left and back
            // again, and Left Back mirrors it exactly.
            Assert.Equal(new[] { 0.13f, 1.36f, -0.16f }, host.Position("RightBack"));
            Assert.Equal(new[] { -0.13f, 1.36f, -0.16f }, host.Position("LeftBack"));
            Assert.Equal(new[] { -0.17f, 0.95f, 0.02f }, host.Position("LeftHip"));
            Assert.Equal(new[] { 0.17f, 0.95f, 0.02f }, host.Position("RightHip"));
        }

        [Fact]
        public void FlipSwapsPairsMirrorsTheRestAndTwiceIsTheIdentity()
        {
            var host = new Host();
            // Left Hip is nudged to -0.18 and an added pistol to 0.01, then Flip (6) runs twice.
            host.Run("wait 1\n3\n9 -\nback\n4\n2\n9 +\nback\n10\n6\nholsters\n6\nholsters\n");
            int first = host.Output.IndexOf("[Popup] Layout flipped");
            // The text between the two "flipped" popups is the listing after the first flip: the
            // hips traded mirrored places and Added1 sits at -0.01.
            var once = host.Output.Substring(first, host.Output.LastIndexOf("[Popup] Layout flipped") - first);
            Assert.Contains("LeftHip \"Left Hip\" at (-0.170, 0.950, 0.020)", once);
            Assert.Contains("RightHip \"Right Hip\" at (0.180, 0.950, 0.020)", once);
            Assert.Contains("Added1 \"Pistol Holster\" at (-0.010, 0.980, 0.150)", once);
            // After the second flip every position matches its pre-flip value.
            Assert.Equal(new[] { -0.18f, 0.95f, 0.02f }, host.Position("LeftHip"));
            Assert.Equal(new[] { 0.17f, 0.95f, 0.02f }, host.Position("RightHip"));
            Assert.Equal(new[] { 0.01f, 0.98f, 0.15f }, host.Position("Added1"));
        }
    }
}
