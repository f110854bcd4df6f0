/*
 * Maintains an Excel add-in's licensing state and its registration in Excel, driven by
 * command-line switches from an installer or a support agent. Main first turns args[0] into a
 * command word, then a second switch carries it out. Most commands read the four-slot DateTime
 * array kept in a per-user data file through AppDataFileFunctions, change some slots and write the
 * array back. Other commands check an offline activation key pair, store a license value under
 * HKCU, post deactivation requests to a license server, or add and remove OPEN entries under each
 * Excel version's Options key through RegistryFunctions. With no arguments the data file is shown;
 * any unrecognised first argument is treated as an add-in path to register.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Net;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Configuration;

namespace RegisterAddIn
{
    class Program
    {
        /// <summary>
        /// The names are walked with Enum.GetNames in REMOVE and ADDUPGRADEEVAL and mapped to
        /// Office version numbers 11, 12, 14, 15 and 16. A name added here without a matching case
        /// there leaves excelVer empty, which gives the path "Office\.0\Excel\Options".
        /// </summary>
        public enum AppVersions
        {
            v2003,
            v2007,
            v2010,
            v2013,
            v2016
        }

        /// <summary>
        /// args[0] picks the command. ACTIVATE and SUBSCRIPTION also read args[1] (key) and args[2]
        /// (companion code). REMOVE reads args[1] as the add-in folder.
        /// </summary>
        static void Main(string[] args)
        {
            string cmdLine = string.Empty;
            // Every branch that touches the data file passes this folder and file name to
            // CreateFileDataPath, so all commands act on the same file.
            string pFile = "PowerUpsExcel.dat";
            string pFolder = "PowerUps";
            // ox is the switch text echoed back in usage messages. licenseDisplay starts as
            // example text for those messages and is replaced by a formatted date once an
            // 11-character companion code is accepted.
            string ox = string.Empty;
            string licenseDisplay = string.Empty;
            string keyKey = string.Empty;
            string companionKey = string.Empty;

            if (args.Length > 0)
            {
                // Lower-casing makes switches case-insensitive, and each one is accepted with
                // either a slash or a dash prefix.
                switch (args[0].ToLower())
                {
                    case "/remove":
                    case "-remove":
                        cmdLine = "REMOVE";
                        break;
                    case "/reset":
                    case "-reset":
                        cmdLine = "RESET";
                        break;
                    case "/license":
                    case "-license":
                        cmdLine = "LICENSE";
                        break;
                    case "/checkfile":
                    case "-checkfile":
                        cmdLine = "CHECKFILE";
                        break;
                    case "/forceexpire":
                    case "-forceexpire":
                        cmdLine = "FORCEEXPIRE";
                        break;
                    case "/forcelicense":
                    case "-forcelicense":
                        cmdLine = "FORCELICENSE";
                        break;
                    case "/forceunlicense":
                    case "-forceunlicense":
                        cmdLine = "FORCEUNLICENSE";
                        break;
                    case "/activate":
                    case "-activate":
                        ox = "/activate";
                        cmdLine = "ACTIVATE";
                        break;
                    case "/subscription":
                    case "-subscription":
                        ox = "/subscription";
                        // Until a dated companion code overwrites it, this value only appears in
                        // the usage examples. It is also what gets stored when a subscription code
                        // is accepted without a date part.
                        licenseDisplay = "180211";
                        cmdLine = "SUBSCRIPTION";
                        break;
                    // Anything else, including an .xll path passed by an installer, becomes
                    // ADDUPGRADEEVAL. That branch later tests args[0] against a path pattern.
                    default:
                        cmdLine = "ADDUPGRADEEVAL";
                        break;
                }
            }
            else
            {
                // Run with no arguments, the tool only displays the data file.
                cmdLine = "CHECKFILE";
            }

            // Variables declared in one section of this switch, such as filePath, share scope with
            // all the later sections. The FORCELICENSE, RESET, FORCEEXPIRE and FORCEUNLICENSE
            // sections reuse the declaration made under ACTIVATE, so moving or renaming it breaks
            // them.
            switch (cmdLine)
            {
                case "ACTIVATE":
                case "SUBSCRIPTION":
                    // args[0] is the switch itself, so the key and the companion code need at
                    // least three arguments.
                    if (args.Length < 3)
                    {
                        MessageBox.Show("INFORMATION MISSING\n\tYou need to enter the command as follows:" +
                            "\n\n\tregisteraddin " + ox + " [your_license_key_value_here] [companion_code]\n\n" +
                            "EXAMPLE:\n\tregisteraddin " + ox + " a5f77687a98643d20bfe34567651a5b3 5f32" + licenseDisplay + "\n\n" +
                            "Note that the last short code is only available by contacting support for offline activation.",
                            "EPPS Offline Activation");
                        return;
                    }
                    keyKey = args[1];
                    companionKey = args[2];
                    // err stays false unless every check passes. Each failure path, including a
                    // wrong key length, ends at the INVALID KEY message below.
                    bool err = false;
                    string key = string.Empty;
                    // Only a 32-character key is checked. Any other length shows INCORRECT KEY,
                    // and because err is still false, INVALID KEY follows.
                    if (keyKey.Length == 32)
                    {
                        // The check string is the key's characters at positions 0, 7, 15, 23 and
                        // 31. For the example key a5f77687a98643d20bfe34567651a5b3 this gives
                        // "a7263". The empty strings make each step string concatenation; without
                        // them the first two chars would be added as numbers.
                        key = keyKey[0] + "" + keyKey[7] + "" + keyKey[15] + "" + keyKey[23] + "" + keyKey[31];
                        // The length guard keeps Substring from throwing on a short companion
                        // code. Only its first five characters have to match the check string.
                        if (companionKey.Length >= 5 && key.Equals(companionKey.Substring(0, 5)))
                        {
                            // An 11-character code carries a date after the five check characters:
                            // year in 5–6, month in 7–8, day in 9–10. A matching code of any other
                            // length is accepted without a date and leaves licenseDisplay
                            // unchanged.
                            if (companionKey.Length == 11)
                            {
                                string month = string.Empty;
                                // The month text keeps a trailing space so the day can be appended
                                // directly. Any value outside "01"–"12" sets the "error" marker.
                                switch (companionKey.Substring(7, 2))
                                {
                                    case "01":
                                        month = "January ";
                                        break;
                                    case "02":
                                        month = "February ";
                                        break;
                                    case "03":
                                        month = "March ";
                                        break;
                                    case "04":
                                        month = "April ";
                                        break;
                                    case "05":
                                        month = "May ";
                                        break;
                                    case "06":
                                        month = "June ";
                                        break;
                                    case "07":
                                        month = "July ";
                                        break;
                                    case "08":
                                        month = "August ";
                                        break;
                                    case "09":
                                        month = "September ";
                                        break;
                                    case "10":
                                        month = "October ";
                                        break;
                                    case "11":
                                        month = "November ";
                                        break;
                                    case "12":
                                        month = "December ";
                                        break;
                                    default:
                                        month = "error";
                                        break;
                                }
                                // A two-character slice can parse as a negative number such as
                                // "-5", which this range check rejects.
                                Int16 yr = Convert.ToInt16(companionKey.Substring(5, 2));
                                if ((yr < 0) || (yr > 99))
                                {
                                    err = false;
                                    month = "error";
                                }
                                // The day is only checked against 1–31, not against the month's
                                // length.
                                Int16 dt = Convert.ToInt16(companionKey.Substring(9, 2));
                                if ((dt < 1) || (dt > 31))
                                {
                                    err = false;
                                    month = "error";
                                }
                                // "error" in month marks a failure of any of the three parts. The
                                // result is built as month + day + ", 20" + two-digit year; for
                                // example month "06" becomes "June " followed by the day.
                                if (!month.Equals("error"))
                                {
                                    err = true;
                                    licenseDisplay = month + companionKey.Substring(9, 2) + ", 20" + companionKey.Substring(5, 2);
                                }
                            }
                            else
                            {
                                err = true;
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show("INCORRECT KEY\n\nThe key value is the 32-character activation key you received in your purchase confirmation email." +
                            "\n\tYou need to enter the command as follows:" +
                            "\n\n\tregisteraddin " + ox + " [your_license_key_value_here] [confirmation_code]\n\n" +
                            "EXAMPLE:\n\tregisteraddin " + ox + " a5f77687a98643d20bfe34567651a5b3 5f32a" + licenseDisplay + "\n\n" +
                            "Note that the last short code is only available by contacting support for offline activation.",
                            "EPPS Offline Activation");
                    }
                    // This is reached after a check-string mismatch, a bad date part or a wrong
                    // key length. Nothing is written in those cases.
                    if (!err)
                    {
                        MessageBox.Show("INVALID KEY\n\nThe license key you provided,\n\n\t" + keyKey +
                            "\n\nis unable to be activated with the companion code you provided,\n\n\t" + companionKey +
                            "\n\nPlease verify the text entry and try again. " +
                            "\n\tYou need to enter the command as follows:" +
                            "\n\n\tregisteraddin " + ox + " [your_license_key_value_here] [confirmation_code]\n\n" +
                            "EXAMPLE:\n\tregisteraddin " + ox + " a5f77687a98643d20bfe34567651a5b3 5f32a" + licenseDisplay + "\n\n" +
                            "If you have verified the values entered please send a screen shot of this error screen to support@vendor.example.\n\n" +
                            "(Press the Alt+PrintScrn buttons together while this message is on the screen and paste the screen shot into your email message.)\n\n\tThank you.",
                            "EPPS Offline Activation");
                        return;
                    }

                    // Activation only writes if the data file already exists. When it is missing,
                    // nothing is written and no message is shown.
                    AppDataFileFunctions fdf = new AppDataFileFunctions();
                    string filePath = fdf.CreateFileDataPath(pFolder, pFile);
                    if (File.Exists(filePath))
                    {
                        try
                        {
                            DateTime[] dates = fdf.ReadFileContents(filePath);
                            // Slot 2 gets the same fixed date that FORCELICENSE writes;
                            // FORCEUNLICENSE resets the slot to MinValue.
                            dates[2] = new DateTime(1935, 8, 8);
                            fdf.WriteToFile(dates, filePath);

                            // rwl is only opened and closed. The value itself is written through
                            // Registry.SetValue, which creates the key path if needed, and stores
                            // the formatted date or the earlier licenseDisplay text.
                            RegistryKey rwl = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\PowerUps\License");
                            Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\PowerUps\License",
                                "EPPS Sub Key", licenseDisplay);
                            rwl.Close();

                            MessageBox.Show("ACTIVATION SUCCESSFUL\nYour license have successfully been activated. You may need to restart Excel\nbefore the activation is recognized.",
                                    "EPPS Offline Activation");
                        }
                        catch
                        {
                            // The catch covers reading and writing the data file as well as the
                            // registry steps. The data file may already have been rewritten when
                            // this message appears.
                            MessageBox.Show("Error 0x04: manual activation with companion code has failed." +
                                "\nActivation key entered: \t" + keyKey +
                                "\nCompanion key entered: \t" + companionKey,
                                "EPPS Offline Activation");
                        }
                    }
                    break;

                // Same slot-2 write as a successful activation, but with no key check and no
                // registry write.
                case "FORCELICENSE":
                    AppDataFileFunctions flf = new AppDataFileFunctions();
                    filePath = flf.CreateFileDataPath(pFolder, pFile);
                    if (File.Exists(filePath))
                    {
                        try
                        {
                            DateTime[] dates = flf.ReadFileContents(filePath);
                            dates[2] = new DateTime(1935, 8, 8);
                            flf.WriteToFile(dates, filePath);
                        }
                        catch
                        {
                            MessageBox.Show("Error 0x03: /forcelicense operation failed.",
                                "PowerUps for Excel");
                        }
                    }
                    break;

                // Slots 0 and 3 go back to MinValue and slot 1 to today. Slot 2 is left as it was,
                // so a licensed state survives a reset.
                case "RESET":
                    AppDataFileFunctions rdf = new AppDataFileFunctions();
                    filePath = rdf.CreateFileDataPath(pFolder, pFile);
                    if (File.Exists(filePath))
                    {
                        try
                        {
                            DateTime[] dates = rdf.ReadFileContents(filePath);
                            dates[0] = DateTime.MinValue;
                            dates[1] = DateTime.Today;
                            dates[3] = DateTime.MinValue;
                            rdf.WriteToFile(dates, filePath);
                        }
                        catch
                        {
                            MessageBox.Show("/reset operation failed.",
                                "PowerUps for Excel");
                        }
                    }
                    break;

                // First tries an online deactivation if the data file says the product is
                // licensed, then removes OPEN entries for every Excel version regardless of that
                // outcome.
                case "REMOVE":
                    AppDataFileFunctions dff = new AppDataFileFunctions();
                    string lfp = dff.CreateFileDataPath(pFolder, pFile);

                    Boolean licensed = dff.IsLicensed(lfp);
                    string product = string.Empty;

                    if (licensed)
                    {
                        string userKey = string.Empty;

                        try
                        {
                            // If the license key or its "EPPS Key" value is missing, the null
                            // access throws and the catch below shows the connection message.
                            string keyPath = @"SOFTWARE\PowerUps\License";
                            RegistryKey rk = Registry.CurrentUser.OpenSubKey(keyPath);
                            userKey = rk.GetValue("EPPS Key").ToString();

                            // The server address comes from the LicenseServer entry in the
                            // application's config file.
                            WebRequest request = WebRequest.Create(ConfigurationManager.AppSettings["LicenseServer"]);

                            request.Method = "POST";

                            // Plus signs stand for spaces in this form-encoded product name. A
                            // second product name is tried below when the server rejects this one.
                            product = "Excel+PowerUps+Premium+Suite";
                            // The license key is always sent lower-cased.
                            string postData = "edd_action=deactivate_license&item_name=" + product + "&license=" + userKey.ToLower();
                            byte[] byteArray = Encoding.UTF8.GetBytes(postData);
                            request.ContentType = "application/x-www-form-urlencoded";
                            // ContentLength has to be set before GetRequestStream is called,
                            // because the request body is written right after.
                            request.ContentLength = byteArray.Length;

                            Stream dataStream = request.GetRequestStream();
                            dataStream.Write(byteArray, 0, byteArray.Length);
                            dataStream.Close();

                            WebResponse response = request.GetResponse();
                            dataStream = response.GetResponseStream();

                            StreamReader reader = new StreamReader(dataStream);

                            string responseFromServer = reader.ReadToEnd();

                            // The reply is parsed into License, whose success field is compared as
                            // the text "true" or "false". Any other value shows no result message
                            // at all.
                            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(License));
                            MemoryStream stream = new MemoryStream(Encoding.ASCII.GetBytes(responseFromServer));
                            License lic = (License)ser.ReadObject(stream);
                            stream.Close();

                            // A "false" reply to the first product name triggers one retry with
                            // the annual-subscription product name using the same key. The second
                            // reply replaces lic.
                            if (lic.success == "false")
                            {
                                product = "Excel+PowerUps+Premium+Suite+Annual+Subscription";
                                request = WebRequest.Create(ConfigurationManager.AppSettings["LicenseServer"]);

                                request.Method = "POST";

                                postData = "edd_action=deactivate_license&item_name=" + product + "&license=" + userKey.ToLower();
                                byteArray = Encoding.UTF8.GetBytes(postData);
                                request.ContentType = "application/x-www-form-urlencoded";
                                request.ContentLength = byteArray.Length;

                                dataStream = request.GetRequestStream();
                                dataStream.Write(byteArray, 0, byteArray.Length);
                                dataStream.Close();

                                response = request.GetResponse();
                                dataStream = response.GetResponseStream();

                                reader = new StreamReader(dataStream);

                                responseFromServer = reader.ReadToEnd();

                                ser = new DataContractJsonSerializer(typeof(License));
                                stream = new MemoryStream(Encoding.ASCII.GetBytes(responseFromServer));
                                lic = (License)ser.ReadObject(stream);
                                stream.Close();
                            }

                            // Only the last reply is reported. Its error, limit, expiry and
                            // remaining-activation fields are shown when deactivation failed.
                            if (lic.success == "false")
                            {
                                MessageBox.Show(userKey.ToLower() + " could not be deactivated." +
                                    "\n\nlicense \t: " + lic.license +
                                    "\n\nError \t: " + lic.error +
                                    "\nLimit \t: " + lic.license_limit +
                                    "\nExpires \t: " + lic.expires +
                                    "\nRemaining\t: " + lic.activations_left,
                                    "Deactivation failed");
                            }
                            else if (lic.success == "true")
                            {
                                MessageBox.Show(userKey + " was successfully deactivated.",
                                   "Deactivation successful");
                            }
                        }
                        catch
                        {
                            // Any exception in this block ends up here, including a missing
                            // registry value or a parse failure, not only network errors.
                            MessageBox.Show(userKey.ToLower() + ": Unable to contact the key validation service. " +
                                "A connection to the internet is required to deactivate Excel PowerUps.\n\n" +
                                "Deactivation data:\n" + "Product name \t: " + product,
                                "Excel PowerUps License Error");
                        }
                    }

                    //Remove added key entries
                    try
                    {
                        // excelVersion is fixed to "all", so every enum entry passes the test
                        // below.
                        string registryKeyValue = string.Empty;
                        RegistryFunctions rf = new RegistryFunctions();
                        foreach (var item in Enum.GetNames(typeof(AppVersions)))
                        {
                            string excelVersion = "all";
                            string excelVer = string.Empty;
                            switch (item)
                            {
                                case "v2003":
                                    excelVer = "11";
                                    break;
                                case "v2007":
                                    excelVer = "12";
                                    break;
                                case "v2010":
                                    excelVer = "14";
                                    break;
                                case "v2013":
                                    excelVer = "15";
                                    break;
                                case "v2016":
                                    excelVer = "16";
                                    break;
                            }
                            if (excelVersion.Equals("all") || (excelVersion.Equals(excelVer)))
                            {
                                registryKeyValue = @"SOFTWARE\Microsoft\Office\" + excelVer + ".0\\Excel\\Options";
                                try
                                {
                                    // The last character of args[1] is dropped before the file
                                    // name is added. For example, "C:\Addins\" becomes "C:\Addins"
                                    // plus the 32-bit .xll name. If args[1] is absent the
                                    // exception is swallowed and nothing is removed.
                                    string addinXll = args[1].Substring(0, args[1].Length - 1)
                                    + "\\ExcelPowerUps.xll";
                                    rf.RemoveOPENAddinKeys(registryKeyValue, addinXll);
                                }
                                catch
                                {
                                }

                                // The 64-bit file name is tried in its own try block, so a failure
                                // on the 32-bit name does not skip it.
                                try
                                {
                                    string addinXll64 = args[1].Substring(0, args[1].Length - 1)
                                        + "\\ExcelPowerUps64.xll";
                                    rf.RemoveOPENAddinKeys(registryKeyValue, addinXll64);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                    break;

                // Writes or refreshes the trial dates in the data file, then registers the add-in
                // path from args[0] with each installed Excel version.
                case "ADDUPGRADEEVAL":
                    //Update data file
                    try
                    {
                        AppDataFileFunctions odf = new AppDataFileFunctions();
                        string filePath1 = odf.CreateFileDataPath(pFolder, pFile);
                        if (File.Exists(filePath1))
                        {
                            // Only an unlicensed install has its trial dates reset on upgrade. A
                            // licensed data file is left untouched.
                            Boolean isLic = odf.IsLicensed(filePath1);
                            if (!isLic)
                            {
                                DateTime[] dates = odf.ReadFileContents(filePath1);
                                // IsTrialUpgrade decides from slot 0 alone whether the trial dates
                                // are rewritten.
                                if (odf.IsTrialUpgrade(dates[0]))
                                {
                                    int m = 0;
                                    int dy = 0;
                                    int yr = 0;
                                    // The first three parts of the product version are read as
                                    // month, day and year, so a version a.b.c becomes new
                                    // DateTime(c, a, b). Parts that do not form a valid date
                                    // throw, and the catch shows Error 0x01.
                                    string[] vStr = Application.ProductVersion.Split('.');
                                    if (vStr.Length > 0)
                                    {
                                        m = Convert.ToInt32(vStr[0]);
                                        dy = Convert.ToInt32(vStr[1]);
                                        yr = Convert.ToInt32(vStr[2]);
                                    }
                                    dates[0] = new DateTime(yr, m, dy);
                                    dates[1] = DateTime.Today;
                                    dates[3] = DateTime.MinValue;
                                    odf.WriteToFile(dates, filePath1);
                                }
                            }
                        }
                        else
                        {
                            // A new file starts with the version-derived date in slot 0, today in
                            // slot 1, and MinValue in slots 2 and 3.
                            DateTime d3 = DateTime.MinValue;
                            DateTime d4 = DateTime.MinValue;
                            DateTime[] dArray = new DateTime[4];

                            int m = 0;
                            int dy = 0;
                            int yr = 0;
                            string[] vStr = Application.ProductVersion.Split('.');
                            if (vStr.Length > 0)
                            {
                                m = Convert.ToInt32(vStr[0]);
                                dy = Convert.ToInt32(vStr[1]);
                                yr = Convert.ToInt32(vStr[2]);
                            }
                            DateTime d1 = new DateTime(yr, m, dy);
                            DateTime d2 = DateTime.Today;

                            dArray[0] = d1;
                            dArray[1] = d2;
                            dArray[2] = d3;
                            dArray[3] = d4;
                            odf.WriteToFile(dArray,
                                odf.CreateFileDataPath(pFolder, pFile));
                        }
                    }
                    catch
                    {
                        MessageBox.Show("Error 0x01: Registration failure.");
                    }

                    Boolean isXllPath = false;
                    if (args.Length > 0)
                    {
                        // The pattern asks for a drive letter and colon, then a run of allowed
                        // characters, then any character followed by "xll". Inside the class,
                        // ".-~" is a range from '.' to '~', which admits digits, letters,
                        // backslashes and most printable ASCII. The pattern is not anchored, so a
                        // match anywhere in args[0] counts.
                        isXllPath = Regex.IsMatch(args[0], @"[a-zA-Z]{1}:[a-zA-Z ().-~:@#$%^&={},`!]+(..xll){1}");
                    }

                    if (isXllPath)
                    {
                        string registryKeyValue = string.Empty;
                        RegistryFunctions rf = new RegistryFunctions();
                        foreach (var item in Enum.GetNames(typeof(AppVersions)))
                        {
                            string excelVer = string.Empty;
                            switch (item)
                            {
                                case "v2003":
                                    excelVer = "11";
                                    break;
                                case "v2007":
                                    excelVer = "12";
                                    break;
                                case "v2010":
                                    excelVer = "14";
                                    break;
                                case "v2013":
                                    excelVer = "15";
                                    break;
                                case "v2016":
                                    excelVer = "16";
                                    break;
                            }
                            registryKeyValue = @"SOFTWARE\Microsoft\Office\" + excelVer + ".0\\Excel\\Options";
                            // Only versions whose Options key exists under HKCU get an entry. The
                            // key is opened here only to test that it exists, then closed.
                            RegistryKey optionsKey = Registry.CurrentUser.OpenSubKey(registryKeyValue);
                            if (optionsKey != null)
                            {
                                // When GetNextOPENKeyName returns "INSTALLED", no entry is
                                // created; otherwise its result is the value name passed to
                                // CreateOPENAddinKey.
                                string nextOpen = rf.GetNextOPENKeyName(registryKeyValue);
                                if (!nextOpen.Equals("INSTALLED"))
                                {
                                    rf.CreateOPENAddinKey(registryKeyValue, nextOpen, args[0]);
                                }
                                optionsKey.Close();
                            }
                        }
                    }
                    else
                    {
                        // This message also appears when args[0] is just an unrecognised switch,
                        // and it echoes that argument.
                        MessageBox.Show(
                            "Error 0x02: PowerUps for Excel was unable to automatically register as an Excel AddIn. " +
                            "PowerUps for Excel will need to be added using the menus within Excel.\n\n" + args[0],
                            "PowerUps for Excel Setup Alert");
                    }
                    break;

                case "CHECKFILE":
                    // Shows the data file through ViewDataFile; no other command here does this.
                    AppDataFileFunctions cff = new AppDataFileFunctions();
                    string fl = cff.CreateFileDataPath(pFolder, pFile);
                    cff.ViewDataFile(fl);
                    break;

                case "FORCEEXPIRE":
                    AppDataFileFunctions fef = new AppDataFileFunctions();
                    filePath = fef.CreateFileDataPath(pFolder, pFile);
                    if (File.Exists(filePath))
                    {
                        try
                        {
                            DateTime[] dates = fef.ReadFileContents(filePath);
                            // Only slot 3 changes, to a fixed date. RESET and the upgrade path set
                            // it back to MinValue.
                            dates[3] = new DateTime(1938, 10, 25);
                            fef.WriteToFile(dates, filePath);
                        }
                        catch
                        {
                            MessageBox.Show("/forceexpire operation failed.",
                                "PowerUps for Excel");
                        }
                    }
                    break;

                // Clears the license slot in the data file, then shows a confirmation code read
                // from the stored key. That code uses the same five positions as the activation
                // check; "a7263" for the example key.
                case "FORCEUNLICENSE":
                    AppDataFileFunctions fuf = new AppDataFileFunctions();
                    filePath = fuf.CreateFileDataPath(pFolder, pFile);
                    if (File.Exists(filePath))
                    {
                        try
                        {
                            DateTime[] dates = fuf.ReadFileContents(filePath);
                            dates[2] = DateTime.MinValue;
                            fuf.WriteToFile(dates, filePath);
                        }
                        catch
                        {
                            MessageBox.Show("Error 0x04: /forceunlicense operation failed.",
                                "PowerUps for Excel");
                        }
                    }
                    try
                    {
                        string userLicKey = string.Empty;
                        string keyPath = @"SOFTWARE\PowerUps\License";
                        RegistryKey keyRecord = Registry.CurrentUser.OpenSubKey(keyPath);
                        // A missing key or value throws here and shows "License not found". So
                        // does a stored key shorter than 32 characters, when it is indexed below.
                        userLicKey = keyRecord.GetValue("EPPS Key").ToString();
                        if (userLicKey != string.Empty)
                        {
                            // The first operand is a string, so the key characters that follow are
                            // concatenated as text, not added as numbers.
                            MessageBox.Show("Your license has been deactivated on this computer. " +
                                "Please note the following confirmation code. " +
                                "You will need to share this with the support agent in order to enable a new activation.\n\n" +
                                "\t\t" + userLicKey[0] +
                                userLicKey[7] +
                                userLicKey[15] +
                                userLicKey[23] +
                                userLicKey[31],
                                "Offline Deactivation Confirmation");
                        }
                        else
                        {
                            MessageBox.Show("The license key could not be found.",
                                "Offline Deactivation Error");
                        }
                    }
                    catch
                    {
                        MessageBox.Show("License not found on this computer.",
                           "Offline Deactivation Error");
                    }
                    break;

                // "/license" maps to LICENSE, which has no case of its own, so it lands here and
                // does nothing.
                default:
                    break;
            }
        }
    }
}
