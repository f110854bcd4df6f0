/*
 * Tests the program's rules directly, without running Main: how RegistryFunctions chooses the OPEN
 * value name under an Options key, and how AppDataFileFunctions judges an install date and reads
 * the licence flag. Each test runs inside InProgram so it starts from an empty registry and no
 * data file.
 */
using System;
using System.IO;
using Xunit;
using static RegisterAddIn.Tests.Host;

namespace RegisterAddIn.Tests
{
    public class RuleTests
    {
        [Fact]
        public static void GetNextOPENKeyNameTakesTheNextFreeNameUnlessInstalled() => InProgram(() =>
        {
            RegistryFunctions rf = new RegistryFunctions();
            Assert.Equal("OPEN", rf.GetNextOPENKeyName(Options16));
            SetValues(Options16, "Options", "0", "OPEN2", "/R other.xll");
            // OPEN2 being taken does not matter while OPEN itself is free.
            Assert.Equal("OPEN", rf.GetNextOPENKeyName(Options16));
            SetValues(Options16, "OPEN", "/R first.xll", "OPEN7", "/R seventh.xll", "OPENX", "/R odd.xll");
            // OPEN1 is free but OPEN8 is returned, one past the highest number in use; OPENX does
            // not raise it.
            Assert.Equal("OPEN8", rf.GetNextOPENKeyName(Options16));
            SetValues(Options16, "OPEN3", @"/R ""C:\Program Files\PowerUps for Excel\MelbeRix64.xll""");
            // A value that points into the program's install folder makes the result INSTALLED
            // instead of a free name.
            Assert.Equal("INSTALLED", rf.GetNextOPENKeyName(Options16));
        });

        [Fact]
        public static void IsTrialUpgradeComparesMonthThenDayThenYear() => InProgram(() =>
        {
            AppDataFileFunctions f = new AppDataFileFunctions();
            Assert.True(f.IsTrialUpgrade(new DateTime(2026, 11, 30)));
            Assert.True(f.IsTrialUpgrade(new DateTime(2026, 12, 12)));
            Assert.True(f.IsTrialUpgrade(new DateTime(2025, 12, 13)));
            Assert.True(f.IsTrialUpgrade(DateTime.MinValue));
            Assert.False(f.IsTrialUpgrade(Release));
            // An earlier year with a later day in the same month is not an upgrade, so the month
            // and day are compared before the year.
            Assert.False(f.IsTrialUpgrade(new DateTime(2020, 12, 14)));
        });

        [Fact]
        public static void IsLicensedWantsTheLicenceMarkerInAWholeFile() => InProgram(() =>
        {
            AppDataFileFunctions f = new AppDataFileFunctions();
            Assert.False(f.IsLicensed(DataFile));
            WriteDates(Release, Release, Licensed, DateTime.MinValue);
            Assert.True(f.IsLicensed(DataFile));
            WriteDates(Release, Release, Licensed.AddDays(1), DateTime.MinValue);
            // The licence flag must match exactly; a date one day off does not count.
            Assert.False(f.IsLicensed(DataFile));
            File.WriteAllBytes(DataFile, new byte[16]);
            // A file of only 16 zero bytes is also not licensed.
            Assert.False(f.IsLicensed(DataFile));
        });
    }
}
