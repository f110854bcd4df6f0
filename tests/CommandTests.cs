/*
 * Drives RegisterAddIn's Main through Host.Run with each command-line form and checks what it
 * leaves behind: the four dates in the data file, the OPEN values under each Excel version's
 * Options key, the forms posted to the licence server and the message boxes shown. Each test
 * starts from the clean state that InProgram sets up, writes its own starting dates and registry
 * values, and runs the program one or more times.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;
using static RegisterAddIn.Tests.Host;

namespace RegisterAddIn.Tests
{
    public class CommandTests
    {
        const string Xll = @"C:\Program Files\PowerUps for Excel\ExcelPowerUps.xll";
        /// <summary>
        /// An OPEN value of another add-in, which registration and removal must leave in place.
        /// </summary>
        const string OtherAddIn = @"/R ""C:\Other\Other.xll""";
        /// <summary>
        /// Stored uppercased in one test, yet that test expects this lowercase form in the posted
        /// forms and the box, so the program lowercases the stored key before using it.
        /// </summary>
        const string StoredKey = "0123456789abcdefghijklmnopqrstuv";

        [Fact]
        public static void CheckfileShowsTheDataFilesFourDates() => InProgram(() =>
        {
            // WriteDates takes the dates in the order the box lists them: version, trial start,
            // licence flag, expired flag.
            WriteDates(Release, Older, Licensed, DateTime.MinValue);
            string expected = "Version: 12.13.2026\nTrial Start: " + Older.ToShortDateString()
                + "\nLicense flag: " + Licensed.ToShortDateString() + "\nExpired flag: " + DateTime.MinValue.ToShortDateString();
            Assert.Equal(expected, Assert.Single(Run()).Text);
            Assert.Equal(expected, Assert.Single(Run("/checkfile")).Text);
        });

        [Fact]
        public static void XllPathCreatesTheDataFileAndRegistersWhereExcelIs() => InProgram(() =>
        {
            // Only the 16.0 and 15.0 keys exist, and OPEN is already taken under 15.0, so the
            // add-in lands in OPEN under 16.0, in OPEN1 under 15.0, and the absent 14.0 key stays
            // absent.
            SetValues(Options16);
            SetValues(Options15, "OPEN", OtherAddIn);
            Assert.Empty(Run(Xll));
            Assert.Equal(new[] { Release, DateTime.Today, DateTime.MinValue, DateTime.MinValue }, Dates());
            Assert.Equal(@"/R """ + Xll + @"""", Values(Options16)["OPEN"]);
            Assert.Equal(@"/R """ + Xll + @"""", Values(Options15)["OPEN1"]);
            Assert.Equal(OtherAddIn, Values(Options15)["OPEN"]);
            Assert.Null(Values(Options14));
        });

        [Fact]
        public static void XllPathRewritesAnUnlicensedOlderInstallOnly() => InProgram(() =>
        {
            // An older install without the licence flag is replaced by a fresh file; with the flag
            // set, the same older file is kept as it was.
            WriteDates(Older, Older, DateTime.MinValue, Expired);
            Run(Xll);
            Assert.Equal(new[] { Release, DateTime.Today, DateTime.MinValue, DateTime.MinValue }, Dates());
            WriteDates(Older, Older, Licensed, Expired);
            Run(Xll);
            Assert.Equal(new[] { Older, Older, Licensed, Expired }, Dates());
        });

        [Fact]
        public static void ArgumentThatIsNoXllPathGivesError0x02() => InProgram(() =>
        {
            SetValues(Options16);
            // An argument that is not an .xll path gives one error box and writes no OPEN value.
            var box = Assert.Single(Run("setup.exe"));
            Assert.Equal("PowerUps for Excel Setup Alert", box.Caption);
            Assert.StartsWith("Error 0x02", box.Text);
            Assert.Empty(Values(Options16));
        });

        [Fact]
        public static void RemoveTakesOutTheOpenValuesOfTheFoldersTwoXllFiles() => InProgram(() =>
        {
            // Removal matches both the 32-bit and 64-bit file names in the given folder under
            // every version key, but not the other add-in in OPEN1.
            SetValues(Options16, "OPEN", @"/R ""C:\PU\ExcelPowerUps.xll""", "OPEN1", OtherAddIn, "OPEN2", @"/R ""C:\PU\ExcelPowerUps64.xll""");
            SetValues(Options15, "OPEN", @"/R ""C:\PU\ExcelPowerUps64.xll""");
            Assert.Empty(Run("/remove", @"C:\PU\"));
            Assert.Equal(new[] { "OPEN1" }, Values(Options16).Keys);
            Assert.Empty(Values(Options15));
        });

        [Fact]
        public static void RemoveOnALicensedInstallAsksTheLicenceServerToDeactivateTheStoredKey() => InProgram(() =>
        {
            WriteDates(Older, Older, Licensed, DateTime.MinValue);
            SetValues(LicenseKey, "EPPS Key", StoredKey.ToUpper());
            SetValues(Options16, "OPEN", @"/R ""C:\PU\ExcelPowerUps.xll""");
            HttpListener standIn = new HttpListener();
            // The listener takes the URL from the LicenseServer setting in the test config and
            // answers with LicenseServer.Refuse, which refuses every request.
            standIn.Prefixes.Add(ConfigurationManager.AppSettings["LicenseServer"]);
            standIn.Start();
            // One form is expected for each of the two item names, in this order.
            Task<string[]> received = Task.Run(() => new[] { LicenseServer.Refuse(standIn.GetContext()), LicenseServer.Refuse(standIn.GetContext()) });
            // Two refusals still give a single box, and it reports the second refusal.
            var box = Assert.Single(Run("/remove", @"C:\PU\"));
            standIn.Close();
            Assert.Equal(new[]
            {
                "edd_action=deactivate_license&item_name=Excel+PowerUps+Premium+Suite&license=" + StoredKey,
                "edd_action=deactivate_license&item_name=Excel+PowerUps+Premium+Suite+Annual+Subscription&license=" + StoredKey
            }, received.Result);
            // The box text is built from the refusal's license, error, license_limit, expires and
            // activations_left fields.
            Assert.Equal(("Deactivation failed", StoredKey + " could not be deactivated.\n\nlicense \t: " + StoredKey
                + "\n\nError \t: license " + StoredKey + " has no activation of Excel PowerUps Premium Suite Annual Subscription to deactivate"
                + "\nLimit \t: 0\nExpires \t: \nRemaining\t: 0"), box);
            // The OPEN value is removed even though deactivation failed.
            Assert.Empty(Values(Options16));
        });

        [Fact]
        public static void ResetStartsTheTrialAgainAndKeepsTheLicenceFlag() => InProgram(() =>
        {
            WriteDates(Older, Older, Licensed, Expired);
            Run("/reset");
            Assert.Equal(new[] { DateTime.MinValue, DateTime.Today, Licensed, DateTime.MinValue }, Dates());
        });

        [Fact]
        public static void ForceexpireSetsTheExpiredFlag() => InProgram(() =>
        {
            WriteDates(Older, Older, DateTime.MinValue, DateTime.MinValue);
            Run("/forceexpire");
            Assert.Equal(new[] { Older, Older, DateTime.MinValue, Expired }, Dates());
        });

        [Fact]
        public static void ForcelicenseSetsTheLicenceFlag() => InProgram(() =>
        {
            WriteDates(Older, Older, DateTime.MinValue, DateTime.MinValue);
            Run("/forcelicense");
            Assert.Equal(new[] { Older, Older, Licensed, DateTime.MinValue }, Dates());
        });

        [Fact]
        public static void ForceunlicenseClearsTheFlagAndShowsTheConfirmationCode() => InProgram(() =>
        {
            WriteDates(Older, Older, Licensed, DateTime.MinValue);
            // With no stored key, an error box appears, but the licence flag is cleared anyway.
            Assert.Equal(("Offline Deactivation Error", "License not found on this computer."), Assert.Single(Run("/forceunlicense")));
            Assert.Equal(new[] { Older, Older, DateTime.MinValue, DateTime.MinValue }, Dates());
            SetValues(LicenseKey, "EPPS Key", StoredKey);
            var box = Assert.Single(Run("/forceunlicense"));
            Assert.Equal("Offline Deactivation Confirmation", box.Caption);
            // The code after the two tabs is the one expected for this stored key.
            Assert.EndsWith("\t\t07fnv", box.Text);
        });

        [Fact]
        public static void ActivateAndSubscriptionRefuseWhatDoesNotMatch() => InProgram(() =>
        {
            WriteDates(Older, Older, DateTime.MinValue, DateTime.MinValue);
            foreach (string command in new[] { "/activate", "/subscription" })
            {
                // A single argument gives INFORMATION MISSING; two arguments give INCORRECT KEY
                // and INVALID KEY boxes, and a full-length key with a bad second argument gives
                // INVALID KEY only.
                Assert.StartsWith("INFORMATION MISSING", Assert.Single(Run(command, StoredKey)).Text);
                Assert.Equal(new[] { "INCORRECT KEY", "INVALID KEY" }, Run(command, "0123456789", "abcde").Select(b => b.Text.Split('\n')[0]));
                Assert.StartsWith("INVALID KEY", Assert.Single(Run(command, StoredKey, "abcde")).Text);
            }
            // No refused key changes the data file.
            Assert.Equal(new[] { Older, Older, DateTime.MinValue, DateTime.MinValue }, Dates());
        });
    }
}
