/*
 * Finds Office executables through the Windows App Paths registry keys, reads their file major
 * version, and manages Excel's OPEN, OPEN1, OPEN2… values that list add-ins loaded at startup.
 * GetNextOPENKeyName scans a current-user key for existing OPEN values and picks an unused name,
 * or reports that a matching add-in is already listed. CreateOPENAddinKey writes a value in the
 * form /R "path", and RemoveOPENAddinKeys deletes values whose data matches that form exactly.
 */
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;

namespace RegisterAddIn
{
    class RegistryFunctions
    {
        public enum OfficeComponentEnum { Word = 0, Excel = 1, PowerPoint = 2, Outlook = 3 }

        /// <summary>
        /// Looks under the current-user hive first and falls back to the local-machine hive only if
        /// no path was found. It returns an empty string when neither has a default value.
        /// </summary>
        public string GetOfficeComponentPath(OfficeComponentEnum component)
        {
            string executable = string.Empty;
            string path = string.Empty;
            RegistryKey rootKey;

            switch (component)
            {
                case OfficeComponentEnum.Word:
                    executable = "winword.exe";
                    break;
                case OfficeComponentEnum.Excel:
                    executable = "excel.exe";
                    break;
                case OfficeComponentEnum.PowerPoint:
                    executable = "powerpnt.exe";
                    break;
                case OfficeComponentEnum.Outlook:
                    executable = "outlook.exe";
                    break;
                default:
                    break;
            }

            rootKey = Registry.CurrentUser;
            try
            {
                rootKey = rootKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\"
                + executable, false);
                if (rootKey != null)
                {
                    // GetValue(string.Empty) reads the key's default value. If that value is
                    // absent, ToString throws, and the catch leaves path empty.
                    path = rootKey.GetValue(string.Empty).ToString();
                }
            }
            catch
            { // with UAC enabled, this registry key is not accessible
            }

            if (rootKey != null)
            {
                rootKey.Close();
            }

            rootKey = Registry.LocalMachine;
            if (String.IsNullOrEmpty(path))
            {
                try
                {
                    rootKey = rootKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\"
                        + executable, false);
                    if (rootKey != null)
                    {
                        path = rootKey.GetValue(string.Empty).ToString();
                    }
                }
                catch
                { // with UAC enabled, this registry key is not accessible
                }
            }

            if (rootKey != null)
            {
                rootKey.Close();
            }

            return path;
        }

        /// <summary>
        /// Returns the file version's major part, or 0 when the file is missing or its version
        /// cannot be read.
        /// </summary>
        public int GetMajorProductVersion(string path)
        {
            int product_version = 0;

            if (File.Exists(path))
            {
                try
                {
                    FileVersionInfo appfileversioninfo = FileVersionInfo.GetVersionInfo(path);
                    product_version = appfileversioninfo.FileMajorPart;
                }
                catch
                {
                }
            }
            return product_version;
        }

        /// <summary>
        /// Returns "INSTALLED" if any OPEN value equals one of four fixed xll paths. Otherwise it
        /// returns "OPEN" when no bare OPEN value exists, else OPEN plus one more than the highest
        /// numeric suffix. Example: OPEN, OPEN1 and OPEN3 give OPEN4, while OPEN2 alone gives OPEN.
        /// </summary>
        public string GetNextOPENKeyName(string regkeypath)
        {
            RegistryKey rootKey = Registry.CurrentUser.OpenSubKey(regkeypath);
            bool nonameopenkey_exists = false, powerups_installed = false;
            int last_key_id = 0;
            int key_id = 0;
            string keyname_prefix = @"OPEN", curkeyvalue_postfix = string.Empty;
            string curvalue_idpart;

            // only add registry keys when an OPENx keyname does not contain MelbeRix xll path
            // otherwise, let PowerUps trial detect the OPEN variable to register this instance of Excel
            if (rootKey != null && rootKey.ValueCount > 0)
            {

                foreach (string curvalue in rootKey.GetValueNames())
                {
                    if (curvalue.StartsWith(keyname_prefix))
                    {
                        // Comparison is exact, case-sensitive string equality on the value data. A
                        // non-string value never matches.
                        if (rootKey.GetValue(curvalue).Equals(@"/R ""C:\Program Files (x86)\PowerUps for Excel\MelbeRix.xll""")
                            | rootKey.GetValue(curvalue).Equals(@"/R ""C:\Program Files (x86)\PowerUps for Excel\MelbeRix64.xll""")
                            | rootKey.GetValue(curvalue).Equals(@"/R ""C:\Program Files\PowerUps for Excel\MelbeRix.xll""")
                            | rootKey.GetValue(curvalue).Equals(@"/R ""C:\Program Files\PowerUps for Excel\MelbeRix64.xll""")
                                )
                        { powerups_installed = true; }
                        else
                        {
                            if (curvalue.Length > keyname_prefix.Length)
                            {
                                curvalue_idpart = curvalue.Substring(keyname_prefix.Length, curvalue.Length - keyname_prefix.Length);
                                try
                                {
                                    // Suffixes that are not numbers, or that overflow a 16-bit
                                    // short, throw and are skipped. Negative suffixes never raise
                                    // last_key_id.
                                    key_id = Convert.ToInt16(curvalue_idpart);
                                    if (key_id > last_key_id)
                                    {
                                        last_key_id = key_id;
                                    }
                                }
                                catch
                                { // cannot convert to short, ignore
                                }
                            }
                            else
                            {
                                nonameopenkey_exists = true;
                            }
                        }
                    }
                }
                
            }

            if (rootKey != null)
            {
                rootKey.Close();
            }

            if (powerups_installed)
            {
                return @"INSTALLED";
            }
            else
            {
                if (nonameopenkey_exists)
                {
                    last_key_id++;
                    curkeyvalue_postfix = last_key_id.ToString();
                }
                return keyname_prefix + curkeyvalue_postfix;
            }

        }

        public void CreateOPENAddinKey(string regkeypath, string regkeyvaluename, string addinpath)
        {
            try
            {
                // If the key does not exist, OpenSubKey returns null and the resulting exception
                // is swallowed, so nothing is written. The key is never created here.
                RegistryKey rootKey = Registry.CurrentUser.OpenSubKey(regkeypath, true);
                rootKey.SetValue(regkeyvaluename, @"/R """ + addinpath + @"""");
                rootKey.Close();
            }
            catch
            {
            }
        }

        public void RemoveOPENAddinKeys(string regkeypath, string commandpath)
        {
            RegistryKey rootKey = Registry.CurrentUser.OpenSubKey(regkeypath, true);
            string keyname_prefix = "OPEN";

            if (rootKey == null)
            {
                return;
            }

            if (rootKey.ValueCount > 0)
            {

                // GetValueNames returns an array snapshot, so deleting values inside the loop does
                // not disturb the iteration.
                foreach (string curkeyname in rootKey.GetValueNames())
                {
                    if (curkeyname.StartsWith(keyname_prefix))
                    {
                        // Removal can leave gaps such as OPEN and OPEN2. GetNextOPENKeyName copes
                        // with this by using the highest suffix rather than counting values.
                        if (rootKey.GetValue(curkeyname).Equals(@"/R """ + commandpath + @""""))
                        {
                            try
                            {
                                rootKey.DeleteValue(curkeyname);
                            }
                            catch
                            {
                            }
                        }
                    }
                }

            }

            rootKey.Close();
        }

    }
}
