using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Microsoft.Web.WebView2.Core;

namespace Garlavex {
    sealed partial class SupportForm : Form {
        void RenderHome() {
            // The call screen appears only once the call has moved past the "request" state.
            bool callScreen = InCall && current.State != "request";
            bool signedIn = !String.IsNullOrEmpty(accountDisplay);
            home.Visible = !callScreen; screenViewport.Visible = callScreen;
            login.Visible = signup.Visible = slot == null && !InCall && !signedIn;
            accountName.Visible = signout.Visible = slot == null && !InCall && signedIn;
            // Account buttons are disabled while a command is pending.
            login.Enabled = signup.Enabled = signout.Enabled = current != null && pending == null;
            string display = current == null || String.IsNullOrEmpty(current.DisplayName) ? accountDisplay : current.DisplayName;
            accountName.Text = ShortAccount(display);
            // A team plan, when present, takes precedence over the account's own plan.
            string plan = team != null && !String.IsNullOrEmpty(team.Plan) ? team.Plan : (current == null ? null : current.Plan);
            // Any plan other than pro1, pro2 or pro3, including none, shows as "Normal".
            string planName = plan == "pro1" ? "Pro 1" : (plan == "pro2" ? "Pro 2" : (plan == "pro3" ? "Pro 3" : "Normal"));
            accountState.Text = signedIn ? "Hesap açık · " + display : "Misafir";
            packageBadge.Text = "Paket: " + planName; packageBadge.Visible = !InCall;
            // The team button appears only for a team with capacity, members or an owner.
            teamButton.Visible = slot == null && !InCall && signedIn && team != null && (team.Capacity > 0 || (team.Members != null && team.Members.Length > 0) || !String.IsNullOrEmpty(team.Owner));
            teamButton.Text = team != null && !String.IsNullOrEmpty(team.Owner) ? (team.Accepted ? "BT ekibim" : "Ekip daveti") : (team != null && team.Capacity > 0 ? "Alt kullanıcı ekle" : "Alt kullanıcılar");
            tooltip.SetToolTip(accountName, signedIn ? accountDisplay : "");
            RenderMaintenance(!InCall && current != null, callScreen);
            UpdateContactSelection();
        }
        /// <summary>
        /// Names longer than 14 characters become 12 characters plus an ellipsis. For example, a
        /// 16-character name shows its first 12 characters and "…".
        /// </summary>
        static string ShortAccount(string name) { return name.Length <= 14 ? name : name.Substring(0, 12) + "…"; }
        void InitializeFiles() {
            pasteFile.Click += delegate { ShareClipboardFile(); };
            saveFile.Click += delegate { ConfirmDownload(); };
            cancelFile.Click += delegate { if (transfer != null) QueueFileAction("cancelFile", new FilePacket { ID = transfer.ID }); };
        }
        protected override bool ProcessCmdKey(ref Message message, Keys keys) {
            // Ctrl+V is taken over only when the clipboard holds files; any other paste goes on to
            // the base handler. A busy clipboard throws ExternalException, which is ignored so the
            // key is still processed normally.
            if (keys == (Keys.V | Keys.Control) && InCall && current.State != "request") {
                try { if (Clipboard.ContainsFileDropList()) { ShareClipboardFile(); return true; } }
                catch (System.Runtime.InteropServices.ExternalException) {}
            }
            return base.ProcessCmdKey(ref message, keys);
        }
        void ShareClipboardFile() {
            bool hostInput = CanOperateHostUi;
            // && binds before ||, so remote input blocks this only when the host is not operating
            // the UI.
            if (Desktop.IsRemoteInput && !hostInput || fileDialogOpen || !InCall || current.State == "request" || pending != null || TransferActive()) return;
            fileDialogOpen = true;
            // Remote input is paused while dialogs are open unless the host is operating. The
            // finally block restores the earlier value, not false.
            bool wasPaused = pauseRemoteInput; if (!hostInput) pauseRemoteInput = true;
            try {
                StringCollection paths = Clipboard.GetFileDropList();
                // Only one existing local file with a rooted path is accepted. Paths starting with
                // \\ are refused.
                if (paths.Count != 1 || !Path.IsPathRooted(paths[0]) || paths[0].StartsWith(@"\\", StringComparison.Ordinal) || !File.Exists(paths[0])) {
                    FileMessage("Dosya Gezgini’nden tek bir dosya kopyalayın."); return;
                }
                FileInfo info = new FileInfo(paths[0]);
                // 10485760 bytes is 10 MiB. The name limit counts UTF-8 bytes, not characters.
                if (info.Length > 10485760L || Encoding.UTF8.GetByteCount(info.Name) > 200) {
                    FileMessage("Dosya en fazla 10 MB olmalı ve adı 200 baytı geçmemeli."); return;
                }
                string call = current.CallID;
                using (Desktop.LocalActionGuard guard = hostInput ? null : new Desktop.LocalActionGuard())
                using (ConsentDialog confirm = new ConsentDialog("Panodaki dosyayı gönder", info.Name + " karşı tarafa teklif edilsin mi?"))
                    if (confirm.ShowDialog(this) != DialogResult.Yes) return;
                // The consent dialog is modal, so the call, the pending command or the host's
                // control may have changed while it was open. Every precondition is checked again
                // against the call ID captured before it opened.
                if (!InCall || current.CallID != call || pending != null || TransferActive() || (hostInput && !CanOperateHostUi)) return;
                // The file is reopened with FileShare.Read, which blocks writers while it is sent.
                // Its length is checked again because it may have grown since the FileInfo check.
                sending = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (sending.Length > 10485760L) { EndFileStreams(); FileMessage("Dosya en fazla 10 MB olmalı."); return; }
                QueueFileAction("offerFile", new FilePacket { Name = info.Name, Size = sending.Length });
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Runtime.InteropServices.ExternalException) {
                EndFileStreams(); FileMessage("Panodaki dosya okunamadı."); }
            finally { if (!hostInput) pauseRemoteInput = wasPaused; fileDialogOpen = false; }
        }
        void ConfirmDownload() {
            bool hostInput = CanOperateHostUi;
            if (Desktop.IsRemoteInput && !hostInput || fileDialogOpen || transfer == null || transfer.Outgoing || transfer.State != "offered" || pending != null) return;
            fileDialogOpen = true;
            // Path.GetFileName drops any directory parts from the name the peer supplied.
            string id = transfer.ID, name = Path.GetFileName(transfer.Name);
            bool wasPaused = pauseRemoteInput; if (!hostInput) pauseRemoteInput = true;
            try {
                using (Desktop.LocalActionGuard guard = hostInput ? null : new Desktop.LocalActionGuard())
                using (ConsentDialog confirm = new ConsentDialog("Gelen dosya", name + " dosyası kaydedilsin mi?"))
                    if (confirm.ShowDialog(this) != DialogResult.Yes) return;
                using (SaveFileDialog dialog = new SaveFileDialog { Title = "Gelen dosyayı kaydet", FileName = name, OverwritePrompt = true, AddExtension = false, CheckPathExists = true, RestoreDirectory = true }) {
                    // The same re-check applies after the save dialog, using the transfer ID
                    // captured before either dialog opened.
                    if (dialog.ShowDialog(this) != DialogResult.OK || transfer == null || transfer.ID != id || transfer.State != "offered" || pending != null || (hostInput && !CanOperateHostUi)) return;
                    downloadPath = dialog.FileName;
                    overwriteDownload = File.Exists(downloadPath);
                    // The temporary file sits in the destination's own directory so the final Move
                    // or Replace stays on one volume. CreateNew throws rather than reuse an
                    // existing file, and the random name makes a clash unlikely.
                    temporaryDownload = Path.Combine(Path.GetDirectoryName(downloadPath), ".garlavex-" + Guid.NewGuid().ToString("N") + ".part");
                    receiving = new FileStream(temporaryDownload, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    QueueFileAction("acceptFile", new FilePacket { ID = id });
                }
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException) {
                EndFileStreams(); FileMessage("Kaydetme konumu açılamadı."); }
            finally { if (!hostInput) pauseRemoteInput = wasPaused; fileDialogOpen = false; }
        }
        void QueueFileAction(string action, FilePacket file) {
            if (!InCall || pending != null) return;
            // Only one command can wait at a time; a second request is dropped while one is
            // pending.
            pending = new Command { Action = action, CallID = current.CallID, File = file }; KickPoll();
        }
        FilePacket PrepareFilePacket() {
            if (transfer == null || transfer.State != "transfer") return null;
            // The receiving side reports its current write position, so the sender knows which
            // offset to send next.
            if (!transfer.Outgoing) return receiving == null ? null : new FilePacket { ID = transfer.ID, Offset = receiving.Position };
            if (sending == null || transfer.Offset >= transfer.Size) return null;
            // The encoded chunk is cached by offset, so a resend of the same offset reuses it
            // without reading the file again. EndFileStreams resets stagedOffset to -1, which
            // forces a read on the first packet.
            if (stagedOffset != transfer.Offset) {
                sending.Position = transfer.Offset; byte[] chunk = new byte[FileChunkBytes];
                // The read is capped by the bytes left before the declared size. For example, with
                // Size 1000 and Offset 900, at most 100 bytes are read even if the file has grown.
                int read = sending.Read(chunk, 0, (int)Math.Min(chunk.Length, transfer.Size - transfer.Offset));
                // A zero-byte read means the file shrank below the size that was offered. Without
                // this check the loop would keep sending empty chunks.
                if (read == 0) throw new IOException("The shared file ended before the declared size.");
                stagedChunk = Convert.ToBase64String(chunk, 0, read); stagedOffset = transfer.Offset;
            }
            return new FilePacket { ID = transfer.ID, Offset = stagedOffset, Data = stagedChunk };
        }
        void UpdateFile(Reply reply, Command command) {
            FilePacket next = reply.File;
            // If the reply to an offer does not show an outgoing offer in the "offered" state, the
            // stream opened for it is released here.
            if (command != null && command.Action == "offerFile" && (next == null || !next.Outgoing || next.State != "offered")) { EndFileStreams(); FileMessage("Dosya teklifi gönderilemedi."); }
            if (next == null) return;
            // Messages and the finishing steps run only when the transfer ID or state changes, so
            // a repeated "complete" or "cancelled" reply acts once.
            bool changed = transfer == null || next.ID != transfer.ID || next.State != transfer.State;
            transfer = next;
            try {
                // A chunk is written only when its offset equals the current stream position. A
                // repeated or out-of-order reply is then ignored instead of being appended twice.
                if (!next.Outgoing && receiving != null && next.State == "transfer" && next.Offset == receiving.Position && !String.IsNullOrEmpty(next.Data)) {
                    byte[] chunk = Convert.FromBase64String(next.Data);
                    // This rejects a chunk larger than one staged chunk, or one that would push
                    // the file past the size the peer declared.
                    if (chunk.Length > FileChunkBytes || receiving.Position + chunk.Length > next.Size) throw new IOException("Unexpected download chunk.");
                    receiving.Write(chunk, 0, chunk.Length);
                }
                if (changed && next.State == "complete") {
                    if (receiving != null) {
                        // The state can reach complete before every byte has landed. The size must
                        // match exactly before the temporary file replaces the target.
                        if (receiving.Position != next.Size) throw new IOException("File received with an incomplete size.");
                        receiving.Dispose(); receiving = null;
                        // File.Replace is used only when the chosen path existed at save time and
                        // still exists, because File.Move throws if the destination exists. If the
                        // old file vanished during the transfer, Move places the temporary file
                        // instead.
                        if (overwriteDownload && File.Exists(downloadPath)) File.Replace(temporaryDownload, downloadPath, null);
                        else File.Move(temporaryDownload, downloadPath);
                    }
                    EndFileStreams(); FileMessage(next.Outgoing ? "Dosya gönderildi." : "Dosya kaydedildi.");
                } else if (changed && next.State == "cancelled") { EndFileStreams(); FileMessage("Dosya aktarımı iptal edildi."); }
                else if (changed || next.State == "transfer") Render(null);
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException) {
                EndFileStreams();
                // A cancel is queued only when the transfer had not completed and no other command
                // is pending. QueueFileAction would drop it anyway while another command waits.
                if (next.State != "complete" && pending == null) QueueFileAction("cancelFile", new FilePacket { ID = next.ID });
                FileMessage("Dosya kaydedilemedi veya aktarım kesildi."); }
        }
        void EndFileStreams() {
            if (sending != null) { sending.Dispose(); sending = null; }
            if (receiving != null) { receiving.Dispose(); receiving = null; }
            if (temporaryDownload != null) { try { File.Delete(temporaryDownload); } catch (IOException) {} catch (UnauthorizedAccessException) {} temporaryDownload = null; }
            downloadPath = stagedChunk = null; stagedOffset = -1; overwriteDownload = false;
        }
        void ClearFile() { transfer = null; transferMessage = null; EndFileStreams(); }
        bool TransferActive() { return transfer != null && (transfer.State == "offered" || transfer.State == "transfer"); }
        void FileMessage(string text) { transferMessage = text; transferMessageUntil = DateTime.UtcNow.AddSeconds(5); Render(null); }
        string RenderFiles() {
            bool callActive = InCall && current.State != "request", active = TransferActive();
            pasteFile.Visible = callActive && !active; pasteFile.Enabled = pending == null;
            saveFile.Visible = callActive && transfer != null && !transfer.Outgoing && transfer.State == "offered";
            cancelFile.Visible = callActive && active; saveFile.Enabled = cancelFile.Enabled = pending == null;
            if (!callActive) return null;
            if (transferMessage != null && DateTime.UtcNow < transferMessageUntil) return transferMessage;
            if (!active) return null;
            // Sizes round up to whole KB: 1 byte shows 1 KB, 1024 shows 1 KB, and 1025 shows 2 KB.
            if (transfer.State == "offered") return transfer.Outgoing ? "Dosya onayı bekleniyor." : transfer.Name + " · " + ((transfer.Size + 1023) / 1024) + " KB";
            // A zero-size file shows 100% so there is no division by zero. For example, Offset 512
            // of Size 2048 gives 25%.
            return "Dosya aktarılıyor · " + (transfer.Size == 0 ? "100" : (transfer.Offset * 100 / transfer.Size).ToString()) + "%";
        }
        // MARK: Remote maintenance
        string MaintenancePath { get { return Path.Combine(DataPath, "maintenance.dat"); } }
        void InitializeMaintenance() {
            maintenanceButton.Click += async delegate { await EditMaintenance(); };
            maintenanceManage.Click += delegate { ManageMaintenance(); };
            if (api.IsLocal) return;
            try {
                if (!File.Exists(MaintenancePath)) return;
                // The file is decrypted with DPAPI for the current Windows user, so another user
                // or machine cannot read it.
                MaintenanceCredential[] restored = new JavaScriptSerializer().Deserialize<MaintenanceCredential[]>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(MaintenancePath), null, DataProtectionScope.CurrentUser)));
                // At most 32 rows are restored, and rows without a positive account ID or a
                // username are skipped. A duplicate account ID keeps the later row.
                foreach (MaintenanceCredential row in (restored ?? new MaintenanceCredential[0]).Take(32)) if (row != null && row.AccountId > 0 && !String.IsNullOrEmpty(row.Username)) maintenance[row.AccountId] = row;
            }
            catch (Exception ex) { if (!MaintenanceStorageError(ex)) throw; maintenance.Clear(); }
        }
        static bool MaintenanceStorageError(Exception e) { return e is IOException || e is UnauthorizedAccessException || e is CryptographicException || e is ArgumentException || e is InvalidOperationException || e is FormatException; }
        void SaveMaintenance() {
            if (api.IsLocal) return;
            Directory.CreateDirectory(DataPath);
            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(maintenance.Values.ToArray()));
            WriteLocal(MaintenancePath, ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
        }
        string MaintenancePublicKey() {
            if (maintenance.Count == 0) return "";
            // The key pair is created only once a credential exists and is reused for the life of
            // the form. With no credentials the key text is empty.
            if (maintenanceRSA == null) maintenanceRSA = new RSACng(2048);
            RSAParameters p = maintenanceRSA.ExportParameters(false);
            // The format is base64(modulus) + "." + base64(exponent), which SealMaintenance splits
            // apart.
            return Convert.ToBase64String(p.Modulus) + "." + Convert.ToBase64String(p.Exponent);
        }
        void PublishMaintenance(string message, string call = null, long accountId = 0, MaintenanceCredential prior = null) {
            // The previous credential travels with the publish command.
            pending = new Command { Action = "maintenancePublish", CallID = call, MaintenanceAccount = accountId, PreviousMaintenance = prior };
            SetAccountNotice(message, false); Render(message); KickPoll();
        }
        void ManageMaintenance() {
            if (Desktop.IsRemoteInput || pauseRemoteInput) return;
            bool idle = !InCall && pending == null && current != null;
            pauseRemoteInput = true;
            try {
                using (Desktop.LocalActionGuard guard = new Desktop.LocalActionGuard())
                using (MaintenanceGrantsDialog dialog = new MaintenanceGrantsDialog(maintenance.Values.OrderBy(row => row.Username).ToArray(), idle)) {
                    // The state is checked again after the dialog because a call or command may
                    // have started while it was open.
                    if (dialog.ShowDialog(this) != DialogResult.OK || InCall || pending != null || current == null) return;
                    MaintenanceCredential row = dialog.Selected;
                    if (row == null || !maintenance.Remove(row.AccountId)) return;
                    // If saving fails, the removed row is put back so memory and disk stay in
                    // step.
                    try { SaveMaintenance(); } catch (Exception e) { maintenance[row.AccountId] = row; if (!MaintenanceStorageError(e)) throw; SetAccountNotice("Bakım izni kaldırılamadı.", true); return; }
                    PublishMaintenance("Bakım izni kaldırıldı.");
                }
            } finally { pauseRemoteInput = false; }
        }
        void RequestMaintenance() {
            if (current == null || InCall || pending != null || token == null || String.IsNullOrEmpty(accountDisplay) || !current.MaintenanceSupported) return;
            Contact contact = SelectedContact(); string raw = contact == null ? remoteID.Text : contact.ID, id = NormalizePairing(raw);
            if (!ValidPairing(id)) { SetAccountNotice("Bakım isteği göndermek için karşı ID’yi girin.", true); return; }
            string expected = token;
            using (MaintenancePasswordDialog dialog = new MaintenancePasswordDialog("Bakım isteği gönder", FormatPairing(id), false)) {
                // A token change while the dialog was open means the account changed, so the
                // request is dropped.
                if (dialog.ShowDialog(this) != DialogResult.OK || token != expected || InCall || pending != null) return;
                pending = new Command { Action = "maintenanceInvite", ID = id, Password = dialog.Password };
                SetAccountNotice("Bakım isteği gönderiliyor…", false); Render("Bakım isteği gönderiliyor…"); KickPoll();
            }
        }
        internal static string SealMaintenance(string publicKey, string nonce, string password) {
            // The challenge must have exactly two key fields and a 32-character nonce.
            string[] fields = publicKey.Split('.'); if (fields.Length != 2 || nonce.Length != 32) throw new CryptographicException("Invalid maintenance challenge.");
            byte[] plain = Encoding.UTF8.GetBytes(nonce + ":" + password);
            try {
                using (RSACng key = new RSACng()) {
                    key.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(fields[0]), Exponent = Convert.FromBase64String(fields[1]) });
                    // Only 2048-bit keys are accepted, matching the size MaintenancePublicKey
                    // creates.
                    if (key.KeySize != 2048) throw new CryptographicException("Invalid maintenance key.");
                    return Convert.ToBase64String(key.Encrypt(plain, RSAEncryptionPadding.OaepSHA256));
                }
            } finally { Array.Clear(plain, 0, plain.Length); }
        }
        internal static bool CheckMaintenance(RSA rsa, MaintenanceCredential row, string nonce, string proof) {
            try {
                byte[] plain = rsa.Decrypt(Convert.FromBase64String(proof), RSAEncryptionPadding.OaepSHA256);
                try {
                    // The strict UTF-8 decoder throws on invalid bytes. That exception is an
                    // ArgumentException, so the check returns false.
                    string text = new UTF8Encoding(false, true).GetString(plain), prefix = nonce + ":";
                    // The password counts only when it follows this exact nonce, which ties the
                    // proof to one challenge.
                    return text.StartsWith(prefix, StringComparison.Ordinal) && row.Matches(text.Substring(prefix.Length));
                } finally { Array.Clear(plain, 0, plain.Length); }
            } catch (Exception e) { if (!MaintenanceStorageError(e)) throw; return false; }
        }
        void RenderMaintenance(bool ready, bool connected) {
            bool supported = current != null && current.MaintenanceSupported;
            bool hasOwn = supported && current.PeerAccountID != 0 && maintenance.ContainsKey(current.PeerAccountID);
            // The button is shown only to the host during a connected call with a known peer
            // account.
            maintenanceButton.Visible = supported && connected && current.IsHost && current.PeerAccountID != 0;
            maintenanceButton.Enabled = pending == null; maintenanceButton.Text = hasOwn ? "Bakım parolasını değiştir" : "Bakım parolası belirle";
            maintenanceManage.Visible = ready && maintenance.Count > 0; maintenanceManage.Enabled = pending == null;
        }

        // MARK: Updates and window chrome
        Control CreateVersionBar() {
            Panel bar = new Panel { Dock = DockStyle.Bottom, Height = 35, Padding = new Padding(7, 1, 12, 0), BackColor = Color.FromArgb(241, 245, 249) };
            FlowLayoutPanel info = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            LinkLabel website = new LinkLabel { AutoSize = true, Text = "desk.garlavex.com", Margin = new Padding(8, 8, 6, 0) };
            website.LinkClicked += delegate {
                // UseShellExecute hands the address to the default browser. The returned process
                // is disposed at once.
                try { System.Diagnostics.ProcessStartInfo open = new System.Diagnostics.ProcessStartInfo("https://desk.garlavex.com"); open.UseShellExecute = true; using (Process.Start(open)) {} }
                catch (System.ComponentModel.Win32Exception) { SetUpdateStatus("Web adresi açılamadı."); }
            };
            Font brandFont = new Font(Font, FontStyle.Bold);
            Label brand = new Label { Text = "GARLAVEX", Dock = DockStyle.Right, TextAlign = ContentAlignment.MiddleRight };
            Size brandSize = TextRenderer.MeasureText("GARLAVEX", brandFont); brand.Width = brandSize.Width + 12; brand.ForeColor = Color.FromArgb(8, 58, 102); brand.Font = brandFont;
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
        string RememberedLoginPath { get { return Path.Combine(DataPath, "remembered-login.dat"); } }
    }
}
