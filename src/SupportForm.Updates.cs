/*
 * Covers maintenance-proof checks, update discovery and installation, and opening extra connection
 * windows for SupportForm. CheckForUpdatesAsync polls a small JSON manifest and keeps a newer one
 * in availableUpdate. InstallUpdate then downloads that package into a fresh folder, verifies its
 * size, SHA-256 and assembly version, and hands it to PortableUpdate before exiting. Because form
 * state can change during each await, every continuation rechecks closing, IsDisposed or token
 * snapshots before acting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Garlavex {
    internal sealed partial class SupportForm : Form {
        async Task<bool> VerifyMaintenanceAsync(Reply reply) {
            MaintenanceCredential row, latest;
            // Verification needs a loaded key, a positive peer ID with a stored credential, and a
            // non-empty proof and nonce; otherwise it fails without any work.
            if (maintenanceRSA == null || reply.PeerAccountID < 1 || !maintenance.TryGetValue(reply.PeerAccountID, out row) ||
                string.IsNullOrEmpty(reply.MaintenanceProof) || string.IsNullOrEmpty(reply.MaintenanceNonce)) return false;
            // The key and row are captured so CheckMaintenance runs off the UI thread on fixed
            // inputs.
            var rsa = maintenanceRSA; bool ok = await Task.Run(() => CheckMaintenance(rsa, row, reply.MaintenanceNonce, reply.MaintenanceProof));
            // The stored credential must still be the same object after the await, so a credential
            // replaced or removed during the check makes the result false.
            return ok && maintenance.TryGetValue(reply.PeerAccountID, out latest) && ReferenceEquals(latest, row);
        }

        /// <summary>
        /// Lets event handlers start the install without awaiting it.
        /// </summary>
        async void StartInstallUpdate() { await InstallUpdate(); }

        async Task CheckForUpdatesAsync() {
            if (api.IsLocal || closing || updating || InCall || DateTime.UtcNow < nextUpdateCheck) return;
            // The next check is pushed back five minutes before the request, so failures still
            // back off; a successful check extends this to one hour.
            nextUpdateCheck = DateTime.UtcNow.AddMinutes(5);
            try { using (var client = UpdateClient())
                { using (var request = new HttpRequestMessage(HttpMethod.Get, UpdateRoot + "latest.json")) {
                    // A 4096-byte buffer limit makes an oversized manifest fail as an exception
                    // that is swallowed below.
                    client.MaxResponseContentBufferSize = 4096;
                    request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                    using (var response = await client.SendAsync(request)) {
                        if (closing || IsDisposed || !response.IsSuccessStatusCode) return;
                        string json = await response.Content.ReadAsStringAsync(); if (closing || IsDisposed) return;
                        var serializer = new JavaScriptSerializer { MaxJsonLength = 4096 };
                        UpdateManifest manifest = serializer.Deserialize<UpdateManifest>(json);
                        // A manifest that is missing or not newer clears availableUpdate.
                        availableUpdate = manifest != null && manifest.IsNewerThan(installedVersion) ? manifest : null;
                        // The status text is left alone while a verified package is already
                        // waiting to install.
                        if (verifiedUpdatePath == null) SetUpdateStatus(availableUpdate == null ? "" : availableUpdate.Version + " hazır");
                        nextUpdateCheck = DateTime.UtcNow.AddHours(1); RenderUpdate(); } } } }
            catch (HttpRequestException) { } catch (TaskCanceledException) { } catch (ArgumentException) { } catch (InvalidOperationException) { }
        }

        async Task InstallUpdate() {
            UpdateManifest manifest = availableUpdate;
            if (manifest == null || updating || !CanInstallUpdate()) return;
            updating = true; SetUpdateStatus("Güncelleme indiriliyor…"); RenderUpdate();
            // failure is advanced before each stage so the catch reports where things stopped.
            // keep decides whether the finally block deletes the download folder.
            string folder = null, package = null; bool keep = false; string failure = "Güncelleme klasörü oluşturulamadı.";
            try {
                folder = Path.Combine(DataPath, "updates", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
                package = Path.Combine(folder, manifest.FileName);
                using (var client = UpdateClient())
                { using (var request = new HttpRequestMessage(HttpMethod.Get, UpdateRoot + Uri.EscapeDataString(manifest.FileName) + "?sha256=" + manifest.Sha256)) {
                    failure = "Güncelleme indirilemedi. Bağlantıyı kontrol edip tekrar deneyin.";
                    // Capping the buffer at the advertised size rejects a longer body before it is
                    // hashed.
                    client.MaxResponseContentBufferSize = manifest.Size;
                    request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                    using (var response = await client.SendAsync(request)) {
                        // An early return leaves keep false, so the finally block removes the
                        // empty folder.
                        if (closing || IsDisposed) return;
                        if (!response.IsSuccessStatusCode) { SetUpdateStatus("Sunucu güncelleme dosyasını vermedi (HTTP " + (int)response.StatusCode + ")."); return; }
                        byte[] bytes = await response.Content.ReadAsByteArrayAsync(); if (closing || IsDisposed) return;
                        failure = "İndirilen dosyanın boyutu veya SHA-256 özeti eşleşmedi.";
                        // BitConverter yields uppercase hex, so the manifest hash is compared
                        // case-insensitively alongside the exact byte length.
                        using (var hash = SHA256.Create()) { string actual = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", ""); if (bytes.LongLength != manifest.Size || !string.Equals(actual, manifest.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(); }
                        failure = "Güncelleme dosyası Windows profilinize yazılamadı.";
                        WriteLocal(package, bytes); } } }
                failure = "İndirilen uygulamanın sürümü doğrulanamadı.";
                // For example, manifest version "2.4.1" must match an assembly version of 2.4.1.0.
                if (AssemblyName.GetAssemblyName(package).Version != new Version(manifest.Version + ".0")) throw new InvalidDataException();
                if (closing || IsDisposed) return;
                failure = "Windows indirme güvenlik işaretini kaydedemedi.";
                // From here the package is kept. If installing is blocked, verifiedUpdatePath
                // remembers the package and the method stops with a prompt to close sessions.
                MarkInternetDownload(package); keep = true; verifiedUpdatePath = package; if (!CanInstallUpdate()) { SetUpdateStatus("Paket hazır. Güncellemeden önce açık oturumları kapatın."); return; }
                failure = "Güncelleme mevcut EXE’nin yanına kurulamadı. Dosyayı göster ile doğrulanmış paketi açabilirsiniz.";
                PortableUpdate.Start(package, manifest.Sha256, Handle);
                // verifiedUpdatePath and keep are cleared before the application exits.
                verifiedUpdatePath = null; keep = false; ExitApplication(); }
            catch (Exception ex) {
                // Only these expected failure types become a status message, with the Windows
                // error code appended for Win32 errors; anything else is rethrown.
                if (ex is IOException || ex is InvalidDataException || ex is BadImageFormatException || ex is UnauthorizedAccessException || ex is HttpRequestException || ex is TaskCanceledException || ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception || ex is System.Security.SecurityException) { var native = ex as System.ComponentModel.Win32Exception; if (!closing && !IsDisposed) SetUpdateStatus(native == null ? failure : failure + " Windows kodu: " + native.NativeErrorCode); }
                else throw;
            }
            finally { if (!keep && folder != null) { try { if (package != null) File.Delete(package); if (Directory.Exists(folder)) Directory.Delete(folder); } catch (IOException) { } catch (UnauthorizedAccessException) { } } updating = false; if (!closing && !IsDisposed) RenderUpdate(); }
        }

        async Task OpenConnectionAsync() {
            // The window count includes this form, so opening is refused when extras plus one
            // reach the limit.
            if (closing || locked || openingConnection || current == null || token == null ||
                (InCall && current.IsHost) || additionalWindows.Count + 1 >= ConnectionWindowLimit()) return;
            // The snapshots detect a logout or token change that happens during the server call.
            string tokenSnapshot = token, accountSnapshot = current.ID;
            openingConnection = true; RefreshConnectionButtons();
            Reply reply = null;
            try {
                reply = await api.Call(new { action = "openSlot", call = accountSnapshot, token = tokenSnapshot });
                if (string.IsNullOrEmpty(reply.Slot)) throw new InvalidOperationException("Yeni bağlantı için Linux sunucusunu güncelleyin.");
                // Returning here keeps reply set, so the finally block releases the slot that was
                // just opened.
                if (closing || locked || tokenSnapshot != token) return;
                var window = new SupportForm(api, this, reply, tokenSnapshot);
                // Closing a child removes it from the list, which frees a slot under the window
                // limit.
                window.FormClosed += delegate { additionalWindows.Remove(window); if (!closing) RefreshConnectionButtons(); };
                // Clearing reply passes the slot to the new window, so the finally block does not
                // log it out.
                additionalWindows.Add(window); window.Show(); reply = null;
            } catch (Exception ex) { if (!closing) Render(ex is InvalidOperationException ? ex.Message : "Yeni bağlantı penceresi açılamadı."); } finally { if (reply != null && !string.IsNullOrEmpty(reply.Slot)) Logout(accountSnapshot, tokenSnapshot, reply.Slot); openingConnection = false; if (!closing) RefreshConnectionButtons(); }
        }
    }
}
