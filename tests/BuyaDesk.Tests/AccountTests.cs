using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Garlavex.Relay;
using NUnit.Framework;

namespace Garlavex.Tests
{
    /// <summary>
    /// Sign-up and sign-in with the stand-in mailer's codes, remembered login, sign-out, and the
    /// device lists signed out and signed in.
    /// </summary>
    [TestFixture, Apartment(System.Threading.ApartmentState.STA)]
    public class AccountTests : RelayFixture
    {
        internal const string Password = "Parola12";
        static string Account(SupportForm form) { return Harness.Get<string>(form, "accountDisplay"); }

        /// <summary>
        /// Answers the code prompt with the code the stand-in mailer sent, after a wrong one when
        /// asked; notices records the account notice each prompt was shown with.
        /// </summary>
        static void AnswerCode(RelayServer relay, SupportForm form, string title, string email, bool wrongFirst, List<string> notices = null)
        {
            Harness.Answer(title, dialog =>
            {
                if (notices != null) notices.Add(Harness.Notice(form));
                string code = Harness.StandIn(relay, "/stand-in/mail?to=" + email);
                // A wrong code keeps the sent code's length and changes only its first digit: a
                // code starting with 1 gets a 2, any other gets a 1, so it never matches.
                Harness.Get<TextBox>(dialog, "value").Text = wrongFirst ? (code[0] == '1' ? "2" : "1") + code.Substring(1) : code;
                // The prompt comes back after a wrong code, so the handler is registered again
                // with the right code; passing false stops this after one retry.
                if (wrongFirst) dialog.FormClosed += delegate { AnswerCode(relay, form, title, email, false, notices); };
                Harness.Press(dialog, "Doğrula");
            });
        }

        internal static void SignUp(RelayServer relay, SupportForm form, string email, bool wrongFirst = false, List<string> notices = null)
        {
            // The answers are queued before the click that opens the prompts, so they must be in
            // place first.
            Harness.Answer("BuyaDesk hesabı oluştur", dialog =>
            {
                Harness.Get<TextBox>(dialog, "value").Text = email;
                Harness.Get<TextBox>(dialog, "displayName").Text = "Deniz";
                Harness.Get<TextBox>(dialog, "password").Text = Password;
                Harness.Press(dialog, "Kayıt ol");
            });
            // The code prompt follows the sign-up dialog, so its answer is also queued before the
            // click.
            AnswerCode(relay, form, "E-posta adresinizi doğrulayın", email, wrongFirst, notices);
            Harness.Get<Button>(form, "signup").PerformClick();
            Harness.Assert(Harness.Until(() => Account(form) == email), "the sign-up did not finish");
        }

        static void SignIn(RelayServer relay, SupportForm form, string email, bool remember)
        {
            Harness.Answer("BuyaDesk hesabı", dialog =>
            {
                Harness.Get<TextBox>(dialog, "value").Text = email;
                Harness.Get<TextBox>(dialog, "password").Text = Password;
                if (remember) { Harness.Get<CheckBox>(dialog, "remember").Checked = true; Harness.Get<CheckBox>(dialog, "automatic").Checked = true; }
                Harness.Press(dialog, "Giriş yap");
            });
            AnswerCode(relay, form, "Girişi doğrulayın", email, false);
            Harness.Get<Button>(form, "login").PerformClick();
            Harness.Assert(Harness.Until(() => Account(form) == email), "the sign-in did not finish");
        }

        [Test]
        public void SignUpAsksAgainAfterAWrongCodeSignOutEndsAndAWrongPasswordUnlocksWithItsMessage()
        {
            SupportForm form = Registered();
            var notices = new List<string>();
            SignUp(relay, form, "deniz@example.com", true, notices);
            // The last notice belongs to the second prompt, which follows the wrong code.
            Assert.That(notices.Last(), Is.EqualTo("E-posta kodu eşleşmedi."));
            Assert.That(Harness.Get<Label>(form, "accountState").Text, Is.EqualTo("Hesap açık · Deniz"));
            Assert.That(Harness.Until(() => Harness.Get<Button>(form, "signout").Enabled), Is.True);
            Harness.Get<Button>(form, "signout").PerformClick();
            Assert.That(Harness.Until(() => Account(form) == ""), Is.True);
            Assert.That(Harness.Notice(form), Is.EqualTo("Hesaptan çıkıldı."));
            Assert.That(Harness.Get<Button>(form, "login").Visible, Is.True);
            Harness.Answer("BuyaDesk hesabı", dialog =>
            {
                Harness.Get<TextBox>(dialog, "password").Text = "Yanlis99";
                Harness.Press(dialog, "Giriş yap");
            });
            Harness.Get<Button>(form, "login").PerformClick();
            // This is read right after the click without waiting, so the button must lock
            // synchronously.
            Assert.That(Harness.Get<Button>(form, "login").Enabled, Is.False, "locked while the command runs");
            // The current notice is the failure message, so a timeout shows what the form
            // displayed instead.
            Assert.That(Harness.Until(() => Harness.Notice(form) == "E-posta veya parola hatalı." && Harness.Get<Button>(form, "login").Enabled), Is.True, Harness.Notice(form));
        }

        [Test]
        public void ARememberedLoginSignsInAtTheNextStartAndAnExpiredOneAsksForThePassword()
        {
            SupportForm first = Registered(true);
            SignUp(relay, first, "ece@example.com");
            Harness.Get<Button>(first, "signout").PerformClick();
            Assert.That(Harness.Until(() => Account(first) == ""), Is.True);
            SignIn(relay, first, "ece@example.com", true);
            // DataPath is static, so the next form in this test reads the same remembered-login
            // file.
            string remembered = Path.Combine(Harness.Get<string>(typeof(SupportForm), "DataPath"), "remembered-login.dat");
            Assert.That(File.Exists(remembered), Is.True);
            Harness.Exit(first);
            SupportForm second = Registered(true);
            // The second form gets no sign-in steps, so only the remembered login can sign it in.
            Assert.That(Harness.Until(() => Account(second) == "ece@example.com"), Is.True, "no automatic sign-in");
            Harness.Exit(second);
            // A new relay has never seen the remembered login, so the third start must find it
            // expired. The fixture's relay field is replaced, so anything later in this test uses
            // the new server.
            relay.Dispose();
            relay = new RelayServer(0);
            SupportForm third = Registered(true);
            Assert.That(Harness.Until(() => Harness.Notice(third) == "Hatırlanan girişin süresi doldu. E-posta ve parolanızla tekrar giriş yapın."), Is.True, Harness.Notice(third));
            Assert.That(File.Exists(remembered), Is.False);
            Assert.That(Account(third), Is.Empty);
        }

        [Test]
        public void TheRecentListKeepsTheFiftyNewestAndRenamesAndDeletesLocally()
        {
            SupportForm form = Registered();
            // The loop runs 51 times (PEER0000 to PEER0050), one more than the limit of 50, so the
            // oldest entry must go.
            for (int i = 0; i <= 50; i++) Harness.Call(form, "RecordPeer", new Reply { CallID = "call" + i, Peer = "PEER" + i.ToString("D4"), State = "view" });
            // Recording PEER0025 again moves it to the front without adding a duplicate, so the
            // count stays at 50.
            Harness.Call(form, "RecordPeer", new Reply { CallID = "again", Peer = "PEER0025", State = "view" });
            var recent = Harness.Get<List<Contact>>(form, "recent");
            Assert.That(recent.Count, Is.EqualTo(50));
            // The newest entry comes first: the repeat, then the last one from the loop.
            Assert.That(recent.Take(2).Select(entry => entry.ID), Is.EqualTo(new[] { "PEER0025", "PEER0050" }));
            Assert.That(recent.Any(entry => entry.ID == "PEER0000"), Is.False, "the oldest is dropped");
            var list = Harness.Get<ListView>(form, "contacts");
            list.Items[0].Selected = true;
            Harness.Answer("Cihaza isim ver", dialog => { Harness.Get<TextBox>(dialog, "value").Text = "Ofis"; Harness.Press(dialog, "Tamam"); });
            Harness.Get<Button>(form, "rename").PerformClick();
            Assert.That(Harness.Until(() => list.Items[0].Text == "Ofis"), Is.True);
            string saved = File.ReadAllText(Path.Combine(Harness.Get<string>(typeof(SupportForm), "DataPath"), "recent.json"));
            Assert.That(saved, Does.Contain("\"Ofis\""));
            list.Items[0].Selected = true;
            Harness.Answer("Cihazı sil", dialog => dialog.DialogResult = DialogResult.Yes);
            Harness.Get<Button>(form, "deleteSaved").PerformClick();
            // Deleting one saved entry leaves 49 of the 50.
            Assert.That(Harness.Until(() => list.Items.Count == 49), Is.True);
            Assert.That(recent.Any(entry => entry.ID == "PEER0025"), Is.False);
        }

        [Test]
        public void SignedInTheAccountListRecordsThePeerAndRenamesConnectsAndDeletesThroughTheRelay()
        {
            SupportForm host = Registered(), viewer = Registered();
            SignUp(relay, viewer, "kaan@example.com");
            CallTests.Connect(viewer, host, "allow");
            string hostID = Harness.Get<TextBox>(host, "ownID").Text;
            var list = Harness.Get<ListView>(viewer, "contacts");
            Assert.That(Harness.Until(() => list.Items.Count == 1), Is.True, "the peer was not recorded");
            Harness.Get<Button>(viewer, "stop").PerformClick();
            Assert.That(Harness.Until(() => !Harness.Get<bool>(viewer, "InCall")), Is.True);
            // The peer's ID is checked only after the call ends, on the entry the relay kept for
            // the account.
            Assert.That(list.Items[0].SubItems[1].Text, Is.EqualTo(hostID));
            Assert.That(Harness.Until(() => list.Items[0].SubItems[2].Text == "● Çevrimiçi"), Is.True);
            list.Items[0].Selected = true;
            Harness.Answer("Cihaza isim ver", dialog => { Harness.Get<TextBox>(dialog, "value").Text = "Sunucu"; Harness.Press(dialog, "Tamam"); });
            Harness.Get<Button>(viewer, "rename").PerformClick();
            Assert.That(Harness.Until(() => list.Items.Count == 1 && list.Items[0].Text == "Sunucu"), Is.True);
            list.Items[0].Selected = true;
            // A saved device still needs the host's current password to connect.
            Harness.Answer("Cihaza bağlan", dialog => { Harness.Get<TextBox>(dialog, "value").Text = Harness.Get<TextBox>(host, "ownPassword").Text; Harness.Press(dialog, "Tamam"); });
            Harness.Get<Button>(viewer, "connectSaved").PerformClick();
            Assert.That(Harness.Until(() => Harness.Get<Button>(host, "allow").Visible), Is.True, "the saved device was not called");
            Harness.Get<Button>(viewer, "stop").PerformClick();
            // The test waits until delete is enabled again after the call ends before it deletes.
            Assert.That(Harness.Until(() => !Harness.Get<bool>(viewer, "InCall") && Harness.Get<Button>(viewer, "deleteSaved").Enabled), Is.True);
            list.Items[0].Selected = true;
            Harness.Answer("Cihazı sil", dialog => dialog.DialogResult = DialogResult.Yes);
            Harness.Get<Button>(viewer, "deleteSaved").PerformClick();
            Assert.That(Harness.Until(() => list.Items.Count == 0), Is.True);
        }
    }
}
