/*
 * Drives CustomInstallAction's installer dialog from a timer and checks that cancelling, or a
 * server that does not connect, ends Install with an InstallException; it also checks the output
 * of Cryptography.Encrypt and GetOSName.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CustomInstallAction.Tests
{
    public class DialogTests
    {
        /// <summary>
        /// Runs Install with installationType 1 and, once Form1 is open, fills its boxes and
        /// clicks the named button. Returns the installer, for Commit.
        /// </summary>
        internal static CustomInstallAction InstallWithDialog(IDictionary state, string installDir, string button, params string[] boxes)
        {
            var installer = new CustomInstallAction { Context = new InstallContext() };
            installer.Context.Parameters["INSTALLDIR"] = installDir;
            installer.Context.Parameters["installationType"] = "1";
            // A Windows Forms timer ticks on this thread's message loop, so its handler can run
            // only while Install pumps messages, for instance while it shows Form1.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.OfType<Form1>().FirstOrDefault();
                // Polls every 100 ms until a Form1 is open and visible; before that a tick does
                // nothing.
                if (form == null || !form.Visible)
                    return;
                timer.Stop();
                // boxes holds a control name and a value in turn. A trailing name without a value
                // is skipped, and a radio button is checked whatever its value.
                for (int i = 0; i + 1 < boxes.Length; i += 2)
                {
                    var control = form.Controls[boxes[i]];
                    if (control is RadioButton radio)
                        radio.Checked = true;
                    else
                        control.Text = boxes[i + 1];
                }
                ((Button)form.Controls[button]).PerformClick();
            };
            timer.Start();
            try
            {
                installer.Install(state);
            }
            finally
            {
                // Disposed even when Install throws, so no timer outlives the test and clicks on a
                // later test's dialog.
                timer.Dispose();
            }
            return installer;
        }

        [Fact]
        public void CancelInTheDialogCancelsInstallation()
        {
            var error = Assert.Throws<InstallException>(() =>
                InstallWithDialog(new Hashtable(), Path.GetTempPath(), "btnCancel"));
            Assert.Equal("Installation cancelled", error.Message);
        }

        [Fact]
        public void ServerThatDoesNotConnectCancelsInstallation()
        {
            var error = Assert.Throws<InstallException>(() =>
                InstallWithDialog(new Hashtable(), Path.GetTempPath(), "btnOK", "txtServerName", ""));
            Assert.Equal("Installation cancelled as the server not connected successfully", error.Message);
        }

        [Fact]
        public void EncryptIsTripleDesInEcbKeyedWithTheMd5OfTheKey()
        {
            // Computed apart from this code, with another TripleDES implementation.
            Assert.Equal("sZ0wvHboXFptr+MhYe4I1w==", Cryptographys.Cryptography.Encrypt("12/13/2026", "<encryption-key>"));
        }

        [Fact]
        public void GetOSNameIsUnknownOffWindows()
        {
            Assert.Equal("UNKNOWN", CustomInstallAction.GetOSName());
        }
    }
}
