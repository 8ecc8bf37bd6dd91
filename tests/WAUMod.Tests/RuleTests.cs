/*
 * Calls WowEnvironment.SupportsPackOperation and VersionNumber directly, without Program.Main, to
 * pin down when packing is allowed and how versions order.
 */
using System;
using System.IO;
using Xunit;

namespace WAUMod.Tests
{
    /// <summary>
    /// The rules that the commands rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void PackagesUnpackAndPackUnlessTurnedOff()
        {
            using (WowFolder wow = new WowFolder())
            {
                // Pack is marked by a .wau file, Old by filelist.wau, and Plain by neither, so
                // only Plain supports no operation.
                wow.Write(null, "Pack/.wau", "@Sub", "Old/filelist.wau", "Sub", "Plain/Plain.toc", "");
                Assert.True(WowEnvironment.SupportsPackOperation(WowEnvironment.PackOperation.UNPACK, "Pack"));
                Assert.True(WowEnvironment.SupportsPackOperation(WowEnvironment.PackOperation.PACK, "Old"));
                Assert.False(WowEnvironment.SupportsPackOperation(WowEnvironment.PackOperation.UNPACK, "Plain"));

                // Turning UnpackAddons off blocks unpacking but not packing. It is set back at
                // once, so the later checks test only the folder markers.
                Properties.Settings.Default.UnpackAddons = false;
                Assert.False(WowEnvironment.SupportsPackOperation(WowEnvironment.PackOperation.UNPACK, "Pack"));
                Assert.True(WowEnvironment.SupportsPackOperation(WowEnvironment.PackOperation.PACK, "Pack"));
                Properties.Settings.Default.UnpackAddons = true;

                // A folder named after the add-on with a .nounpack or .nopack suffix turns that
                // operation off for that add-on alone; Old is not affected.
                Directory.CreateDirectory(Path.Combine(wow.AddonsDirectory, "Pack.nounpack"));
                Directory.CreateDirectory(Path.Combine(wow.AddonsDirectory, "Pack.nopack"));
                Assert.False(WowEnvironment.SupportsPackOperation(WowEnvironment.PackOperation.UNPACK, "Pack"));
                Assert.False(WowEnvironment.SupportsPackOperation(WowEnvironment.PackOperation.PACK, "Pack"));
                Assert.True(WowEnvironment.SupportsPackOperation(WowEnvironment.PackOperation.UNPACK, "Old"));

                // With no add-on name, these marker folders turn the operations off for every
                // add-on.
                Directory.CreateDirectory(Path.Combine(wow.AddonsDirectory, ".nounpack"));
                Directory.CreateDirectory(Path.Combine(wow.AddonsDirectory, ".nopack"));
                Assert.False(WowEnvironment.SupportsPackOperation(WowEnvironment.PackOperation.UNPACK, "Old"));
                Assert.False(WowEnvironment.SupportsPackOperation(WowEnvironment.PackOperation.PACK, "Old"));
            }
        }

        [Fact]
        public void VersionsCompareNumberByNumber()
        {
            // The parts compare as numbers, so 10 beats 9. 1.2 is a prefix of 1.2.1 and therefore
            // older. NO_VERSION has no numbers, so it is shorter than "0" and older.
            Assert.True(VersionNumber.Parse("1.10") > VersionNumber.Parse("1.9"));
            Assert.True(VersionNumber.Parse("1.2") < VersionNumber.Parse("1.2.1"));
            Assert.True(VersionNumber.NO_VERSION < VersionNumber.Parse("0"));
            Assert.False(VersionNumber.Parse("12") > VersionNumber.Parse("12"));
            Assert.Equal(1234, VersionNumber.Parse("1234.5").Major);
        }
    }
}
