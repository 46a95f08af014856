using System.IO;
using Xunit;

namespace CustomHolsters.Tests
{
    /// <summary>The body is measured on setup; fit, rebase, recalibrate and avatar bindings.</summary>
    public class FitTests
    {
        [Fact]
        public void LevelLoadMeasuresTheBodyAndExactMetersTurnsFitOff()
        {
            var host = new Host();
            host.Run("6\nwait 1\n3\n");
            // The measured build is listed once the first wait has passed: the height, with hips
            // and chest sizes in centimetres.
            Assert.Contains("1. Stand-in Avatar 1.76 m | hips 32x24 cm | chest 34x23 cm", host.After("wait 1"));
            Assert.Contains("1. Fit off (exact meters)", host.After("3"));
        }

        [Fact]
        public void AvatarSwitchFitsMovedHolstersOrOnlyScalesThem()
        {
            // Left Hip moved 2 cm out and 1 cm up on 1.76 m: on a 2.1 m avatar of 1.4 times the build
            // the fit follows the wider hips; with fit off the offset is only scaled by height. The
            // preview's marker follows the holster both times.
            var host = new Host();
            host.Run("wait 1\n3\n9 -\n9 -\n10 +\nback\n7\n1\navatar Heavy 2.1 1.4\nwait 1\nholsters\nscene\nback\n6\n2\nwait 0.5\nholsters\nscene\navatar Short 1.5\nwait 0.9\n");
            Assert.Contains("[Popup] Fitted 1 holster to Heavy (2.10 m)", host.After("avatar Heavy"));
            Assert.Contains("LeftHip \"Left Hip\" at (-0.302, 1.145, 0.032)", host.After("avatar Heavy"));
            // The first scene reply is taken while fit is on, with the holster at x -0.302.
            Assert.Contains("Marker LeftHip (0.086, 1.367, 0.641)", host.Reply("scene", 1));
            // This position is read after the fit-off steps, so it is the height-only scaling. Its
            // x of -0.227 is 0.075 nearer the middle than the fitted -0.302, and its z drops from
            // 0.032 to 0.024.
            Assert.Equal(new[] { -0.227f, 1.145f, 0.024f }, host.Position("LeftHip"));
            // The marker's x moves from 0.086 to 0.065 together with the holster, while its height
            // stays 1.367.
            Assert.Contains("Marker LeftHip (0.065, 1.367, 0.643)", host.Reply("scene", 2));
            Assert.Contains("[Popup] Scaled 1 holster to Short (1.50 m)", host.After("avatar Short"));
        }

        [Fact]
        public void RebaseNeedsFitAndRecalibrateCountsDownAndMeasuresAgain()
        {
            var host = new Host();
            host.Run("wait 1\n3\n9 -\nback\n6\n2\n4\n2\n4\n6\nwait 1\nwait 1\nwait 1.5\n");
            // Rebasing is refused while fit is off. Once fit is on, it reports the one moved
            // holster.
            Assert.Contains("[Popup !] Turn on Fit To Avatar Shape first", host.Output);
            Assert.Contains("[Popup] 1 holster(s) now measured from this avatar", host.After("4"));
            var recal = host.After("6");
            int three = recal.IndexOf("arms relaxed... 3"), two = recal.IndexOf("arms relaxed... 2"), one = recal.IndexOf("arms relaxed... 1");
            // IndexOf gives -1 for a step that never appears, so three > 0 fails when the first
            // count is missing, and the other two checks require 3, 2 and 1 in that order.
            Assert.True(three > 0 && two > three && one > two, recal);
            // The search starts at the Recalibrated popup, so the measurement printed at level
            // load can't satisfy it.
            Assert.Contains("[Custom Holsters] Body fit: Stand-in Avatar 1.76 m", recal.Substring(recal.IndexOf("[Popup] Recalibrated")));
        }

        [Fact]
        public void BoundLayoutLoadsWhenSwitchingBackToItsAvatar()
        {
            var host = new Host();
            host.Run("wait 1\n8\n3 = Mine\n6\n9\navatar Tall 2.1\nwait 0.9\navatar Stand-in Avatar 1.76\nwait 1\n10\n");
            Assert.Contains("[Popup] This avatar now uses 'Mine'", host.After("9"));
            // Switching to an avatar with no binding leaves the default layout active.
            Assert.Contains("1. Active: Default (default)", host.After("wait 0.9"));
            Assert.Contains("[Custom Holsters] Loaded layout 'Mine'", host.After("wait 1"));
            // Switching back loads the bound layout and lists the binding.
            Assert.Contains("2. Avatar: Stand-in Avatar -> Mine", host.After("wait 1"));
            Assert.Contains("2. Avatar: Stand-in Avatar (unbound)", host.After("10"));
            // After unbinding, the file still exists and holds an empty JSON object.
            Assert.Equal("{}", File.ReadAllText(Path.Combine(host.UserData, "CustomHolsters", "AvatarBindings.json")).Trim());
        }
    }
}
