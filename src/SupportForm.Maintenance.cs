using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Garlavex {
    sealed partial class SupportForm : Form {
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
    }
}
