/*
 * Builds and runs the home screen of the support form: a brand header, an account status strip,
 * two contact lists and a row of action buttons. It also keeps per-user data under DataPath: a
 * device key, recent connections and the last login name. The secret files are protected with
 * Windows DPAPI, and every file is written through a temp file that then replaces the target.
 * Sign-in, sign-up and e-mail confirmation never talk to the server directly; each stores a
 * Command in pending and calls KickPoll, which takes the command and runs it through RunOnceAsync.
 * Shared flags (populating, locked, generation, pending) keep list events and open dialogs from
 * acting on stale state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Garlavex
{
    sealed partial class SupportForm : Form
    {
        void InitializeHome()
        {
            // The device key and the recent list are loaded only when slot is null; otherwise
            // deviceKey and recent keep whatever they already hold.
            if (slot == null)
            {
                deviceKey = LoadDeviceKey(api.IsLocal);
                LoadRecent();
            }
            // Four rows: a 65px brand header, a 45px account strip, the lists taking the remaining
            // height, and the action row sized to its wrapped content.
            home = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, BackColor = Color.White,
                Padding = new Padding(12, 8, 12, 6), ColumnCount = 1, RowCount = 4
            };
            home.RowStyles.Add(new RowStyle(SizeType.Absolute, 65));
            home.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            home.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            home.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var brandIcon = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 6, 5) };
            Bitmap logo;
            // The logo is copied into its own Bitmap so the resource stream and the decoded Image
            // can be disposed at once; an Image made by FromStream needs its stream kept open, but
            // the copy does not.
            using (var logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Quaritia.Logo"))
            using (var source = Image.FromStream(logoStream))
                logo = new Bitmap(source);
            // The copied bitmap lives exactly as long as the panel that paints it.
            brandIcon.Disposed += (s, e) => logo.Dispose();
            brandIcon.Paint += (s, e) =>
            {
                // Draws the logo as the largest square that fits, centred; for example, a 60×50
                // client area gives side 50 drawn at (5, 0).
                var side = Math.Min(brandIcon.ClientSize.Width, brandIcon.ClientSize.Height);
                // A collapsed panel has nothing to paint.
                if (side <= 0) return;
                var b = brandIcon.ClientRectangle;
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                e.Graphics.DrawImage(logo, new Rectangle(
                    (b.Width - side) / 2, (b.Height - side) / 2, side, side),
                    0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel);
            };
            // Labels do not dispose fonts assigned to them, so both fonts are disposed together
            // with brandText further down.
            var brandFont = new Font("Segoe UI", 17, FontStyle.Bold);
            var labelFont = new Font("Segoe UI", 10, FontStyle.Bold);
            var brandText = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = new Padding(0)
            };
            // The 66px first column holds the icon spanning both rows; the second column holds the
            // name over the subtitle.
            brandText.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 66));
            brandText.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            brandText.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            brandText.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            brandText.Controls.Add(brandIcon, 0, 0);
            brandText.SetRowSpan(brandIcon, 2);
            brandText.Controls.Add(new Label
            {
                Text = "BuyaDesk", Font = brandFont, Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(8, 58, 102),
                TextAlign = ContentAlignment.BottomLeft, Margin = new Padding(0)
            }, 1, 0);
            brandText.Controls.Add(new Label
            {
                Text = "UZAKTAN YARDIM", Font = labelFont, Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(33, 83, 121), Margin = new Padding(0, 2, 0, 0)
            }, 1, 1);
            brandText.Disposed += (s, e) => { brandFont.Dispose(); labelFont.Dispose(); };

            // activeList starts as the upper list, so selection restoring and SelectedContact read
            // from it until the user picks a row elsewhere.
            activeList = contacts;
            var lists = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0) };
            lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            lists.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            lists.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            // Only the upper list gets the empty-state label; ShowContacts switches its
            // visibility.
            lists.Controls.Add(ListPanel("Son bağlantılar", contacts, false, homeEmpty), 0, 0);
            lists.Controls.Add(ListPanel("Bakım listesi", authorized, true), 0, 1);

            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true,
                Padding = new Padding(0, 2, 0, 0), Margin = new Padding(0)
            };
            packageBadge.BackColor = Color.FromArgb(220, 237, 250);
            // The buttons wrap on narrow windows, and because actions is AutoSize, the AutoSize
            // bottom row grows with the wrap.
            actions.Controls.AddRange(new Control[] { connectSaved, rename, deleteSaved, maintenanceManage, packageBadge, teamButton });

            var accountStatus = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
                Margin = new Padding(0, 0, 0, 3), Padding = new Padding(8, 1, 8, 0),
                BackColor = Color.FromArgb(241, 245, 249)
            };
            accountStatus.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            accountStatus.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            accountStatus.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            accountStatus.Controls.Add(accountState, 0, 0);
            accountStatus.Controls.Add(accountNotice, 0, 1);

            home.Controls.Add(brandText, 0, 0);
            home.Controls.Add(accountStatus, 0, 1);
            home.Controls.Add(lists, 0, 2);
            home.Controls.Add(actions, 0, 3);
            // Both lists share handlers. A selection change goes through PickList so that only one
            // list holds a selection; a double-click sets activeList itself so ConnectToSaved
            // reads from the list that was clicked.
            foreach (var list in new[] { contacts, authorized })
            {
                list.SelectedIndexChanged += (s, e) => PickList((ListView)s);
                list.DoubleClick += (s, e) => { activeList = (ListView)s; ConnectToSaved(); };
            }
            connectSaved.Click += (s, e) => ConnectToSaved();
            rename.Click += async (s, e) => await RenameSaved();
            deleteSaved.Click += async (s, e) => await DeleteSaved();
            login.Click += (s, e) => SignIn();
            signup.Click += (s, e) => SignUp();
            // Sign-out is handed to QueueAction by name instead of building a Command here.
            signout.Click += (s, e) => QueueAction("signout");
            // Team errors are shown in the account notice rather than leaving the async event
            // handler.
            teamButton.Click += async (s, e) =>
            {
                try
                {
                    await ManageTeam();
                }
                catch (Exception ex) { SetAccountNotice(ex.Message, true); }
            };
            ShowContacts();
        }

        /// <summary>
        /// Single selection with HideSelection off keeps the chosen row visible while a button has
        /// focus; headers cannot be clicked, so the order stays the one FillList sets (newest
        /// first).
        /// </summary>
        static ListView ContactList()
        {
            return new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
                MultiSelect = false, HideSelection = false, BorderStyle = BorderStyle.FixedSingle,
                HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
        }

        /// <summary>
        /// Appends the four columns to the given ListView and wraps it with a bold title. The
        /// access flag picks the fourth header, matching the access flag FillList uses for that
        /// column's text.
        /// </summary>
        Control ListPanel(string title, ListView list, bool access, Label emptyLabel = null)
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(3) };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 23));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var label = new Label
            {
                Text = title, AutoSize = true,
                Font = new Font(Font.FontFamily, 10, FontStyle.Bold), Anchor = AnchorStyles.Left
            };
            var listHost = new Panel { Dock = DockStyle.Fill };
            list.Columns.Add("Cihaz", 120);
            list.Columns.Add("ID", 83);
            list.Columns.Add("Durum", 100);
            list.Columns.Add(access ? "Erişim" : "Son bağlantı", 120);
            listHost.Controls.Add(list);
            // Only the padding and text of the empty label are set here; ShowContacts decides when
            // it is visible.
            if (emptyLabel != null)
            {
                emptyLabel.Padding = new Padding(6, 4, 0, 4);
                emptyLabel.Text = "Henüz bağlantı yok.";
                listHost.Controls.Add(emptyLabel);
            }
            panel.Controls.Add(label, 0, 0);
            panel.Controls.Add(listHost, 0, 1);
            return panel;
        }

        /// <summary>
        /// Returns the device key as 64 uppercase hex characters built from 32 bytes. When network
        /// is true, the file is neither read nor written, so every call makes a fresh random key.
        /// Otherwise a DPAPI blob tied to the current Windows user is reused if it decrypts to
        /// exactly 32 bytes; any other result leads to a new key that is then saved.
        /// </summary>
        static string LoadDeviceKey(bool network)
        {
            var path = Path.Combine(DataPath, "device.key");
            try
            {
                if (!network && File.Exists(path))
                {
                    var saved = ProtectedData.Unprotect(File.ReadAllBytes(path), null,
                        DataProtectionScope.CurrentUser);
                    // BitConverter gives "AB-CD-…"; removing the dashes leaves two hex digits per
                    // byte, 64 in all.
                    if (saved.Length == 32) return BitConverter.ToString(saved).Replace("-", "");
                }
            }
            catch (Exception ex)
            {
                // Only I/O, decryption and access errors count as "no usable saved key"; any other
                // exception propagates.
                if (!(ex is IOException || ex is CryptographicException || ex is UnauthorizedAccessException)) throw;
            }
            // Reached in network mode, when the file is missing or the wrong length, or when it
            // could not be read or decrypted.
            var key = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(key);
            if (!network)
            {
                try
                {
                    Directory.CreateDirectory(DataPath);
                    // A failed save is swallowed; the key still serves this run, but a different
                    // one is generated next start.
                    WriteLocal(path, ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser));
                }
                catch (Exception ex) { if (!(ex is IOException || ex is CryptographicException || ex is UnauthorizedAccessException)) throw; }
            }
            return BitConverter.ToString(key).Replace("-", "");
        }

        /// <summary>
        /// Appends at most the first 50 saved entries that are non-null and have an ID to recent. A
        /// missing file, unreadable JSON or an access error of the caught kinds leaves recent
        /// unchanged.
        /// </summary>
        void LoadRecent()
        {
            try
            {
                var saved = new JavaScriptSerializer().Deserialize<List<Contact>>(File.ReadAllText(Path.Combine(DataPath, "recent.json")));
                if (saved != null) recent.AddRange(saved.Where(entry => entry != null && !string.IsNullOrEmpty(entry.ID)).Take(50));
            }
            catch (Exception ex)
            {
                if (!(ex is IOException || ex is ArgumentException || ex is InvalidOperationException || ex is UnauthorizedAccessException)) throw;
            }
        }

        /// <summary>
        /// Writes to a uniquely named temp file beside the target, then swaps it in, so the target
        /// holds either its old or its new content, never a partial write. The finally block
        /// removes the temp file whenever the swap did not consume it.
        /// </summary>
        static void WriteLocal(string path, byte[] content)
        {
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, content);
                // File.Replace needs an existing destination, hence the Move for the first write.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Serializes the whole recent list. An I/O or access failure is reported through Render,
        /// and other exceptions propagate.
        /// </summary>
        void SaveRecent()
        {
            try
            {
                Directory.CreateDirectory(DataPath);
                var json = new JavaScriptSerializer().Serialize(recent);
                WriteLocal(Path.Combine(DataPath, "recent.json"), Encoding.UTF8.GetBytes(json));
            }
            catch (Exception ex)
            {
                if (!(ex is IOException || ex is UnauthorizedAccessException)) throw;
                Render("Son bağlantı bilgisi bu bilgisayara yazılamadı.");
            }
        }

        /// <summary>
        /// Rebuilds both lists and keeps the selected row by ID. populating stays true during the
        /// refill because clearing items and setting Selected raise SelectedIndexChanged, which
        /// PickList must ignore; the finally block clears it even if a fill throws.
        /// </summary>
        void ShowContacts()
        {
            var selected = SelectedContact();
            var selectedID = selected == null ? null : selected.ID;
            bool signedIn = !string.IsNullOrEmpty(accountDisplay);
            populating = true;
            try
            {
                // Maps each normalized ID to the first non-blank name, reading the maintenance
                // entries before the account ones; if both hold one ID as "A" and "B", both lists
                // show "A".
                var pairedNames = new Dictionary<string, string>(StringComparer.Ordinal);
                if (signedIn)
                    foreach (var entry in authorizedContacts.Concat(accountContacts))
                    {
                        var id = NormalizePairing(entry.ID);
                        if (ValidPairing(id) && !string.IsNullOrWhiteSpace(entry.Name) &&
                            !pairedNames.ContainsKey(id)) pairedNames.Add(id, entry.Name);
                    }
                // Signed in, the upper list shows account contacts; signed out, it shows the local
                // recent list. The old selection is restored only in the list that was active.
                FillList(contacts, signedIn ? accountContacts : recent,
                    activeList == contacts ? selectedID : null, false, signedIn, pairedNames);
                FillList(authorized, authorizedContacts,
                    activeList == authorized ? selectedID : null, true, signedIn, pairedNames);
            }
            finally { populating = false; }
            // The empty label reflects the upper list only.
            homeEmpty.Visible = contacts.Items.Count == 0;
            UpdateContactSelection();
        }

        /// <summary>
        /// Shows up to 50 entries, newest LastSeen first. A name found in the pairing map replaces
        /// the entry's own name. When signed in, each row is tagged with a new Contact carrying
        /// that resolved name; when signed out, the tag is the recent entry object itself.
        /// </summary>
        static void FillList(ListView list, IEnumerable<Contact> entries,
            string selected, bool access, bool signedIn,
            Dictionary<string, string> names)
        {
            list.BeginUpdate();
            list.Items.Clear();
            foreach (var entry in entries.OrderByDescending(entry => entry.LastSeen).Take(50))
            {
                // Signed out, the entries carry no live state, so the status reads as unknown.
                var status = !signedIn ? "· Bilinmiyor" : entry.Online ? "● Çevrimiçi" : "○ Çevrimdışı";
                string paired;
                var name = names.TryGetValue(NormalizePairing(entry.ID), out paired) ? paired : entry.Name;
                var item = new ListViewItem(new[]
                {
                    string.IsNullOrWhiteSpace(name) ? "Adsız cihaz" : name, FormatPairing(entry.ID), status,
                    access ? entry.Maintenance ? "Bakım parolası" : "Geçici parola" : entry.LastSeen > 0
                        ? DateTimeOffset.FromUnixTimeSeconds(entry.LastSeen).ToLocalTime().ToString("g") : ""
                });
                item.Tag = signedIn ? new Contact
                {
                    ID = entry.ID,
                    Name = name,
                    LastSeen = entry.LastSeen,
                    Online = entry.Online,
                    Maintenance = entry.Maintenance
                } : entry;
                // Without this the per-cell colour on the status column would be ignored.
                item.UseItemStyleForSubItems = false;
                item.SubItems[2].ForeColor = entry.Online ? Color.SeaGreen : Color.DimGray;
                list.Items.Add(item);
                // The selection is matched by exact raw ID, not by the normalized form.
                if (entry.ID == selected) item.Selected = true;
            }
            list.EndUpdate();
        }

        void PickList(ListView list)
        {
            // Selection changes caused by FillList are ignored.
            if (populating) return;
            // A deselection leaves activeList unchanged. Clearing the other list here raises its
            // own event, which finds no selection and only refreshes the buttons.
            if (list.SelectedItems.Count > 0)
            {
                activeList = list;
                var other = list == contacts ? authorized : contacts;
                if (other.SelectedItems.Count > 0) other.SelectedItems[0].Selected = false;
            }
            UpdateContactSelection();
        }

        Contact SelectedContact()
        {
            // Null unless exactly one row is selected; the tag is the Contact that FillList
            // attached.
            if (activeList == null || activeList.SelectedItems.Count != 1) return null;
            return activeList.SelectedItems[0].Tag as Contact;
        }

        void UpdateContactSelection()
        {
            var contact = SelectedContact();
            // Every action needs a selected contact, a non-null current, no call and no queued
            // command; rename and delete also need slot to be null.
            bool selectable = contact != null && current != null && !InCall && pending == null;
            rename.Enabled = selectable && slot == null;
            deleteSaved.Enabled = selectable && slot == null;
            connectSaved.Enabled = selectable;
            // A maintenance entry in the lower list turns Connect into a maintenance request.
            connectSaved.Text = selectable && activeList == authorized && contact.Maintenance
                ? "Bakım isteği gönder" : "Bağlan";
        }

        void ConnectToSaved()
        {
            var contact = SelectedContact();
            // The guards are repeated because a double-click reaches here regardless of whether
            // the button is enabled.
            if (contact == null || current == null || InCall || pending != null) return;
            remoteID.Text = FormatPairing(contact.ID);
            if (activeList == authorized && contact.Maintenance)
            {
                RequestMaintenance();
                return;
            }
            // A cancelled password dialog leaves remoteID already filled with the contact's ID.
            using (var input = new InputDialog("Cihaza bağlan", "Geçici parola", "", false,
                24, false, false, null, false, false, false, true))
            {
                if (input.ShowDialog(this) != DialogResult.OK) return;
                password.Text = FormatPairing(input.Value);
                Invite();
            }
        }

        void SignIn()
        {
            // Refused while busy or already signed in.
            if (current == null || InCall || pending != null || !string.IsNullOrEmpty(accountDisplay)) return;
            var remembered = ReadRememberedLogin();
            // The username is prefilled from the remembered login if there is one, otherwise from
            // the last login read from disk.
            var lastUsername = remembered == null ? ReadLastLogin() : remembered.Username;
            using (var input = new InputDialog("BuyaDesk hesabı", "E-posta veya kullanıcı adı", lastUsername,
                false, 254, true, false, null, !api.IsLocal, remembered != null,
                remembered != null && remembered.Automatic))
            {
                // The guards are checked again because the modal dialog keeps processing messages,
                // so a call or another command may have arrived while it was open.
                if (input.ShowDialog(this) != DialogResult.OK || current == null || InCall || pending != null)
                    return;
                var username = input.Value.Trim();
                // Keeping the remembered account (case-insensitive match) signs in without a
                // password through the remembered login path.
                if (remembered != null && input.UsesRememberedLogin && string.Equals(username, remembered.Username,
                    StringComparison.OrdinalIgnoreCase))
                {
                    QueueRememberedLogin(remembered, input.AutoSignIn);
                    KickPoll();
                    return;
                }
                if (input.Password.Length == 0)
                {
                    SetAccountNotice("Giriş için hesap parolanızı girin.", true);
                    return;
                }
                // The command only waits in pending; KickPoll takes it and sends it.
                pending = new Command { Action = "emailLoginStart", Username = username,
                    Password = input.Password, RememberDevice = input.RememberDevice, AutoSignIn = input.AutoSignIn };
                SetAccountNotice("Giriş doğrulanıyor…");
                Render("Hesaba giriş yapılıyor…");
                KickPoll();
            }
        }

        string ReadLastLogin()
        {
            // The cached value wins; in local mode the file is never read, so the result may be
            // null. A failed read leaves the cache null, and the next call tries the file again.
            if (lastLogin != null || api.IsLocal) return lastLogin;
            try
            {
                var protectedValue = File.ReadAllBytes(Path.Combine(DataPath, "last-login.dat"));
                lastLogin = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    protectedValue, null, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex)
            {
                if (!(ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException))
                    throw;
            }
            return lastLogin;
        }

        void RememberLogin(string username)
        {
            // The cache is always updated, but the file is written only outside local mode.
            lastLogin = username;
            if (api.IsLocal) return;
            try
            {
                Directory.CreateDirectory(DataPath);
                WriteLocal(Path.Combine(DataPath, "last-login.dat"), ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(username), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex)
            {
                if (!(ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException))
                    throw;
            }
        }

        void SignUp()
        {
            // Same guards as SignIn; the command is marked SigningUp so the later code prompt
            // picks the matching title.
            if (current == null || InCall || pending != null || !string.IsNullOrEmpty(accountDisplay)) return;
            using (var input = new InputDialog("BuyaDesk hesabı oluştur", "E-posta", "", false,
                254, true, true))
            {
                if (input.ShowDialog(this) != DialogResult.OK || current == null || InCall || pending != null)
                    return;
                pending = new Command { Action = "emailSignupStart", Username = input.Value.Trim(),
                    SigningUp = true, DisplayName = input.DisplayName.Trim(),
                    Password = input.Password };
                SetAccountNotice("Hesap oluşturuluyor…");
                Render("Hesap oluşturuluyor…");
                KickPoll();
            }
        }

        void PromptEmailCode(string challenge, string address, Command login,
            int expectedGeneration, string error)
        {
            // expectedGeneration ties the prompt to the state that requested it; if generation
            // moved on, or anything is busy or signed in, the prompt is dropped. The same checks
            // run again after the dialog closes.
            if (closing || locked || generation != expectedGeneration || current == null || InCall ||
                pending != null || !string.IsNullOrEmpty(accountDisplay)) return;
            // A non-blank error is shown in red and changes the dialog's prompt; otherwise the
            // informational message is shown.
            bool invalid = !string.IsNullOrWhiteSpace(error);
            var message = invalid
                ? error
                : "E-postanıza 6 haneli kod gönderildi. Kod 5 dakika geçerlidir.";
            SetAccountNotice(message, invalid);
            Render(message);
            using (var input = new InputDialog(login.SigningUp ? "E-posta adresinizi doğrulayın" : "Girişi doğrulayın",
                invalid ? "Kod eşleşmedi. 6 haneli kodu tekrar girin." : "E-postanıza gönderilen 6 haneli kodu girin.",
                "", false, 6, false, false, "Doğrula"))
            {
                if (input.ShowDialog(this) != DialogResult.OK)
                {
                    if (!closing) SetAccountNotice("E-posta doğrulaması iptal edildi.");
                    return;
                }
                if (closing || locked || generation != expectedGeneration || current == null || InCall ||
                    pending != null || !string.IsNullOrEmpty(accountDisplay)) return;
                var code = input.Value.Trim();
                // The confirm command carries SigningUp, RememberDevice and AutoSignIn over from
                // the original login command.
                pending = new Command { Action = "emailConfirm", EmailChallenge = challenge,
                    EmailCode = code, EmailAddress = address, SigningUp = login.SigningUp,
                    RememberDevice = login.RememberDevice, AutoSignIn = login.AutoSignIn };
                Render("E-posta kodu doğrulanıyor…");
                KickPoll();
            }
        }

        async void KickPoll()
        {
            // Taking and clearing pending means a second call finds nothing to send.
            if (closing || locked || pending == null) return;
            var command = pending;
            pending = null;
            // Every command except e-mail confirmation locks the buttons while it runs.
            if (command.Action != "emailConfirm")
            {
                locked = true;
                SetButtons();
            }
            int expectedGeneration = generation;
            try
            {
                // A false result unlocks and re-renders; on true, locked stays set here.
                if (!await RunOnceAsync(command)) { locked = false; SetButtons(); Render(); }
            }
            catch (Exception error)
            {
                // A failure is ignored if the form is closing or the generation moved on while the
                // command ran.
                if (closing || generation != expectedGeneration) return;
                locked = false;
                ShowError(error);
            }
        }

        void SetAccountNotice(string message, bool error = false)
        {
            accountNotice.Text = message;
            accountNotice.ForeColor = error ? Color.DarkRed : Color.FromArgb(53, 70, 88);
            // The tooltip carries the full message as well.
            tooltip.SetToolTip(accountNotice, message);
        }

        void UpdateAccount(Reply reply)
        {
            // A null username counts as signed out, and nothing happens if the shown account is
            // unchanged. On a change, cached account data and team are cleared, and refreshAfter
            // is set to the earliest possible time.
            var display = reply.Username ?? "";
            if (display == accountDisplay) return;
            accountDisplay = display;
            accountContacts = new Contact[0];
            authorizedContacts = new Contact[0];
            team = null;
            refreshAfter = DateTime.MinValue;
            ShowContacts();
        }

        void RecordPeer(Reply reply)
        {
            // && binds tighter than ||, so a host is skipped only without captureAllowed.
            // previousSavedCall keeps repeated replies for one call from recording it twice.
            if (reply.IsHost && !captureAllowed || reply.State == "request" ||
                string.IsNullOrEmpty(reply.CallID) || reply.CallID == previousSavedCall ||
                string.IsNullOrEmpty(reply.Peer)) return;
            previousSavedCall = reply.CallID;
            if (!string.IsNullOrEmpty(accountDisplay))
            {
                RecordAccountContact(reply.Peer);
                return;
            }
            // Moves the peer to the front with a fresh timestamp; with 50 entries already present,
            // inserting a new one makes 51 and the oldest is dropped.
            var existing = recent.FirstOrDefault(entry => entry.ID == reply.Peer);
            if (existing != null) recent.Remove(existing);
            else existing = new Contact { ID = reply.Peer };
            existing.LastSeen = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            recent.Insert(0, existing);
            if (recent.Count > 50) recent.RemoveAt(recent.Count - 1);
            SaveRecent();
            ShowContacts();
        }

        /// <summary>
        /// async void, so failures are caught here and shown in the account notice.
        /// </summary>
        async void RecordAccountContact(string id)
        {
            try
            {
                await AccountContacts("record", id, null);
                await RefreshContacts();
            }
            catch (Exception error)
            {
                SetAccountNotice(error.Message, true);
            }
        }

        async System.Threading.Tasks.Task RefreshContacts()
        {
            // Nothing is fetched while signed out.
            if (string.IsNullOrEmpty(accountDisplay)) return;
            await AccountContacts("list", null, null);
            ShowContacts();
        }

        void RenderHome() {
            // An incoming request still shows the home screen; only an established call switches
            // to the viewport.
            bool callScreen = InCall && current.State != "request";
            bool signedIn = !String.IsNullOrEmpty(accountDisplay);
            home.Visible = !callScreen; screenViewport.Visible = callScreen;
            login.Visible = signup.Visible = slot == null && !InCall && !signedIn;
            accountName.Visible = signout.Visible = slot == null && !InCall && signedIn;
            login.Enabled = signup.Enabled = signout.Enabled = current != null && pending == null;
            // The server's display name wins over the account username.
            string display = current == null || String.IsNullOrEmpty(current.DisplayName) ? accountDisplay : current.DisplayName;
            accountName.Text = ShortAccount(display);
            // The team plan takes precedence; any value other than pro1, pro2 or pro3, including
            // null, reads as Normal.
            string plan = team != null && !String.IsNullOrEmpty(team.Plan) ? team.Plan : (current == null ? null : current.Plan);
            string planName = plan == "pro1" ? "Pro 1" : (plan == "pro2" ? "Pro 2" : (plan == "pro3" ? "Pro 3" : "Normal"));
            accountState.Text = signedIn ? "Hesap açık · " + display : "Misafir";
            packageBadge.Text = "Paket: " + planName; packageBadge.Visible = !InCall;
            // The team button appears only if the team has capacity, members or an owner.
            teamButton.Visible = slot == null && !InCall && signedIn && team != null && (team.Capacity > 0 || (team.Members != null && team.Members.Length > 0) || !String.IsNullOrEmpty(team.Owner));
            teamButton.Text = team != null && !String.IsNullOrEmpty(team.Owner) ? (team.Accepted ? "BT ekibim" : "Ekip daveti") : (team != null && team.Capacity > 0 ? "Alt kullanıcı ekle" : "Alt kullanıcılar");
            tooltip.SetToolTip(accountName, signedIn ? accountDisplay : "");
            RenderMaintenance(!InCall && current != null, callScreen);
            UpdateContactSelection();
        }
        /// <summary>
        /// Names up to 14 characters stay whole; a 20-character name becomes its first 12
        /// characters plus an ellipsis.
        /// </summary>
        static string ShortAccount(string name) { return name.Length <= 14 ? name : name.Substring(0, 12) + "…"; }
    }
}
