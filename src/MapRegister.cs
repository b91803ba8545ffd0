/*
 * Registers map datasets by unpacking zip archives into a target folder and writing one registry
 * value per dataset under HKLM, mapping the name from mapdataset.xml to the folder path.
 * Deregistration deletes that folder and the value. Main either shows the interactive window or,
 * with more than one argument, parses CmdOptions and runs deregistration or import directly.
 * Import, registration and deregistration take a WinType, so the same logic reports through WPF or
 * Windows Forms message boxes, optionally owned by a window. A 32-bit process on 64-bit Windows
 * uses Wow6432Node paths, and lookups fall back to a second path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using System.Windows.Forms;
using System.Windows;
using Microsoft.Win32;
using CommandLine;
using WELNEVEL.SystemEx.Localization;
using Ionic.Zip;
using WELNEVEL.NAVIS.MapRegister.Properties;
using System.Security.Principal;
using System.Diagnostics;
using MessageBox = System.Windows.MessageBox;

namespace WELNEVEL.NAVIS.MapRegister
{
    public class MapRegister
    {
        private const string METADATA_FILE_NAME = "mapdataset.xml";

        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                // A single argument still opens the window; only two or more tokens switch to
                // command-line mode.
                if (args.Length > 1)
                {
                    //options
                    var options = CmdOptions.Instance;
                    var writer = new StringWriter();
                    var parser = new CommandLineParser();
                    // Parse errors go into writer and are shown together with the raw arguments;
                    // nothing is imported or removed in that case.
                    if (!parser.ParseArguments(args, options, writer))
                    {
                        MessageBox.Show(string.Format("Params:\n{0}\n\n{1}", string.Join(", ", args), writer.ToString()),
                            "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        // The comparison is exact and case-sensitive, so any other Action value,
                        // including the default "registration", leads to import.
                        if (options.Action.Equals(CmdOptions.DEREGISTRATION))
                        {
                            // Only the first positional item is deregistered, and a null owner
                            // makes the Forms dialogs unowned.
                            DeregisterDatasetForm(options.GetFirstItem(), null);
                        }
                        else
                        {
                            // This goes through the WPF path, which asks before creating a missing
                            // target folder.
                            ImportDatasets(options.TargetPath, options.Items);
                        }
                        
                    }


                }
                else
                {
                    //show window
                    MapRegisterWindow window = new MapRegisterWindow();
                    window.ShowDialog(); 
                }
            }
            catch (Exception e)
            {
                // Any exception from either path ends up here and is shown with its stack trace.
                ShowError(String.Format("{0} \n\n {1} \n\n Stacktrace:\n{2}", Resources.t_register_failed, e.Message, e.StackTrace));
            }
        }

        /// <summary>
        /// Chooses which toolkit's message box the shared helpers below use.
        /// </summary>
        internal enum WinType { wpf, form }

        /// <summary>
        /// Prefixes the message with the localized failure text. ownerWin is used only for wpf and
        /// ownerForm only for form.
        /// </summary>
        internal static void ShowErrorCommon(string message, WinType type, IWin32Window ownerForm, System.Windows.Window ownerWin = null)
        {
            var errorMessage = string.Format("{0} \n\n {1}", Resources.t_register_failed, message);
            var caption = Resources.t_title;

            // decide whether to show the WPF or legacy Forms dialog
            if (type == WinType.wpf)
            {
                if (ownerWin != null)
                    MessageBox.Show(ownerWin, errorMessage, caption, MessageBoxButton.OK, MessageBoxImage.Error);
                else
                    MessageBox.Show(errorMessage, caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (type == WinType.form)
            {
                if (ownerForm != null)
                    System.Windows.Forms.MessageBox.Show(ownerForm, errorMessage, caption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                else
                    System.Windows.Forms.MessageBox.Show(errorMessage, caption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        public static void ShowError(string message, System.Windows.Window ownerWin = null)
        {
            ShowErrorCommon(message, WinType.wpf, null, ownerWin);
        }

        internal static void ShowErrorForm(string message, System.Windows.Forms.IWin32Window ownerForm)
        {
            ShowErrorCommon(message, WinType.form, ownerForm);
        }

        /// <summary>
        /// Returns true only when the user answers Yes; No, or a type matching neither branch,
        /// returns false.
        /// </summary>
        internal static bool ShowQuestion(string message, string caption, WinType type, IWin32Window ownerForm, System.Windows.Window ownerWin = null)
        {
            bool result = false;

            // decide whether to show the WPF or legacy Forms dialog
            if (type == WinType.wpf)
            {
                MessageBoxResult rslt;
                
                if (ownerWin != null)
                    rslt = MessageBox.Show(ownerWin, message, caption, MessageBoxButton.YesNo, MessageBoxImage.Question);
                else
                    rslt = MessageBox.Show(message, caption, MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (rslt == MessageBoxResult.Yes)
                    result = true;
                else
                    result = false;
            }
            else if (type == WinType.form)
            {
                DialogResult rslt;
                if (ownerForm != null)
                    rslt = System.Windows.Forms.MessageBox.Show(ownerForm, message, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                else
                    rslt = System.Windows.Forms.MessageBox.Show(message, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                
                if (rslt == DialogResult.Yes)
                    result = true;
                else
                    result = false;
            }

            return result;
        }

        internal static void ShowInfo(string message, string caption, WinType type, IWin32Window ownerForm, System.Windows.Window ownerWin = null)
        {
            // decide whether to show the WPF or legacy Forms dialog
            if (type == WinType.wpf)
            {
                if (ownerWin != null)
                    MessageBox.Show(ownerWin, message, caption, MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (type == WinType.form)
            {
                if (ownerForm != null)
                    System.Windows.Forms.MessageBox.Show(ownerForm, message, caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                else
                    System.Windows.Forms.MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Returns false only when the user refuses to delete the folder, in which case both the
        /// folder and the registry value stay. An unregistered name, a missing key and success all
        /// return true. The folder is deleted before the registry value.
        /// </summary>
        public static bool DeregisterDatasetForm(string dataName, System.Windows.Forms.IWin32Window ownerForm)
        {
            //check existence
            string usedDataPath = string.Empty;
            if (!CheckRegistrationExists(dataName, out usedDataPath))
            {
                // The name is not registered, so there is nothing to remove; this still counts as
                // handled and returns true.
                ShowErrorCommon(string.Format(TH.Localise(TH.E_DS_NOT_REGISTERED), dataName), WinType.form, ownerForm);
                return true;
            }

            //delete folder
            if (Directory.Exists(usedDataPath))
            {
                // The folder is deleted recursively only after confirmation. If the folder no
                // longer exists, the registry value is still removed.
                var message = string.Format(TH.Localise(TH.C_FOLDER_DELETE), usedDataPath);
                var caption = TH.Localise(TH.T_WIN_TITLE);
                var rslt = ShowQuestion(message, caption, WinType.form, ownerForm);
                if (rslt)
                    Directory.Delete(usedDataPath, true);
                else
                    return false;
            }

            //delete registry entry
            RegistryKey hklm = Registry.LocalMachine;
            // The key is opened writable so that DeleteValue below can succeed.
            RegistryKey key = hklm.OpenSubKey(GetRegistrySubPath(), true);

            // fallback check for Win10 64bit, also when the value is not in the first key, as in
            // CheckRegistrationExists
            if (key == null || key.GetValue(dataName) == null)
            {
                // The second key is tried only for a 32-bit process on 64-bit Windows; otherwise
                // the first key, possibly null, is kept.
                if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                {
                    // The first key may be null, so it is closed with ?. before being replaced.
                    key?.Close();
                    key = hklm.OpenSubKey(GetAnotherRegistrySubPath(), true);
                }
            }

            // Neither key could be opened; the user is informed and the method returns true.
            if (key == null)
            {
                var message = string.Format("RegistryKey {0} does not exist", GetRegistrySubPath());
                var caption = TH.Localise(TH.T_WIN_TITLE);
                ShowInfo(message, caption, WinType.form, ownerForm);
                return true;
            }

            // Passing false means a missing value does not throw; the using block disposes the
            // key.
            using (key)
                key.DeleteValue(dataName, false);
            return true;
        }

        public static void ImportDatasetsPub(string destination, IEnumerable<string> zipFilenames)
        {
            ImportDatasets(destination, zipFilenames);
        }

        /// <summary>
        /// The WPF variant asks before creating a missing destination, while the Forms variant
        /// below creates it silently.
        /// </summary>
        public static void ImportDatasets(string destination, IEnumerable<string> zipFilenames, System.Windows.Window ownerWin = null)
        {
            ImportDatasetsCommon(destination, zipFilenames, WinType.wpf, null, true, ownerWin);
        }

        public static void ImportDatasetsForms(string destination, IEnumerable<string> zipFilenames, System.Windows.Forms.IWin32Window ownerWin)
        {
            ImportDatasetsCommon(destination, zipFilenames, WinType.form, ownerWin, false, null);
        }

        /// <summary>
        /// Each zip is handled independently. Every entry is validated and its top-level folders
        /// collected, overwrites are confirmed, and only then are the confirmed folders deleted,
        /// the archive extracted and each top-level folder registered. An error in one zip is
        /// reported and the loop goes on to the next.
        /// </summary>
        private static void ImportDatasetsCommon(string destination, IEnumerable<string> zipFilenames, WinType type, IWin32Window ownerForm, bool askCreateFolder, System.Windows.Window ownerWin)
        {
            if (!Directory.Exists(destination))
            {
                if (askCreateFolder)
                {
                    string message = string.Format(TH.Localise(TH.C_FOLDER_NOT_EXIST), destination);
                    string caption = TH.Localise(TH.T_WIN_TITLE);
                    var rslt = ShowQuestion(message, caption, type, ownerForm, ownerWin);
                    if (rslt)
                        Directory.CreateDirectory(destination);
                    else
                        return;
                }
                else
                {
                    Directory.CreateDirectory(destination);
                }
            }

            // Adding a trailing separator keeps the prefix test in IsInsideFolder from accepting a
            // sibling. For example "C:\DLSNG" becomes "C:\DLSNG\", so "C:\DLSNG2\x" does not
            // match.
            var destinationFullPath = Path.GetFullPath(destination);
            if (!destinationFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                destinationFullPath += Path.DirectorySeparatorChar;

            foreach (var zipFilename in zipFilenames)
            {
                // Both lists are created per zip, so folders and confirmations from one archive
                // never carry over to the next.
                List<string> datasetFolders = new List<string>();
                List<string> foldersToDelete = new List<string>();
                try
                {
                    using (ZipFile zip = ZipFile.Read(zipFilename))
                    {
                        bool skipZip = false;

                        //extract only first level folders
                        foreach (string filename in zip.EntryFileNames)
                        {
                            // Zip entry names use '/' as separator, and pathParts[0] is taken as
                            // the dataset folder name.
                            string[] pathParts = filename.Split('/');

                            // The zip is rejected at the first entry that lies at the top level
                            // (for example "a.xml" gives one part) or whose path or top folder
                            // resolves outside the destination (for example "../x/y"). This
                            // happens before anything is deleted or extracted. A directory entry
                            // "map/" splits into two parts and passes.
                            if (pathParts.Length <= 1
                                || !IsInsideFolder(destinationFullPath, Path.Combine(destination, filename))
                                || !IsInsideFolder(destinationFullPath, Path.Combine(destination, pathParts[0])))
                            {
                                ShowErrorCommon(string.Format(TH.Localise(TH.C_ZIP_WRONG), zipFilename), type, ownerForm, ownerWin);
                                skipZip = true;
                                break;
                            }
                            // Each top-level folder is checked once, on the first entry that names
                            // it.
                            if (!datasetFolders.Contains(pathParts[0]))
                            {
                                var datasetFolder = Path.Combine(destination, pathParts[0]);
                                if (Directory.Exists(datasetFolder))
                                {
                                    string message = string.Format(TH.Localise(TH.C_FOLDER_ALREADY_EXIST), pathParts[0]);
                                    string caption = TH.Localise(TH.T_WIN_TITLE);
                                    var rslt = ShowQuestion(message, caption, type, ownerForm, ownerWin);

                                    // Confirmed folders are only remembered here; deletion waits
                                    // until the whole archive has passed validation.
                                    if (rslt)
                                    {
                                        // Existing folders are deleted only once the whole zip
                                        // has passed the checks, right before extraction.
                                        foldersToDelete.Add(datasetFolder);
                                    }
                                    else
                                    {
                                        // Refusing to overwrite any one folder skips the whole
                                        // zip.
                                        skipZip = true;
                                        break;
                                    }
                                }
                                datasetFolders.Add(pathParts[0]);
                            }
                        }

                        // continue leaves the using block, so the zip is disposed before the next
                        // one is read.
                        if (skipZip)
                            continue;

                        foreach (var datasetFolder in foldersToDelete)
                        {
                            if (Directory.Exists(datasetFolder))
                                Directory.Delete(datasetFolder, true);
                        }

                        // Extraction happens only after every entry has passed and the confirmed
                        // folders are gone.
                        zip.ExtractAll(destination);

                        foreach (var dataName in datasetFolders)
                        {
                            // A folder that fails registration (missing metadata, unknown format,
                            // or a name registered at another path) is deleted again. Folders from
                            // the same zip that registered successfully stay.
                            if (!RegisterDataSetCommon(Path.Combine(destination, dataName), type, ownerForm, ownerWin))
                            {
                                Directory.Delete(Path.Combine(destination, dataName), true);
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    // Errors from reading, deleting, extracting or registering are shown with the
                    // exception message, and processing continues with the next zip.
                    var message = TH.Localise(TH.T_ERROR) + "\n" + e.Message;
                    ShowErrorCommon(message, type, ownerForm, ownerWin);
                    continue;
                }
            }

            return;
        }

        /// <summary>
        /// Returns true only for paths strictly below the base, compared ignoring case. With base
        /// "C:\DLSNG\", "C:\DLSNG\map" gives true, "C:\DLSNG" is shorter and gives false, and
        /// "C:\DLSNG\..\x" resolves to "C:\x" and gives false.
        /// </summary>
        private static bool IsInsideFolder(string baseFullPath, string path)
        {
            var fullPath = Path.GetFullPath(path);
            return fullPath.Length > baseFullPath.Length
                && fullPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase);
        }

        private static bool RegisterDataSet(string dataPath, System.Windows.Window ownerWin = null) { return RegisterDataSetCommon(dataPath, WinType.wpf, null, ownerWin); }

        /// <summary>
        /// Reads the dataset name from MapDataSetMetadata/Name in mapdataset.xml and stores name →
        /// dataPath in the registry. Returns false for a missing folder, file or element, or for a
        /// name registered at another path. Returns true when the name is newly registered or
        /// already registered at this same path.
        /// </summary>
        private static bool RegisterDataSetCommon(string dataPath, WinType type, IWin32Window ownerForm, System.Windows.Window ownerWin = null)
        {
            if (!Directory.Exists(dataPath))
            {
                ShowErrorCommon(string.Format(Resources.t_dir_not_exists, dataPath), type, ownerForm, ownerWin);
                return false;
            }

            var metadataPath = Path.Combine(dataPath, METADATA_FILE_NAME);
            if (!File.Exists(metadataPath))
            {
                ShowErrorCommon(string.Format(Resources.t_metadata_not_exists, metadataPath), type, ownerForm, ownerWin);
                return false;
            }

            XDocument doc;
            // DTDs are ignored and no resolver is set, so references in the metadata file are not
            // followed while loading.
            using (var reader = XmlReader.Create(metadataPath, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                doc = XDocument.Load(reader);
            var mapdsMetadata = doc.Element("MapDataSetMetadata");
            if (mapdsMetadata == null)
            {
                ShowErrorCommon(string.Format(Resources.t_metadata_unknown_format, metadataPath), type, ownerForm, ownerWin);
                return false;
            }
            var nameElement = mapdsMetadata.Element("Name");
            if (nameElement == null)
            {
                ShowErrorCommon(string.Format(Resources.t_metadata_unknown_format, metadataPath), type, ownerForm, ownerWin);
                return false;
            }

            var dataName = nameElement.Value;

            string usedDataPath;
            if (CheckRegistrationExists(dataName, out usedDataPath))
            {
                // This is an exact string comparison, so the same folder spelled differently
                // (case, trailing separator) counts as a different path.
                if (dataPath == usedDataPath)
                    return true;
                else
                {
                    ShowErrorCommon(string.Format(TH.Localise(TH.E_DS_REGISTERED), usedDataPath), type, ownerForm, ownerWin);
                    return false;
                }
            }

            // Registry.SetValue creates the key if it is missing and stores dataPath as a string
            // value.
            Registry.SetValue(GetRegistryPath(), dataName, dataPath);

            var message = string.Format(Resources.t_register_success, dataName, dataPath);
            var caption = Resources.t_title;
            ShowInfo(message, caption, type, ownerForm, ownerWin);

            return true;
        }

        /// <summary>
        /// Returns true if the value exists at the main path or, for a 32-bit process on 64-bit
        /// Windows, at the fallback path. usedDataPath is the value as a string, or null if it is
        /// not a string even though true is returned.
        /// </summary>
        public static bool CheckRegistrationExists(string name, out string usedDataPath)
        {
            object value = Registry.GetValue(GetRegistryPath(), name, null);

            // fallback check for Win10 64bit
            if (value == null)
            {
                if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                {
                    value = Registry.GetValue(GetAnotherRegistryPath(), name, null);
                }
            }

            usedDataPath = value as string;

            if (value == null)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Returns the full path for Registry.GetValue/SetValue; the Wow6432Node path is used for a
        /// 32-bit process on 64-bit Windows.
        /// </summary>
        private static string GetRegistryPath()
        {
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                return @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\WelneVel\Navis\DataSets";
            }
            else
            {
                return @"HKEY_LOCAL_MACHINE\SOFTWARE\WelneVel\Navis\DataSets";
            }
        }

        /// <summary>
        /// Used only as the fallback in the 32-bit-on-64-bit case, and the caller reads it only in
        /// that case.
        /// </summary>
        private static string GetAnotherRegistryPath()
        {
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                return @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Wow6432Node\WelneVel\Navis\DataSets";
            }
            else
            {
                return @"";
            }
        }

        /// <summary>
        /// Path relative to HKLM for OpenSubKey, matching GetRegistryPath branch for branch.
        /// </summary>
        public static string GetRegistrySubPath()
        {
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                return @"SOFTWARE\Wow6432Node\WelneVel\Navis\DataSets";
            }
            else
            {
                return @"SOFTWARE\WelneVel\Navis\DataSets";
            }
        }

        /// <summary>
        /// Returns null outside the 32-bit-on-64-bit case; the caller opens it only in that case.
        /// </summary>
        public static string GetAnotherRegistrySubPath()
        {
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                return @"SOFTWARE\Wow6432Node\Wow6432Node\WelneVel\Navis\DataSets";
            }
            else
            {
                return null;
            }
        }

    }
}
