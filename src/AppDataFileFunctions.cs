/*
 * Keeps a small binary file of dates under the machine-wide application data folder and reads it
 * back for trial and license checks. Each entry is a DateTime stored as its 64-bit tick count.
 * Index 0 holds a version packed into month, day and year, index 1 the trial start, index 2 a
 * license flag and index 3 an expired flag. CreateFileDataPath builds the location, WriteToFile
 * stores the dates, ReadFileContents feeds ViewDataFile and IsLicensed, and IsTrialUpgrade
 * compares a packed version with the running application's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;


namespace RegisterAddIn
{
    class AppDataFileFunctions
    {
        public void ViewDataFile(string datafilepath)
        {
            DateTime[] dates = ReadFileContents(datafilepath);
            // Month, Day and Year are shown as the three parts of a dotted version, not as a date.
            // For example, a stored date of 3 April 2 displays as "Version: 4.3.2".
            System.Windows.Forms.MessageBox.Show("Version: " + dates[0].Month + "." + dates[0].Day + "." + dates[0].Year
                + "\nTrial Start: " + dates[1].ToShortDateString()
                + "\nLicense flag: " + dates[2].ToShortDateString()
                + "\nExpired flag: " + dates[3].ToShortDateString());
        }

        public string CreateFileDataPath(string appname, string filename)
        {
            // Returns CommonApplicationData\appname\filename and does not check whether it exists.
            string appdatafilepath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            appdatafilepath = Path.Combine(appdatafilepath, appname);
            appdatafilepath = Path.Combine(appdatafilepath, filename);

            return appdatafilepath;
        }

        public void WriteToFile(IEnumerable<DateTime> dates, string filedatapath)
        {
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(filedatapath)))
                    Directory.CreateDirectory(Path.GetDirectoryName(filedatapath));
                // Each date is written as eight bytes of Ticks, the layout that ReadFileContents
                // expects.
                FileStream fileStream = new FileStream(filedatapath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                using (BinaryWriter writer = new BinaryWriter(fileStream))
                {
                    foreach (DateTime date in dates)
                        writer.Write(date.Ticks);
                    writer.Close();
                }
            }
            catch (UnauthorizedAccessException)
            {
                System.Windows.Forms.MessageBox.Show("0x07: The add-in could not be registered. You will need to run the \ninstaller with elevated (administrator) priveledges. Right-click the\ninstaller program and select 'Run as administrator'.", "Administrator priveledges required");
            }
        }

        /// <summary>
        /// When the file is missing, it returns four DateTime.MinValue entries, so callers can
        /// still index 0 to 3.
        /// </summary>
        public DateTime[] ReadFileContents(string filedatapath)
        {
            if (File.Exists(filedatapath))
            {
                FileStream fileStream = new FileStream(filedatapath, FileMode.Open, FileAccess.Read);
                List<DateTime> list = new List<DateTime>();
                using (BinaryReader reader = new BinaryReader(fileStream))
                {
                    // Reads only while a whole eight-byte value remains, so trailing bytes shorter
                    // than a long are ignored.
                    while (reader.BaseStream.Length - reader.BaseStream.Position >= sizeof(long))
                        list.Add(new DateTime(reader.ReadInt64()));
                    reader.Close();
                }
                return list.ToArray();
            }
            else
            {
                List<DateTime> list = new List<DateTime>();
                list.Add(DateTime.MinValue);
                list.Add(DateTime.MinValue);
                list.Add(DateTime.MinValue);
                list.Add(DateTime.MinValue);
                return list.ToArray();
            }
        }

        /// <summary>
        /// Treats the date's Month, Day and Year as major, minor and build, then compares each part
        /// in turn with ProductVersion. Example: app 2.3.0 against month 2, day 3, year 1 gives
        /// equal major and minor and build 0 not greater than 1, so the result is false.
        /// </summary>
        public bool IsTrialUpgrade(DateTime trialversioninfo)
        {
            bool result = false;
            int app_major = 0;
            int app_minor = 0;
            int app_build = 0;
            int trial_major = 0;
            int trial_minor = 0;
            int trial_build = 0;

            string[] app_version_info = System.Windows.Forms.Application.ProductVersion.Split('.');

            if (app_version_info.Length > 0)
            {
                app_major = Convert.ToInt32(app_version_info[0]);
                app_minor = Convert.ToInt32(app_version_info[1]);
                app_build = Convert.ToInt32(app_version_info[2]);
            }
            trial_major = Convert.ToInt32(trialversioninfo.Month);
            trial_minor = Convert.ToInt32(trialversioninfo.Day);
            trial_build = Convert.ToInt32(trialversioninfo.Year);

            if (app_major > trial_major)
                result = true;
            else if ((app_major == trial_major) && (app_minor > trial_minor))
                result = true;
            else if ((app_major == trial_major) && (app_minor == trial_minor) && (app_build > trial_build))
                result = true;
            else
                result = false;

            return result;

        }

        public bool IsLicensed(string filedatapath)
        {
            bool result = false;
            try
            {
                DateTime[] dates = ReadFileContents(filedatapath);
                int comparison=-1;
                DateTime licensedmarker = new DateTime(1935, 8, 8);
                // The date at index 2 counts as licensed only when it equals this fixed marker
                // exactly, ticks included. Any read or indexing exception yields false.
                comparison = DateTime.Compare(dates[2], licensedmarker);
                if (comparison == 0)
                { result = true; }

            }catch
            {
                result = false;
            }
            return result;
        }


    }
}
