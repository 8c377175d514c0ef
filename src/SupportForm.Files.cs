/*
 * Moves a single file in either direction during a call. A file copied to the clipboard can be
 * offered to the other side, and an incoming offer can be accepted into a path the user chooses.
 * Offers, accepts and cancels become the one pending Command that KickPoll sends.
 * PrepareFilePacket builds the next outgoing chunk or reports the receive position, and UpdateFile
 * applies the FilePacket in each reply. The transfer, both streams, the temporary download path
 * and the staged chunk are shared state, reset together by EndFileStreams. RenderFiles derives
 * button visibility and status text from that state.
 */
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
        void InitializeFiles() {
            pasteFile.Click += delegate { ShareClipboardFile(); };
            saveFile.Click += delegate { ConfirmDownload(); };
            // Cancel is queued only while a transfer exists, and it carries just that transfer's
            // ID.
            cancelFile.Click += delegate { if (transfer != null) QueueFileAction("cancelFile", new FilePacket { ID = transfer.ID }); };
        }
        protected override bool ProcessCmdKey(ref Message message, Keys keys) {
            // Ctrl+V is taken over only when the clipboard holds a file drop list. Otherwise, or
            // when the clipboard throws ExternalException, the key goes on to normal handling.
            if (keys == (Keys.V | Keys.Control) && InCall && current.State != "request") {
                try { if (Clipboard.ContainsFileDropList()) { ShareClipboardFile(); return true; } }
                catch (ExternalException) {}
            }
            return base.ProcessCmdKey(ref message, keys);
        }
        void ShareClipboardFile() {
            bool hostInput = CanOperateHostUi;
            // Nothing happens while a dialog is already open, outside a call, during a call
            // request, while a command is pending, or while another transfer is offered or
            // running.
            if (Desktop.IsRemoteInput && !hostInput || fileDialogOpen || !InCall || current.State == "request" || pending != null || TransferActive()) return;
            fileDialogOpen = true;
            // Remote input is paused only when the host UI is not being operated. The finally
            // block restores the earlier value, not false, so a pause that was already on
            // survives.
            bool wasPaused = pauseRemoteInput; if (!hostInput) pauseRemoteInput = true;
            try {
                StringCollection paths = Clipboard.GetFileDropList();
                // Only one rooted local file is accepted. Paths starting with \\ are refused.
                if (paths.Count != 1 || !Path.IsPathRooted(paths[0]) || paths[0].StartsWith(@"\\", StringComparison.Ordinal) || !File.Exists(paths[0])) {
                    FileMessage("Dosya Gezgini’nden tek bir dosya kopyalayın."); return;
                }
                FileInfo info = new FileInfo(paths[0]);
                // MaxFileBytes is 10 MiB. The name limit counts UTF-8 bytes, not characters.
                if (info.Length > MaxFileBytes || Encoding.UTF8.GetByteCount(info.Name) > 200) {
                    FileMessage("Dosya en fazla 10 MB olmalı ve adı 200 baytı geçmemeli."); return;
                }
                string call = current.CallID;
                // The guard is null when the host operates the UI; a using over null simply
                // disposes nothing.
                using (Desktop.LocalActionGuard guard = hostInput ? null : new Desktop.LocalActionGuard())
                using (ConsentDialog confirm = new ConsentDialog("Panodaki dosyayı gönder", info.Name + " karşı tarafa teklif edilsin mi?"))
                    if (confirm.ShowDialog(this) != DialogResult.Yes) return;
                // The modal dialog lets the call or transfer state change, so the captured CallID
                // and the other conditions are checked again before opening the file.
                if (!InCall || current.CallID != call || pending != null || TransferActive() || (hostInput && !CanOperateHostUi)) return;
                // The length is checked again on the opened stream because the file may have grown
                // since FileInfo read it. FileShare.Read keeps writers out while the stream is
                // open.
                sending = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (sending.Length > MaxFileBytes) { EndFileStreams(); FileMessage("Dosya en fazla 10 MB olmalı."); return; }
                QueueFileAction("offerFile", new FilePacket { Name = info.Name, Size = sending.Length });
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ExternalException) {
                EndFileStreams(); FileMessage("Panodaki dosya okunamadı."); }
            finally { if (!hostInput) pauseRemoteInput = wasPaused; fileDialogOpen = false; }
        }
        void ConfirmDownload() {
            bool hostInput = CanOperateHostUi;
            // Only an incoming transfer still in the offered state can be accepted.
            if (Desktop.IsRemoteInput && !hostInput || fileDialogOpen || transfer == null || transfer.Outgoing || transfer.State != "offered" || pending != null) return;
            fileDialogOpen = true;
            // Path.GetFileName strips any directory part from the peer's name, so the dialog only
            // suggests a bare file name.
            string id = transfer.ID, name = Path.GetFileName(transfer.Name);
            bool wasPaused = pauseRemoteInput; if (!hostInput) pauseRemoteInput = true;
            try {
                using (Desktop.LocalActionGuard guard = hostInput ? null : new Desktop.LocalActionGuard())
                using (ConsentDialog confirm = new ConsentDialog("Gelen dosya", name + " dosyası kaydedilsin mi?"))
                    if (confirm.ShowDialog(this) != DialogResult.Yes) return;
                using (SaveFileDialog dialog = new SaveFileDialog { Title = "Gelen dosyayı kaydet", FileName = name, OverwritePrompt = true, AddExtension = false, CheckPathExists = true, RestoreDirectory = true }) {
                    // After the dialog closes, the transfer must still be the same ID, still
                    // offered, and no command may be pending.
                    if (dialog.ShowDialog(this) != DialogResult.OK || transfer == null || transfer.ID != id || transfer.State != "offered" || pending != null || (hostInput && !CanOperateHostUi)) return;
                    downloadPath = dialog.FileName;
                    overwriteDownload = File.Exists(downloadPath);
                    // The part file sits in the target's directory, so the later Move or Replace
                    // stays in one folder. CreateNew throws rather than overwrite an existing
                    // file.
                    temporaryDownload = Path.Combine(Path.GetDirectoryName(downloadPath), ".garlavex-" + Guid.NewGuid().ToString("N") + ".part");
                    receiving = new FileStream(temporaryDownload, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    QueueFileAction("acceptFile", new FilePacket { ID = id });
                }
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException) {
                EndFileStreams(); FileMessage("Kaydetme konumu açılamadı."); }
            finally { if (!hostInput) pauseRemoteInput = wasPaused; fileDialogOpen = false; }
        }
        void QueueFileAction(string action, FilePacket file) {
            // Only one command can wait at a time. A call made while one is pending is dropped
            // without notice.
            if (!InCall || pending != null) return;
            pending = new Command { Action = action, CallID = current.CallID, File = file }; KickPoll();
        }
        FilePacket PrepareFilePacket() {
            if (transfer == null || transfer.State != "transfer") return null;
            // For a download, the packet only reports how many bytes have been written, as the
            // offset.
            if (!transfer.Outgoing) return receiving == null ? null : new FilePacket { ID = transfer.ID, Offset = receiving.Position };
            if (sending == null || transfer.Offset >= transfer.Size) return null;
            // The chunk is read and Base64-encoded again only when the offset moves. Repeated
            // polls at the same offset resend the cached text.
            if (stagedOffset != transfer.Offset) {
                sending.Position = transfer.Offset; byte[] chunk = new byte[FileChunkBytes];
                // The read is capped at the bytes left, so the last chunk is short; for example,
                // Size 5000 at Offset 4096 reads at most 904 bytes.
                int read = sending.Read(chunk, 0, (int)Math.Min(chunk.Length, transfer.Size - transfer.Offset));
                // A zero read means the file shrank below the size that was offered.
                if (read == 0) throw new IOException("The shared file ended before the declared size.");
                stagedChunk = Convert.ToBase64String(chunk, 0, read); stagedOffset = transfer.Offset;
            }
            return new FilePacket { ID = transfer.ID, Offset = stagedOffset, Data = stagedChunk };
        }
        void UpdateFile(Reply reply, Command command) {
            FilePacket next = reply.File;
            // A reply to offerFile that does not show an outgoing offered transfer means the offer
            // failed, so the open file is closed.
            if (command != null && command.Action == "offerFile" && (next == null || !next.Outgoing || next.State != "offered")) { EndFileStreams(); FileMessage("Dosya teklifi gönderilemedi."); }
            if (next == null) return;
            // This is computed before transfer is replaced, so the completion and cancel messages
            // fire once per state change.
            bool changed = transfer == null || next.ID != transfer.ID || next.State != transfer.State;
            transfer = next;
            try {
                // A chunk is written only when its offset equals the current position, so a
                // repeated reply is not appended twice.
                if (!next.Outgoing && receiving != null && next.State == "transfer" && next.Offset == receiving.Position && !String.IsNullOrEmpty(next.Data)) {
                    byte[] chunk = Convert.FromBase64String(next.Data);
                    if (chunk.Length > FileChunkBytes || receiving.Position + chunk.Length > next.Size) throw new IOException("Unexpected download chunk.");
                    receiving.Write(chunk, 0, chunk.Length);
                }
                if (changed && next.State == "complete") {
                    if (receiving != null) {
                        // The byte count must match the declared size before the part file takes
                        // the target's place.
                        if (receiving.Position != next.Size) throw new IOException("File received with an incomplete size.");
                        receiving.Dispose(); receiving = null;
                        // Replace is used when the target existed at save time and still does;
                        // otherwise the part file is moved into place.
                        if (overwriteDownload && File.Exists(downloadPath)) File.Replace(temporaryDownload, downloadPath, null);
                        else File.Move(temporaryDownload, downloadPath);
                    }
                    // After the move the part file is gone; File.Delete in EndFileStreams does not
                    // throw for a missing file.
                    EndFileStreams(); FileMessage(next.Outgoing ? "Dosya gönderildi." : "Dosya kaydedildi.");
                } else if (changed && next.State == "cancelled") { EndFileStreams(); FileMessage("Dosya aktarımı iptal edildi."); }
                else if (changed || next.State == "transfer") Render(null);
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException) {
                EndFileStreams();
                // Cancel is sent unless the file already completed or another command is pending.
                if (next.State != "complete" && pending == null) QueueFileAction("cancelFile", new FilePacket { ID = next.ID });
                FileMessage("Dosya kaydedilemedi veya aktarım kesildi."); }
        }
        void EndFileStreams() {
            if (sending != null) { sending.Dispose(); sending = null; }
            if (receiving != null) { receiving.Dispose(); receiving = null; }
            // Delete failures are ignored so the rest of the reset still runs.
            if (temporaryDownload != null) { try { File.Delete(temporaryDownload); } catch (IOException) {} catch (UnauthorizedAccessException) {} temporaryDownload = null; }
            // An offset of -1 forces the next outgoing packet to read a fresh chunk.
            downloadPath = stagedChunk = null; stagedOffset = -1; overwriteDownload = false;
        }
        void ClearFile() { transfer = null; transferMessage = null; EndFileStreams(); }
        bool TransferActive() { return transfer != null && (transfer.State == "offered" || transfer.State == "transfer"); }
        /// <summary>
        /// The message stays for five seconds and outranks progress text in RenderFiles.
        /// </summary>
        void FileMessage(string text) { transferMessage = text; transferMessageUntil = DateTime.UtcNow.AddSeconds(5); Render(null); }
        string RenderFiles() {
            bool callActive = InCall && current.State != "request", active = TransferActive();
            pasteFile.Visible = callActive && !active; pasteFile.Enabled = pending == null;
            saveFile.Visible = callActive && transfer != null && !transfer.Outgoing && transfer.State == "offered";
            cancelFile.Visible = callActive && active; saveFile.Enabled = cancelFile.Enabled = pending == null;
            if (!callActive) return null;
            if (transferMessage != null && DateTime.UtcNow < transferMessageUntil) return transferMessage;
            if (!active) return null;
            // Size is rounded up to whole KB: 1025 bytes gives (1025+1023)/1024 = 2.
            if (transfer.State == "offered") return transfer.Outgoing ? "Dosya onayı bekleniyor." : transfer.Name + " · " + ((transfer.Size + 1023) / 1024) + " KB";
            // Integer percentage: Offset 512 of Size 2048 shows 25. An empty file shows 100
            // instead of dividing by zero.
            return "Dosya aktarılıyor · " + (transfer.Size == 0 ? "100" : (transfer.Offset * 100 / transfer.Size).ToString()) + "%";
        }
    }
}
