/*
 * Checks start-up from a script that only quits, then the first level load, after which status and
 * holster names are printed.
 */
using System.IO;
using Xunit;

namespace CustomHolsters.Tests
{
    /// <summary>The mod loads through the loader stand-in and sets up on a level load.</summary>
    public class StartTests
    {
        [Fact]
        public void ModStartWritesSettingsAndDefaultLayoutAndBuildsThePage()
        {
            var host = new Host();
            var output = host.Run("quit\n");
            Assert.Contains("== Custom Holsters ==", output);
            Assert.Contains("[Custom Holsters] Custom Holsters 1.2.0 loaded.", output);
            // Start-up writes a preferences file that contains a CustomHolsters section.
            Assert.Contains("[CustomHolsters]", File.ReadAllText(Path.Combine(host.UserData, "MelonPreferences.cfg")));
            Assert.Contains("\"Name\": \"Default\"", host.Layout("Default"));
        }

        [Fact]
        public void LevelLoadSetsUpTheHolsters()
        {
            var host = new Host();
            host.Run("wait 1\nholsters\n");
            Assert.Contains("Status: 0 moved, 0 added | Default", host.After("wait 1"));
            Assert.Contains("Found 5 holsters: SideLf, SideRt, BackLf, BackRt, AmmoPouch", host.Output);
            // An unmoved Left Hip sits at this point, not the Front Belt point Quick Place gives
            // it.
            Assert.Equal(new[] { -0.17f, 0.95f, 0.02f }, host.Position("LeftHip"));
        }
    }
}
