using System.Drawing;
using System.Windows.Forms;
using NUnit.Framework;

namespace Garlavex.Tests
{
    /// <summary>
    /// Two windows of the program against one relay stand-in: the viewer calls the host.
    /// </summary>
    [TestFixture, Apartment(System.Threading.ApartmentState.STA)]
    public class CallTests : TwoWindows
    {
        /// <summary>
        /// Fills the caller's target from the callee's own ID and, unless a password is given, the
        /// password the callee shows. The click only starts the request; any answer arrives later
        /// through the message loop.
        /// </summary>
        internal static void Dial(SupportForm from, SupportForm to, string password = null)
        {
            Harness.Get<TextBox>(from, "remoteID").Text = Harness.Get<TextBox>(to, "ownID").Text;
            Harness.Get<TextBox>(from, "password").Text = password ?? Harness.Get<TextBox>(to, "ownPassword").Text;
            Harness.Get<Button>(from, "join").PerformClick();
        }

        /// <summary>
        /// Waits for the host's allow button before pressing the button named by accept. The tests
        /// pass "allow" for a call and "full" for full control.
        /// </summary>
        internal static void Connect(SupportForm from, SupportForm to, string accept)
        {
            Dial(from, to);
            Harness.Assert(Harness.Until(() => Harness.Get<Button>(to, "allow").Visible), "the host saw no request");
            Harness.Get<Button>(to, accept).PerformClick();
        }

        static bool InCall(SupportForm form) { return Harness.Get<bool>(form, "InCall"); }
        static string Status(SupportForm form) { return Harness.Get<Label>(form, "status").Text; }

        [Test]
        public void ViewerSeesTheHostsScreenAndCloseEndsTheCallOnBothSides()
        {
            Connect(viewer, host, "allow");
            var screen = Harness.Get<RemoteScreen>(viewer, "screen");
            Assert.That(Harness.Until(() => screen.Image != null), Is.True, "no screen reached the viewer");
            // The expected frame is the primary screen's bounds passed through
            // TileCapture.FrameSize, not the raw bounds.
            Assert.That(screen.Image.Size, Is.EqualTo(TileCapture.FrameSize(Screen.PrimaryScreen.Bounds)));
            Assert.That(Harness.Get<Panel>(viewer, "screenViewport").Visible, Is.True);
            Harness.Get<Button>(viewer, "stop").PerformClick();
            Assert.That(Harness.Until(() => !InCall(host) && !InCall(viewer)), Is.True, "the call did not end on both sides");
            Assert.That(screen.Image, Is.Null);
            Assert.That(Harness.Get<TableLayoutPanel>(host, "home").Visible && Harness.Get<TableLayoutPanel>(viewer, "home").Visible, Is.True);
            // The own ID is shown with spaces, while the recent list keeps it without them.
            string hostID = Harness.Get<TextBox>(host, "ownID").Text.Replace(" ", "");
            Assert.That(Harness.Get<System.Collections.Generic.List<Contact>>(viewer, "recent")[0].ID, Is.EqualTo(hostID));
        }

        [Test]
        public void WrongPasswordShowsTheRelaysMessageAndMalformedOneTheRule()
        {
            Dial(viewer, host, "AAAA AAAA");
            Assert.That(Harness.Until(() => Status(viewer) == "Karşı ID veya parola hatalı."), Is.True, Status(viewer));
            // A three-character password is read back with no wait, so this rule must be checked
            // on the click itself, before anything goes to the relay.
            Dial(viewer, host, "ABC");
            Assert.That(Status(viewer), Is.EqualTo("Karşı ID ve parola sekiz harf veya rakam olmalı."));
            Assert.That(InCall(viewer) || InCall(host), Is.False);
        }
    }
}
