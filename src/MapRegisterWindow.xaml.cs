/*
 * Dialog where the user picks zip files and a target folder and starts the import. Choices are
 * kept in the two dialogs and mirrored into the shared CmdOptions instance. The import runs on a
 * BackgroundWorker: an administrator imports in-process through MapRegister on the UI thread,
 * while other users get this executable started again with the "runas" verb and the options
 * serialized as arguments, which Main handles in command-line mode. A busy indicator is shown
 * meanwhile, and the window closes only when no exception occurred.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using WELNEVEL.SystemEx.Localization;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.Security;

namespace WELNEVEL.NAVIS.MapRegister
{
    /// <summary>
    /// Interaction logic for MapRegisterWindow.xaml
    /// </summary>
    public partial class MapRegisterWindow : Window
    {
        private OpenFileDialog _zipDialog = new OpenFileDialog();
        private FolderBrowserDialog _targetDialog = new FolderBrowserDialog();

        public MapRegisterWindow()
        {
            InitializeComponent();

            // A new FolderBrowserDialog has no selection, so the initial target is the CmdOptions
            // value, C:\DLSNG unless it was changed, and the text box shows it.
            if (string.IsNullOrWhiteSpace(_targetDialog.SelectedPath))
            {
                _targetDialog.SelectedPath = CmdOptions.Instance.TargetPath;
                targetTxb.Text = _targetDialog.SelectedPath;
            }
        }

        private void importBtn_Click(object sender, RoutedEventArgs e)
        {
            var result = false;
            var bw = new BackgroundWorker();
            bw.DoWork += delegate(object o, DoWorkEventArgs ea)
            {
                try
                {
                    // This membership test decides between importing here and relaunching with
                    // elevation.
                    var hasAdministrativeRight = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                    if (hasAdministrativeRight)
                    {
                        // Dispatcher.Invoke runs the import on the UI thread, since it shows WPF
                        // dialogs owned by this window; the worker blocks until it returns.
                        Dispatcher.Invoke(
                            new Action(() => 
                                MapRegister.ImportDatasets(_targetDialog.SelectedPath, _zipDialog.FileNames, this)));
                    }
                    else
                    {
                        // The shared options are updated so ToString yields the current choices;
                        // Action keeps its current value, "registration" by default.
                        CmdOptions.Instance.Items = _zipDialog.FileNames;
                        CmdOptions.Instance.TargetPath = _targetDialog.SelectedPath;
                        using (Process proc = new Process())
                        {
                            proc.EnableRaisingEvents = false;
                            proc.StartInfo.RedirectStandardError = false;
                            proc.StartInfo.RedirectStandardOutput = false;
                            proc.StartInfo.UseShellExecute = true;
                            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            proc.StartInfo.CreateNoWindow = true;
                            // Resolves the file path of this executable so it can be started
                            // again.
                            proc.StartInfo.FileName = new Uri(Assembly.GetExecutingAssembly().EscapedCodeBase).LocalPath;
                            proc.StartInfo.Arguments = CmdOptions.Instance.ToString();
                            // The runas verb requires UseShellExecute; if the user declines
                            // elevation, Start throws and the catch below reports it.
                            proc.StartInfo.Verb = "runas";
                            proc.Start();
                            // Waiting keeps the busy indicator up until the other instance exits;
                            // its exit code is not read.
                            proc.WaitForExit();
                        }
                    }

                    // True means no exception was raised, not that every zip was imported.
                    result = true;
                }
                catch (Exception ex)
                {
                    MapRegister.ShowError(ex.Message);
                }
            };
            // The worker was started from the UI thread, so this handler runs there and may touch
            // controls.
            bw.RunWorkerCompleted += delegate(object o, RunWorkerCompletedEventArgs ea)
            {
                busyIndicator.IsBusy = false;

                if (result)
                    Close();
            };

            busyIndicator.IsBusy = true;
            bw.RunWorkerAsync();
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void selectZipFiles_Click(object sender, RoutedEventArgs e)
        {
            // Multiselect lets several archives be imported in one run; the filter text comes from
            // localized resources.
            _zipDialog.Multiselect = true;
            _zipDialog.Filter = TH.Localise(TH.ZIP_FILE_FILTER);

            if (_zipDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            // The text box shows the chosen files joined with ';'.
            CmdOptions.Instance.Items = _zipDialog.FileNames;
            sourcesTxb.Text = string.Join(";", _zipDialog.FileNames);
        }

        private void selectTarget_Click(object sender, RoutedEventArgs e)
        {
            _targetDialog.ShowNewFolderButton = true;

            if (_targetDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            CmdOptions.Instance.TargetPath = _targetDialog.SelectedPath;
            targetTxb.Text = _targetDialog.SelectedPath;
        }
    }
}
