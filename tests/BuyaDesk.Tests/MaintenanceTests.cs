using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace Garlavex.Tests
{
    /// <summary>
    /// Unattended access: the host sets a maintenance password for the signed-in viewer's
    /// account, and the viewer later asks for a call with it.
    /// </summary>
    [TestFixture, Apartment(System.Threading.ApartmentState.STA)]
    public class MaintenanceTests : TwoWindows
    {
        const string Secret = "gizli-parola";

        /// <summary>
        /// Every test here starts with the viewer signed up and in a full call with the host. The
        /// maintenance button appears only for a signed-in viewer, so waiting for it shows the
        /// account has reached the host.
        /// </summary>
        [SetUp]
        public void Connect()
        {
            AccountTests.SignUp(relay, viewer, "bakim@example.com");
            CallTests.Connect(viewer, host, "full");
            Assert.That(Harness.Until(() => Harness.Get<Button>(host, "maintenanceButton").Visible), Is.True, "no maintenance button for a signed-in viewer");
        }

        /// <summary>
        /// Reads the host's grants, keyed by account id, straight from the form, so a test can seed
        /// or inspect them without going through the relay.
        /// </summary>
        static Dictionary<long, MaintenanceCredential> Grants(SupportForm form) { return Harness.Get<Dictionary<long, MaintenanceCredential>>(form, "maintenance"); }

        /// <summary>
        /// The dialog handler is registered before the click, because the click is what opens the
        /// dialog.
        /// </summary>
        static void SetPassword(SupportForm host, string password)
        {
            Harness.Answer(Harness.Get<Button>(host, "maintenanceButton").Text, dialog =>
            {
                Harness.Get<TextBox>(dialog, "password").Text = password;
                Harness.Press(dialog, "Kaydet");
            });
            Harness.Get<Button>(host, "maintenanceButton").PerformClick();
        }

        void Request(string password)
        {
            var list = Harness.Get<ListView>(viewer, "authorized");
            // Either the single device is already selected and the connect button is enabled, or
            // Select picks it and returns false so the poll runs again and rechecks Enabled.
            Assert.That(Harness.Until(() => list.Items.Count == 1 && Harness.Get<Button>(viewer, "connectSaved").Enabled || Select(list)), Is.True, "the device is not in the maintenance list");
            Assert.That(Harness.Get<Button>(viewer, "connectSaved").Text, Is.EqualTo("Bakım isteği gönder"));
            Harness.Answer("Bakım isteği gönder", dialog =>
            {
                Harness.Get<TextBox>(dialog, "password").Text = password;
                Harness.Press(dialog, "İstek gönder");
            });
            Harness.Get<Button>(viewer, "connectSaved").PerformClick();
        }

        /// <summary>
        /// Always returns false, so selecting inside an Until condition forces one more poll before
        /// it can succeed.
        /// </summary>
        static bool Select(ListView list) { if (list.Items.Count == 1) list.Items[0].Selected = true; return false; }

        [Test]
        public void ARightPasswordBecomesARequestForTheOwnerAndAWrongOneIsRefused()
        {
            SetPassword(host, Secret);
            // The saved grant still needs approval for each session, which is why the request
            // below waits for the host's allow button.
            Assert.That(Harness.Until(() => Harness.Notice(host) == "Bakım izni kaydedildi. Her oturum için onay gerekir.", 60), Is.True, Harness.Notice(host));
            // The call is ended so that the request below has to open a new one. After that, the
            // list holds at most this one device.
            Harness.Get<Button>(viewer, "stop").PerformClick();
            Assert.That(Harness.Until(() => !Harness.Get<bool>(viewer, "InCall") && !Harness.Get<bool>(host, "InCall")), Is.True);
            Assert.That(Harness.Get<ListView>(viewer, "authorized").Items.Count, Is.LessThanOrEqualTo(1));
            Request(Secret);
            // A right password only becomes a request for the owner. The host still has to press
            // allow before the view starts.
            Assert.That(Harness.Until(() => Harness.Get<Button>(host, "allow").Visible, 60), Is.True, "the right password did not reach the owner");
            Harness.Get<Button>(host, "allow").PerformClick();
            Assert.That(Harness.Until(() => Harness.Get<Reply>(viewer, "current").State == "view"), Is.True);
            Harness.Get<Button>(viewer, "stop").PerformClick();
            Assert.That(Harness.Until(() => !Harness.Get<bool>(viewer, "InCall") && !Harness.Get<bool>(host, "InCall")), Is.True);
            // A wrong password is refused on the viewer's side, and the host never enters a call.
            Request("yanlis-parola");
            Assert.That(Harness.Until(() => Harness.Notice(viewer) == "Bakım parolası doğrulanamadı. Bağlantı açılmadı.", 60), Is.True, Harness.Notice(viewer));
            Assert.That(Harness.Get<bool>(host, "InCall"), Is.False);
            // Revokes the first grant in the host's permission list.
            Harness.Answer("Bakım parolası izinleri", dialog =>
            {
                ((ListBox)Harness.Descendants(dialog).Single(control => control is ListBox)).SelectedIndex = 0;
                Harness.Press(dialog, "İzni kaldır");
            });
            Harness.Get<Button>(host, "maintenanceManage").PerformClick();
            Assert.That(Harness.Until(() => Grants(host).Count == 0 && Harness.Notice(host) == "Bakım izni kaldırıldı."), Is.True);
            // Revoking on the host also removes the device from the viewer's list.
            Assert.That(Harness.Until(() => Harness.Get<ListView>(viewer, "authorized").Items.Count == 0), Is.True, "the revoked device stays in the list");
        }

        [Test]
        public void AtThirtyTwoGrantsANewOneIsRefusedAndAFailedPublishRollsBack()
        {
            // Seeds 32 grants directly, which is the cap. The next save is refused with the limit
            // status, and the count stays at 32.
            for (long account = 1; account <= 32; account++) Grants(host)[account] = new MaintenanceCredential { AccountId = account, Username = "u" + account };
            SetPassword(host, Secret);
            Assert.That(Harness.Until(() => Harness.Get<Label>(host, "status").Text == "Bakım izni sınırına ulaşıldı.", 60), Is.True);
            Assert.That(Grants(host).Count, Is.EqualTo(32));
            // With the grants cleared, the next save is under the cap, so only the publish can
            // fail.
            Grants(host).Clear();
            // Swapped while no poll of the host is under way, so none of them sees a closed port.
            Assert.That(Harness.Until(() => !Harness.Get<bool>(host, "busy") && !Harness.Get<bool>(viewer, "busy")), Is.True);
            // The relay is disposed so that Failing can take its port, and the host's publish then
            // gets an error reply.
            relay.Dispose();
            using (Failing(relay.Port, "Sunucu bakım iznini kaydedemedi."))
            {
                SetPassword(host, Secret);
                // A null pending command shows the failed save was finished and not left waiting.
                Assert.That(Harness.Until(() => Harness.Notice(host) == "Sunucu bakım iznini kaydedemedi." && Harness.Get<Command>(host, "pending") == null, 60), Is.True, Harness.Notice(host));
                Assert.That(Grants(host), Is.Empty, "the grant is rolled back");
            }
        }

        /// <summary>
        /// In place of the relay: a server on its port that refuses every request with message.
        /// </summary>
        static IDisposable Failing(int port, string message)
        {
            // Binds to the relay's port on 127.0.0.1. Disposing the returned listener stops it,
            // and the next GetContext then throws, which ends the thread.
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        // The reply keeps the default status and carries only an Error field with
                        // the message.
                        byte[] body = Encoding.UTF8.GetBytes("{\"Error\":\"" + message + "\"}");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch (Exception) { return; }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        [Test]
        public void ASealedPasswordChecksOnlyWithItsNonceKeyAndPassword()
        {
            using (var key = new RSACng(2048))
            using (var small = new RSACng(1024))
            {
                RSAParameters open = key.ExportParameters(false), weak = small.ExportParameters(false);
                // The public key is written as the Base64 modulus and the Base64 exponent joined
                // by a dot.
                string publicKey = Convert.ToBase64String(open.Modulus) + "." + Convert.ToBase64String(open.Exponent);
                string nonce = new string('N', 32);
                var row = MaintenanceCredential.Create(7, "ayse", Secret);
                string proof = SupportForm.SealMaintenance(publicKey, nonce, Secret);
                // A proof matches only when the nonce, the private key and the password all agree
                // with the ones used to seal it.
                Assert.That(SupportForm.CheckMaintenance(key, row, nonce, proof), Is.True);
                Assert.That(SupportForm.CheckMaintenance(key, row, new string('M', 32), proof), Is.False, "another nonce");
                Assert.That(SupportForm.CheckMaintenance(key, row, nonce, SupportForm.SealMaintenance(publicKey, nonce, "yanlis-parola")), Is.False, "a wrong password");
                // A different key makes the check return false rather than throw.
                Assert.That(SupportForm.CheckMaintenance(small, row, nonce, proof), Is.False, "another key");
                // Sealing to a 1024-bit key throws, so keys that small are rejected.
                Assert.Throws<CryptographicException>(() => SupportForm.SealMaintenance(Convert.ToBase64String(weak.Modulus) + "." + Convert.ToBase64String(weak.Exponent), nonce, Secret));
                // A nonce as short as four characters throws, while the 32-character one above is
                // accepted.
                Assert.Throws<CryptographicException>(() => SupportForm.SealMaintenance(publicKey, "kisa", Secret));
            }
        }
    }
}
