using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Management;
using Microsoft.Win32;

namespace JURA_KI_Entferner
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Order matters, because the not-found check in uninstallJuraKI reads only indexes 0 to 3.
        /// </summary>
        private String[] pathsToDelete = {@"C:\anonym",
                Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\JuraAI",
                Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\jura-ki",
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\JURA KI",
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\JaldeLia\Jura-KI",
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Turbo.net\Sandbox\Anonymer"};

        // Konstruktor
        public MainWindow()
        {
            InitializeComponent();
        }

        // Löscht die Ordner an den angegebenen Pfaden
        private void deleteDirectories(string[] paths)
        {
            // Iteriert über die Pfade und löscht die Ordner
            foreach (var path in paths)
            {
                if (Directory.Exists(path))
                {
                    // Recursive delete. It throws if a file is still in use, and the exception
                    // ends up in btnOK_Click.
                    Directory.Delete(path, true);
                }
            }
        }

        // Deinstalliert die JURA KI Software
        private void uninstallJuraKI()
        {
            // Öffnet den Registry Key zur Deinstallation
            RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
            // One Process object serves the whole loop. Every path through a matching entry
            // returns, so at most one product is uninstalled per run.
            Process processDelete = new Process();

            // Iteriert über alle Subkeys im Uninstall Key
            using (uninstallKey)
            foreach (var productID in uninstallKey.GetSubKeyNames())
            {
                RegistryKey subKey = uninstallKey.OpenSubKey(productID);

                // Convert.ToString turns a missing value into an empty string, so a subkey without
                // DisplayName never matches.
                string programName = Convert.ToString(subKey.GetValue("DisplayName"));
                string uninstallString = Convert.ToString(subKey.GetValue("UninstallString"));
                subKey.Close();

                // Überprüft, ob der Name "JURA KI" enthält
                if (programName.Contains("JURA KI"))
                {
                    // Extrahiere die ProductID. Without an opening brace the whole string is kept,
                    // and TryParse then rejects it.
                    string productid = uninstallString.Substring(Math.Max(uninstallString.IndexOf("{"), 0));

                    // Nur eine gültige ProductID wird an die Kommandozeile übergeben
                    int closingBrace = productid.IndexOf("}");
                    // Without a closing brace the whole remainder is kept, and TryParse then
                    // rejects it.
                    if (closingBrace >= 0)
                    {
                        // Cuts any text after the closing brace. An UninstallString of
                        // "MsiExec.exe /X{…}" leaves just "{…}".
                        productid = productid.Substring(0, closingBrace + 1);
                    }
                    Guid productGuid;
                    // Only a well-formed GUID reaches the cmd command line. An entry whose braces
                    // hold anything else is skipped, and the search goes on with the next subkey.
                    if (!Guid.TryParse(productid, out productGuid))
                    {
                        continue;
                    }
                    // Format "B" rebuilds the GUID with braces and lowercase hex, e.g.
                    // "{0a1b2c3d-0000-0000-0000-000000000000}".
                    productid = productGuid.ToString("B");

                    processDelete.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    processDelete.StartInfo.FileName = "cmd.exe";
                    // /C ends cmd when MsiExec finishes, so ExitCode is the exit code MsiExec
                    // hands back.
                    processDelete.StartInfo.Arguments = "/C MsiExec.exe /x " + productid;

                    processDelete.Start();
                    // Blocks the UI thread until the uninstall ends.
                    processDelete.WaitForExit();

                    int exitCode = processDelete.ExitCode;

                    // Überprüft den Exit-Code und zeigt entsprechende Nachricht oder löscht die Ordner
                    // 3010 is a success that asks for a restart, which restartPC offers.
                    if (exitCode != 0 && exitCode != 3010)
                    {
                        // Exit code 1602 returns without any dialog. Every other failure code
                        // shows the failure message.
                        if (exitCode != 1602)
                        {
                            // Zeigt Fehlermeldung an, wenn die Deinstallation fehlschlägt
                            MessageWindow deinstallationFailedMsg = new MessageWindow();
                            deinstallationFailedMsg.SetMessageAndTitle("Die Entfernung von JURA KI ist fehlgeschlagen. Versuchen Sie es später erneut." + Environment.NewLine + "ExitCode: " + exitCode);
                            deinstallationFailedMsg.SetHeightAndWidth(175, 350);
                            deinstallationFailedMsg.OkBtnMode();
                            deinstallationFailedMsg.ShowDialog();
                        }

                        // After a failed uninstall the folders are kept and no restart is offered.
                        return;
                    }
                    else
                    {
                        deleteDirectories(pathsToDelete);
                        restartPC();
                    }
                    return;
                }
            }
            // Überprüft, ob die JURA KI Ordner noch existieren, wenn nicht gab es keine Installation
            if (!Directory.Exists(pathsToDelete[0]) && !Directory.Exists(pathsToDelete[1]) && !Directory.Exists(pathsToDelete[2]) && !Directory.Exists(pathsToDelete[3]))
            {
                // Zeigt Fehlermeldung an, wenn jura ki nicht gefunden wurde
                MessageWindow noJuraKIFoundMsg = new MessageWindow();
                noJuraKIFoundMsg.SetMessageAndTitle("Die JURA KI Installation konnte nicht gefunden werden.");
                noJuraKIFoundMsg.SetHeightAndWidth(150, 375);
                noJuraKIFoundMsg.OkBtnMode();
                noJuraKIFoundMsg.ShowDialog();
            }
            else
            {
                // Löscht Ordner der JURA KI Software
                deleteDirectories(pathsToDelete);
                restartPC();
            }
        }

        // Überprüft, ob JURA KI ausgeführt wird und beendet die Prozesse, wenn ja
        private void checkActiveProcesses()
        {
            // Erhält aktive Prozesse mit dem Namen "anonymer", "anonymer.update" oder "anonymer.update2"
            var processNames = new[] { "anonymer", "anonymer.update", "anonymer.update2" };
            // Process names are given without ".exe".
            var processes = processNames.SelectMany(name => Process.GetProcessesByName(name)).ToArray();
            if (processes.Length != 0)
            {
                // Iteriert über die Prozesse und beendet sie
                foreach (Process p in processes)
                {
                    // An updater that was a child of "anonymer" has already been killed with it.
                    if (p.HasExited)
                    {
                        continue;
                    }
                    // Children of "anonymer" are collected and killed while the parent still runs.
                    // The parent is killed after them.
                    if (p.ProcessName == "anonymer")
                    {
                        // Erhält die Kindprozesse von "anonymer" und beendet sie
                        var childProcesses = GetChildProcesses(p);
                        foreach (var cp in childProcesses)
                        {
                            cp.Kill();
                            // Kill returns before the process has ended. Waiting lets HasExited above see it.
                            cp.WaitForExit();
                        }
                    }
                    p.Kill();
                }
            }
        }

        // Erhält die Kindprozesse eines angegebenen Prozesses
        private List<Process> GetChildProcesses(Process process)
        {
            List<Process> children = new List<Process>();

            // WMI query for every process whose parent is the given process.
            using (var searcher = new ManagementObjectSearcher($"select processid from win32_process where parentprocessid = {process.Id}"))
                foreach (var childProcess in searcher.Get())
                {
                    var id = childProcess.Properties["processid"].Value;

                    if (id != null)
                    {
                        // Throws if the child has exited between the query and this lookup. That
                        // exception also reaches the catch in btnOK_Click.
                        var child = Process.GetProcessById(Convert.ToInt32(id));

                        if (child != null)
                        {
                            children.Add(child);
                        }
                    }
                }

            return children;
        }

        // Fragt, ob der PC neu gestartet werden soll
        private void restartPC()
        {
            MessageWindow restartMsg = new MessageWindow();
            restartMsg.SetMessageAndTitle("JURA KI wurde erfolgreich entfernt.\n\nMöchten Sie den PC neu starten?");
            restartMsg.YesNoBtnMode();
            restartMsg.SetHeightAndWidth(150, 350);
            // Widens the text margins beyond the dialog's default.
            restartMsg.messageTextBlock.Margin = new Thickness(25, 12.5, 25, 12.5);
            // Only the Yes button yields true. No and closing the dialog both skip the restart.
            if (restartMsg.ShowDialog() == true)
            {
                // "/r /t 0" restarts at once with no delay.
                Process.Start("shutdown", "/r /t 0");
            }
        }

        // Event Handler für den OK-Button
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The main window is hidden first, so only the dialogs stay visible while the work
                // runs.
                hideMainWindow();
                // Processes are stopped before the uninstall and folder deletion so their files
                // are no longer held open.
                checkActiveProcesses();
                uninstallJuraKI();
            }
            catch (Exception ex)
            {
                // Zeigt Fehlermeldung an, wenn ein unbehandelter Ausnahmefehler auftritt
                MessageWindow errorMsg = new MessageWindow();
                errorMsg.SetMessageAndTitle("Die Entfernung von JURA KI ist fehlgeschlagen. Versuchen Sie es später erneut. \n" + ex.Message);
                errorMsg.SetHeightAndWidth(200, 400);
                errorMsg.OkBtnMode();
                errorMsg.ShowDialog();
            }
            // Runs in every outcome, success, failure or exception, and closes the main window.
            Close();
        }

        // Event Handler für den Abbrechen-Button
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // Blendet das MainWindow aus
        private void hideMainWindow()
        {
            mainWindow.Visibility = Visibility.Hidden;
            mainWindow.UpdateLayout();
        }
    }
    
    public partial class MessageWindow : Window
    {
        public MessageWindow()
        {
            InitializeComponent();
        }

        public void SetMessageAndTitle(string message, string title = "JURA KI Entferner")
        {
            Title = title;
            messageTextBlock.Text = message;
        }

        public void SetHeightAndWidth(int height, int width)
        {
            this.Height = height;
            this.Width = width;
        }

        public void OkBtnMode()
        {
            okBtn.Visibility = Visibility.Visible;
            yesBtn.Visibility = Visibility.Collapsed;
            noBtn.Visibility = Visibility.Collapsed;
            retryBtn.Visibility = Visibility.Collapsed;
            cancelBtn.Visibility = Visibility.Collapsed;
        }

        public void YesNoBtnMode()
        {
            okBtn.Visibility = Visibility.Collapsed;
            yesBtn.Visibility = Visibility.Visible;
            noBtn.Visibility = Visibility.Visible;
            retryBtn.Visibility = Visibility.Collapsed;
            cancelBtn.Visibility = Visibility.Collapsed;
        }

        public void RetryCancelBtnMode()
        {
            okBtn.Visibility = Visibility.Collapsed;
            yesBtn.Visibility = Visibility.Collapsed;
            noBtn.Visibility = Visibility.Collapsed;
            retryBtn.Visibility = Visibility.Visible;
            cancelBtn.Visibility = Visibility.Visible;
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            // OK, Yes and Retry set DialogResult to true. No and Cancel set it to false.
            this.DialogResult = true;
            this.Close();
        }

        private void yesBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void noBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void retryBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
