using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Garlavex {
    internal sealed partial class SupportForm : Form {
        private async void OnRenameSaved() {
            await RenameSaved();
        }
        private async void OnDeleteSaved() {
            await DeleteSaved();
        }
        private async void OnManageTeam() {
            await ManageTeam();
        }
        private async void OnPollContacts() {
            await PollContacts();
        }
        private async void OnEditMaintenance() {
            await EditMaintenance();
        }
        private async Task ManageTeam() {
            TeamInfo team = this.team;
            string expectedToken = token;

            string action, username = null, displayName = null, password = null;
            if (team == null || String.IsNullOrEmpty(accountDisplay) || InCall) return;
            if (!String.IsNullOrEmpty(team.Owner)) {
                bool acceptedTeam = team.Accepted;
                String prompt = acceptedTeam
                    ? team.Owner + " ekibinden ayrılmak istiyor musunuz? Kişisel listelerinize geri dönersiniz."
                    : team.Owner + " sizi ekibine davet etti. Kabul ederseniz bu ekibin cihaz listelerini görürsünüz.";
                DialogResult confirm = MessageBox.Show(
                    this, prompt, acceptedTeam ? "BT ekibinden ayrıl" : "Ekip daveti",
                    acceptedTeam ? MessageBoxButtons.YesNo : MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                // When already in the team, only Yes leaves. For an invite, Yes accepts, No
                // declines (sent as teamLeave) and Cancel does nothing.
                if ((acceptedTeam && confirm != DialogResult.Yes) ||
                    confirm == DialogResult.Cancel) return;
                action = !acceptedTeam && confirm == DialogResult.Yes
                    ? "teamAccept" : "teamLeave";
            } else using (TeamMembersDialog dialog = new TeamMembersDialog(team)) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                action = dialog.Action;
                username = dialog.Username;
                displayName = dialog.DisplayName;
                password = dialog.Password;
            }
            // The dialog is modal, so the account may have signed out, changed session or joined a
            // call while it was open. Recheck before sending.
            if (expectedToken != token || InCall || String.IsNullOrEmpty(accountDisplay)) return;
            await AccountContacts(action, null, null, username, displayName, password);
        }
        private async Task RenameSaved() {
            Contact contact = SelectedContact();
            if (contact == null) return;
            bool authorized = activeList == this.authorized;
            string identity = accountDisplay;
            using (InputDialog dialog = new InputDialog(
                "Cihaza isim ver", "Cihaz adı", contact.Name, false, 80)) {
                // Apply the rename only if the same account is still signed in and no call started
                // while the dialog was open.
                if (dialog.ShowDialog(this) != DialogResult.OK ||
                    identity != accountDisplay || InCall) return;
                String value = dialog.Value.Trim();
                if (!String.IsNullOrEmpty(accountDisplay)) await AccountContacts(
                        authorized ? "renameAuthorized" : "renameContact",
                        contact.ID, value, null, null, null);
                else {
                    // When signed out, the rename applies only to the local recent list.
                    contact.Name = value; SaveRecent(); ShowContacts();
                }
            }
        }
        private async Task DeleteSaved() {
            Contact contact = SelectedContact();
            if (contact == null || InCall) return;
            bool authorized = activeList == this.authorized;
            String identity = accountDisplay;
            String prompt = authorized
                ? "Bu cihaz bağlantı listenden silinsin ve sana verilmiş etkin izin kaldırılsın mı?"
                : "Bu cihaz son bağlantılardan silinsin mi?";
            if (MessageBox.Show(
                    this, prompt, "Cihazı sil", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes || identity != accountDisplay || InCall) return;
            if (!String.IsNullOrEmpty(accountDisplay)) await AccountContacts(
                    authorized ? "deleteAuthorized" : "deleteContact",
                    contact.ID, null, null, null, null);
            else {
                // When signed out, deleting removes the device from the local recent list only.
                recent.Remove(contact); SaveRecent(); ShowContacts();
            }
        }
        private async void SaveContact(String id) {
            await AccountContacts("saveContact", id, null, null, null, null);
        }
        private async Task EditMaintenance() {
            bool hostUi = CanOperateHostUi;
            if (Desktop.IsRemoteInput && !hostUi) return;
            if (editingMaintenance || !InCall || !current.IsHost ||
                current.State == "request" || current.PeerAccountID < 1 ||
                pending != null || !current.MaintenanceSupported) return;
            editingMaintenance = true;
            long accountId = current.PeerAccountID;
            String peer = current.PeerUser;
            String callId = current.CallID;
            int callGeneration = generation;
            bool wasPausedRemoteInput = pauseRemoteInput;
            // When the dialog was reached through remote input, remote input is paused while the
            // local user types the password. The finally block restores the previous state.
            if (!hostUi) pauseRemoteInput = true;
            try {
                Desktop.LocalActionGuard guard = hostUi
                    ? null : new Desktop.LocalActionGuard();
                String value;
                using (guard)
                using (MaintenancePasswordDialog dialog = new MaintenancePasswordDialog(
                    maintenanceButton.Text, peer, true)) {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    value = dialog.Password;
                }
                MaintenanceCredential credential = await Task.Run(
                    () => MaintenanceCredential.Create(accountId, peer, value));
                // The credential is built off the UI thread, so the call may have ended, changed
                // or gained a pending request in the meantime. Store nothing unless it is still
                // the same call and peer.
                if (callGeneration != generation || !InCall ||
                    current.CallID != callId ||
                    current.PeerAccountID != accountId ||
                    pending != null ||
                    (hostUi && !CanOperateHostUi)) return;
                // At most 32 peers are kept. Replacing an existing peer's entry is still allowed
                // at the limit.
                if (!maintenance.ContainsKey(accountId) &&
                    maintenance.Count >= 32) {
                    Render("Bakım izni sınırına ulaşıldı."); return;
                }
                MaintenanceCredential previous;
                maintenance.TryGetValue(accountId, out previous);
                maintenance[accountId] = credential;
                // If saving fails, restore the previous entry (or remove the new one) so memory
                // matches storage, then rethrow.
                try { SaveMaintenance(); }
                catch {
                    if (previous == null) maintenance.Remove(accountId);
                    else maintenance[accountId] = previous;
                    throw;
                }
                PublishMaintenance(
                    "Bakım izni sunucuda kontrol ediliyor…",
                    callId, accountId, previous);
            } catch (Exception ex) {
                // Only storage failures are reported here. Any other exception propagates.
                if (!MaintenanceStorageError(ex)) throw;
                if (!closing) Render("Bakım parolası kaydedilemedi.");
            } finally {
                if (!hostUi)
                    pauseRemoteInput = wasPausedRemoteInput;
                editingMaintenance = false;
            }
        }
        private async Task PollContacts() {
            if (InCall || refreshing || current == null ||
                String.IsNullOrEmpty(accountDisplay) || DateTime.UtcNow < refreshAfter) return;
            // The next-poll time is set before the request, so a failed poll also waits 6 seconds.
            // The refreshing flag stops polls from overlapping.
            refreshing = true; refreshAfter = DateTime.UtcNow.AddSeconds(6);
            try { await AccountContacts("contacts", null, null, null, null, null); }
            finally { refreshing = false; }
        }
        private async Task AccountContacts(String action, String id, String alias, String username = null,
            String displayName = null, String newPassword = null) {
            if (current == null || token == null) return;
            string identity = accountDisplay;
            string expectedToken = token;
            // Each request takes a rising sequence number. A reply is applied only if no later
            // request's reply has been applied, so a slow older reply cannot overwrite newer
            // lists.
            long requestNumber = ++contactRequest;
            try {
                Reply reply = await api.Call(new {
                    action, device = current.ID, token = expectedToken,
                    slot, id, alias, username, displayName, newPassword });
                // A team-creation reply without contacts is treated as a server that lacks the
                // feature. The InvalidOperationException text is shown to the user as it is.
                if ((action == "teamCreate" || action == "teamAddExisting") &&
                    reply.Contacts == null) {
                    throw new InvalidOperationException(
                        "Alt kullanıcı oluşturmak için Linux sunucusunu güncelleyin.");
                }
                // Drop the reply if the form is closing, the session token or account changed
                // while awaiting, or the server sent no contact list.
                if (!closing && expectedToken == token && identity == accountDisplay &&
                    reply.Contacts != null && requestNumber >= contactApplied) {
                    contactApplied = requestNumber;
                    accountContacts = reply.Contacts;
                    authorizedContacts = reply.Authorized ?? new Contact[0];
                    team = reply.Team;
                    if (action == "teamCreate")
                        SetAccountNotice(
                            "Alt kullanıcı oluşturuldu ve ekibe eklendi.", false);
                    if (action == "teamAddExisting")
                        SetAccountNotice(
                            "Mevcut kullanıcı ekibe eklendi.", false);
                    ShowContacts(); RenderHome();
                }
            } catch (Exception ex) {
                // Failed background "contacts" polls stay silent. Only user actions report errors.
                if (!closing && action != "contacts" && expectedToken == token) {
                    String message = ex is InvalidOperationException
                        ? ex.Message : "Cihaz listesine ulaşılamadı.";
                    SetAccountNotice(message, true);
                    Render(message);
                }
            }
        }
    }
}
