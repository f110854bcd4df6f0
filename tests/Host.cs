/*
 * Gives the tests one separate AppDomain for the program, a way to run its Main while closing the
 * message boxes it shows, and helpers to read and write the data file and registry values under
 * the current user. InProgram clears the data file and both registry trees before each body runs
 * in that domain, and Run executes the program's Main there on a thread of its own. The tests
 * share the registry, the data file and that one domain, which is why parallel test runs are
 * turned off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RegisterAddIn.Tests
{
    // Every test body runs in one AppDomain of its own: there RegisterAddIn.exe is the entry assembly, so
    // Application.ProductVersion is the program's, and Mono's registry has one cache for Main and the test.
    static class Host
    {
        public const string Options16 = @"SOFTWARE\Microsoft\Office\16.0\Excel\Options";
        public const string Options15 = @"SOFTWARE\Microsoft\Office\15.0\Excel\Options";
        public const string Options14 = @"SOFTWARE\Microsoft\Office\14.0\Excel\Options";
        public const string LicenseKey = @"SOFTWARE\PowerUps\License";
        public static readonly DateTime Licensed = new DateTime(1935, 8, 8);
        public static readonly DateTime Release = new DateTime(2026, 12, 13);
        public static readonly DateTime Expired = new DateTime(1938, 10, 25);
        public static readonly DateTime Older = new DateTime(2025, 6, 1);

        /// <summary>
        /// Created once and used by every test, so state left in this domain by one test is only
        /// reset by the cleanup in InProgram.
        /// </summary>
        static readonly AppDomain program = AppDomain.CreateDomain("RegisterAddIn", null,
            new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RegisterAddIn.Tests.dll.config")
            });
        static readonly AppDataFileFunctions dataFile = new AppDataFileFunctions();
        /// <summary>
        /// Static fields are set up separately in each AppDomain, so the program's domain computes
        /// its own path here.
        /// </summary>
        public static readonly string DataFile = dataFile.CreateFileDataPath("PowerUps", "PowerUpsExcel.dat");

        // Runs the body in the program's AppDomain, from no data file, no Excel and no stored licence key.
        public static void InProgram(CrossAppDomainDelegate body)
        {
            program.DoCallBack(() =>
            {
                File.Delete(DataFile);
                // The false argument makes a missing tree no error, so cleanup works on a fresh
                // machine as well.
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Office", false);
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\PowerUps", false);
            });
            // The body runs after cleanup, in the same domain as the Main that Run executes.
            program.DoCallBack(body);
        }

        // Runs Main as the installer does; closes each box it shows and returns their captions and texts.
        public static List<(string Caption, string Text)> Run(params string[] args)
        {
            Exception error = null;
            Thread main = new Thread(() =>
            {
                // Exceptions from Main are caught here and rethrown as a failed assertion on the
                // test thread, since an exception would otherwise end on this thread unseen.
                try { AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RegisterAddIn.exe"), args); }
                catch (Exception e) { error = e; }
            });
            List<(string, string)> boxes = new List<(string, string)>();
            HashSet<Form> closed = new HashSet<Form>();
            // A box that never closes would keep Main from returning; this deadline turns that
            // hang into a test failure.
            DateTime bound = DateTime.Now.AddSeconds(30);
            main.Start();
            // Join returns false after 50 milliseconds while Main still runs, so the open forms
            // are polled at that interval.
            while (!main.Join(50))
            {
                Assert.True(DateTime.Now < bound, "a box is still open after 30 seconds");
                Form[] open;
                // OpenForms can change while another thread enumerates it; such a pass is skipped
                // and retried on the next poll.
                try { open = Application.OpenForms.Cast<Form>().ToArray(); }
                catch (InvalidOperationException) { continue; }
                // Only forms with a handle can take BeginInvoke, and the set keeps a box that is
                // still closing from being recorded twice.
                foreach (Form box in open.Where(f => f.IsHandleCreated && !closed.Contains(f)))
                {
                    // Mono's MessageBoxForm keeps its text in this field
                    string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                    boxes.Add((box.Text, text));
                    closed.Add(box);
                    // Close must run on the thread that owns the box, so it is queued there
                    // instead of being called here.
                    box.BeginInvoke(new Action(box.Close));
                }
            }
            Assert.Null(error);
            return boxes;
        }

        public static void WriteDates(params DateTime[] dates) => dataFile.WriteToFile(dates, DataFile);

        public static DateTime[] Dates() => dataFile.ReadFileContents(DataFile);

        public static void SetValues(string key, params string[] namesAndValues)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key))
                for (int i = 0; i < namesAndValues.Length; i += 2)
                    k.SetValue(namesAndValues[i], namesAndValues[i + 1]);
        }

        public static Dictionary<string, object> Values(string key)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key))
                return k?.GetValueNames().ToDictionary(n => n, n => k.GetValue(n));
        }
    }
}
