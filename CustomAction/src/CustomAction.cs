using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Data;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace CustomAction
{
    [RunInstaller(true)]
    public class CustomAction : System.Configuration.Install.Installer
    {
        const string MY = "MY";
        const string OTHERS = "AddressBook";

        const uint PKCS_7_ASN_ENCODING = 0x00010000;
        const uint X509_ASN_ENCODING = 0x00000001;
        static uint MY_ENCODING_TYPE = (PKCS_7_ASN_ENCODING | X509_ASN_ENCODING);

        static string lpszCertSubject = "Norroro Corporation";
        const uint CERT_FIND_SUBJECT_STR = 0x00080007;

        [System.Runtime.InteropServices.DllImport("User32.dll")]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            DetectOutlookOpening();

            ProcessStartInfo processStartInfo = null;

            string programfilesdir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
            // The presence of this uninstaller marks an older version; Cancel aborts the whole
            // install by throwing InstallException.
            if (File.Exists(programfilesdir + @"\Norroro\NorroroInside\Outlook\Uninstall" + @"\unins000.exe"))
            {
                if (ShowMessageBox("Setup has detected previous Microsoft Outlook Extenstion version, setup will uninstall it  automatically.", "Information", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.Cancel)
                {
                    throw new InstallException("Setup will exit because previous Microsoft Outlook Extenstion version still exist.");
                }
                processStartInfo = new ProcessStartInfo(
                    programfilesdir + @"\Norroro\NorroroInside\Outlook\Uninstall" + @"\unins000.exe",
                    "/SILENT"
                );
                processStartInfo.CreateNoWindow = false;
                using (Process process = new Process())
                {
                    process.StartInfo = processStartInfo;
                    process.Start();
                    // Blocks until the older version is removed, so its files are gone before the new
                    // ones are installed.
                    process.WaitForExit();
                }
            }

            IntPtr pCertStore = IntPtr.Zero;
            IntPtr pCertContext = IntPtr.Zero;
            pCertStore = WinCapi.CertOpenSystemStore(IntPtr.Zero, OTHERS);
            if (pCertStore != IntPtr.Zero)
            {
                // Encoding combines PKCS_7_ASN_ENCODING and X509_ASN_ENCODING (0x00010000 |
                // 0x00000001 = 0x00010001); the subject string is matched against the AddressBook
                // store only.
                pCertContext = WinCapi.CertFindCertificateInStore(pCertStore, MY_ENCODING_TYPE,
                    0, CERT_FIND_SUBJECT_STR, lpszCertSubject, IntPtr.Zero);

                // A zero context means no matching certificate was found, so the certificate file
                // passed as the "spcfile" parameter is added through rundll32.
                if (pCertContext == IntPtr.Zero)
                {
                    ShowMessageBox("The Norroro Certificate will be installed, click OK to continue.",
                        "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    processStartInfo = new ProcessStartInfo(
                        System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + @"\rundll32.exe",
                        "cryptext.dll,CryptExtAddSPC " + Context.Parameters["spcfile"]
                    );
                    processStartInfo.CreateNoWindow = false;
                    using (Process process = new Process())
                    {
                        process.StartInfo = processStartInfo;
                        process.Start();

                        // Waiting keeps the certificate step finished before base.Install runs.
                        process.WaitForExit();
                    }
                }
            }
            // Release the context before closing the store that owns it.
            if (pCertContext != IntPtr.Zero)
            {
                WinCapi.CertFreeCertificateContext(pCertContext);
            }
            if (pCertStore != IntPtr.Zero)
            {
                WinCapi.CertCloseStore(pCertStore, 0);
            }

            base.Install(stateSaver);
        }

        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);
        }

        public override void Rollback(System.Collections.IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            try
            {
                DetectOutlookOpening();

                string programfilesdir = System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.ProgramFiles);
                // Reads TEMP from ControlSet001; a missing key or value throws here and is turned
                // into an InstallException below, which stops the uninstall.
                string tempDir;
                using (RegistryKey environment = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\ControlSet001\Control\Session Manager\Environment", true))
                {
                    tempDir = environment.GetValue("TEMP").ToString();
                }
                // An empty value falls back to a fixed Windows temp folder.
                if (tempDir == "")
                {
                    tempDir = "C:\\WINDOWS\\Temp";
                }
                // The notice program is copied out of the install folder, presumably so it can
                // keep running after that folder is removed; an existing copy is overwritten.
                File.Copy(programfilesdir + @"\Norroro Corporation\Norroro MS Outlook Extension"
                    + @"\alertdialog.exe", tempDir + @"\alertdialog.exe", true);
                if (File.Exists(tempDir + @"\alertdialog.exe"))
                {
                    ProcessStartInfo processStartInfo = null;
                    processStartInfo = new ProcessStartInfo(tempDir + @"\alertdialog.exe");
                    processStartInfo.CreateNoWindow = false;
                    using (Process process = new Process())
                    {
                        process.StartInfo = processStartInfo;
                        // Not waited on, so the uninstall continues while the notice runs.
                        process.Start();
                    }
                }
            }
            catch (Exception e)
            {
                throw new InstallException(e.Message);
            }

            // Only reached when every step above succeeded.
            base.Uninstall(savedState);
        }

        /// <summary>
        /// Loops until no window of the Outlook main class is found; Retry checks again and Cancel
        /// throws, aborting the operation.
        /// </summary>
        private void DetectOutlookOpening()
        {
            IntPtr ptr = new IntPtr(0);
            DialogResult dialogResult = DialogResult.OK;
            do
            {
                ptr = FindWindow("rctrl_renwnd32", null);
                if (ptr.Equals(IntPtr.Zero))
                {
                    break;
                }

                dialogResult = ShowMessageBox(
                    "Setup has detected that Microsoft Outlook is open." +
                    "Please close Microsoft Outlook and click Retry.",
                    "Error", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
                if (dialogResult == DialogResult.Cancel)
                {
                    throw new InstallException("Setup will exit because Microsoft Outlook is still open.");
                }
            }
            while (dialogResult == DialogResult.Retry);
        }

        /// <summary>
        /// A hidden top-most owner form is shown, focused and hidden first so the message box comes
        /// up in front of the installer window instead of behind it.
        /// </summary>
        private DialogResult ShowMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            Form form = new Form();
            form.Text = caption;
            form.Height = 0;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.Show();
            form.Focus();
            form.Hide();
            form.TopMost = true;
            DialogResult dialogResult = MessageBox.Show(form, text, caption, buttons, icon);
            form.Close();

            return dialogResult;
        }
    }
}
