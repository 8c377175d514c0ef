using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace Garlavex {
    sealed partial class SupportForm : Form {
        Control CreateVersionBar() {
            Panel bar = new Panel { Dock = DockStyle.Bottom, Height = 35, Padding = new Padding(7, 1, 12, 0), BackColor = Color.FromArgb(241, 245, 249) };
            FlowLayoutPanel info = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            LinkLabel website = new LinkLabel { AutoSize = true, Text = "desk.garlavex.com", Margin = new Padding(8, 8, 6, 0) };
            website.LinkClicked += delegate {
                // UseShellExecute hands the address to the default browser. The returned process
                // is disposed at once.
                try { using (Process.Start(new ProcessStartInfo("https://desk.garlavex.com") { UseShellExecute = true })) {} }
                catch (Win32Exception) { SetUpdateStatus("Web adresi açılamadı."); }
            };
            Font brandFont = new Font(Font, FontStyle.Bold);
            Label brand = new Label { Text = "GARLAVEX", Dock = DockStyle.Right, TextAlign = ContentAlignment.MiddleRight };
            brand.Width = TextRenderer.MeasureText("GARLAVEX", brandFont).Width + 12; brand.ForeColor = Color.FromArgb(8, 58, 102); brand.Font = brandFont;
            // The bold font is created here, so it is released together with the bar.
            bar.Disposed += delegate { brandFont.Dispose(); };
            updateButton.Visible = false; showUpdateFile.Visible = false;
            updateButton.Click += async delegate { await InstallUpdate(); };
            showUpdateFile.Click += delegate { try { using (Process.Start("explorer.exe", "/select,\"" + verifiedUpdatePath + "\"")) {} } catch (Win32Exception ex) { SetUpdateStatus("Dosya Gezgini açılamadı. Windows kodu: " + ex.NativeErrorCode); } };
            info.Controls.AddRange(new Control[] { LabelFor("Sürüm " + installedVersion.ToString(3)), website, updateButton, showUpdateFile, updateStatus });
            bar.Controls.Add(info); bar.Controls.Add(brand); return bar;
        }
        /// <summary>
        /// Redirects and default Windows credentials are turned off, and each request times out
        /// after 30 seconds.
        /// </summary>
        static HttpClient UpdateClient() { HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseDefaultCredentials = false }); client.Timeout = TimeSpan.FromSeconds(30); return client; }
        bool CanInstallUpdate() { return !InCall && pending == null && !openingConnection && !additionalWindows.Exists(window => window.InCall || window.pending != null); }
        void RenderUpdate() {
            updateButton.Visible = availableUpdate != null;
            updateButton.Enabled = CanInstallUpdate() && !updating;
            showUpdateFile.Visible = verifiedUpdatePath != null;
            showUpdateFile.Enabled = !InCall && pending == null && !updating;
        }
        void SetUpdateStatus(string message) { updateStatus.Text = message; tooltip.SetToolTip(updateStatus, message); }
        internal static void MarkInternetDownload(string path) {
            // This writes the Zone.Identifier alternate stream with ZoneId=3, the Internet zone,
            // so Windows treats the file as downloaded. Share mode 0 blocks other access while it
            // is written, and 0x80 is the normal file attribute.
            using (SafeFileHandle handle = CreateFileW(path + ":Zone.Identifier", FileGenericWrite, 0, IntPtr.Zero, CreateAlways, 0x00000080, IntPtr.Zero)) {
                if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
                using (FileStream stream = new FileStream(handle, FileAccess.Write)) {
                    byte[] value = Encoding.ASCII.GetBytes("[ZoneTransfer]\r\nZoneId=3\r\n");
                    stream.Write(value, 0, value.Length);
                }
            }
        }
    }
}
