using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Garlavex.Relay;
using Microsoft.Win32;
using NUnit.Framework;

namespace Garlavex.Tests
{
    /// <summary>
    /// The primary window's tray, single instance, session indicator and session switch.
    /// </summary>
    [TestFixture, Apartment(ApartmentState.STA)]
    public class WindowTests : RelayFixture
    {
        SupportForm host, viewer;

        [SetUp] public void Open() { host = Registered(); }

        static ToolStripItem TrayItem(SupportForm form, string text) { return Harness.Get<ContextMenuStrip>(form, "trayMenu").Items.Cast<ToolStripItem>().Single(item => item.Text == text); }
        static bool InCall(SupportForm form) { return Harness.Get<bool>(form, "InCall"); }

        [Test]
        public void ClosingHidesToTheTrayWithANoticeAndTheTrayReopensAndExits()
        {
            // Closing hides the window to the tray rather than disposing it.
            host.Close();
            Assert.That(Harness.Until(() => Application.OpenForms.OfType<TrayNotice>().Any(), 2), Is.True, "no tray notice");
            // The tray notice holds exactly one control, the message label.
            Assert.That(Harness.Descendants(Application.OpenForms.OfType<TrayNotice>().First()).Single().Text, Is.EqualTo("Uygulama sistem tepsisinde çalışıyor."));
            Assert.That(host.Visible || host.IsDisposed, Is.False, "the window is hidden, not closed");
            TrayItem(host, "Aç").PerformClick();
            Assert.That(host.Visible && host.WindowState == FormWindowState.Normal, Is.True);
            // The permission list opens as a dialog, so its handler is registered first and closes
            // it at once.
            Harness.Answer("Bakım parolası izinleri", dialog => dialog.Close());
            TrayItem(host, "İzin listesi").PerformClick();
            // Unlike closing the window, Çıkış disposes the form.
            TrayItem(host, "Çıkış").PerformClick();
            Assert.That(Harness.Until(() => host.IsDisposed), Is.True, "Çıkış did not exit");
        }

        [Test]
        public void ClosingDuringACallEndsItFirstAndASessionLockEndsASharedDesktop()
        {
            viewer = Registered();
            CallTests.Connect(viewer, host, "allow");
            Assert.That(Harness.Until(() => Harness.Get<Reply>(host, "current").State == "view"), Is.True);
            // Closing during a call ends the call on both sides before the window hides.
            host.Close();
            Assert.That(Harness.Until(() => !InCall(host) && !InCall(viewer) && !host.Visible), Is.True, "the call did not end before hiding");
            TrayItem(host, "Aç").PerformClick();
            CallTests.Connect(viewer, host, "allow");
            Assert.That(Harness.Until(() => Harness.Get<bool>(host, "SharingDesktop")), Is.True);
            // The handler is called directly with a lock reason. Locking the session ends a call
            // that shares the desktop.
            Harness.Call(host, "SessionSwitched", null, new SessionSwitchEventArgs(SessionSwitchReason.SessionLock));
            Assert.That(Harness.Until(() => !InCall(host) && !InCall(viewer)), Is.True, "a locked session kept sharing");
        }

        [Test]
        public void AutomaticMinimizeOnConnectShowsTheSessionIndicatorUnderControl()
        {
            ((ToolStripMenuItem)TrayItem(host, "Bağlantıda otomatik küçült")).Checked = true;
            // With auto-minimise on, a full call minimises the host and shows the session
            // indicator.
            viewer = Registered();
            CallTests.Connect(viewer, host, "full");
            Assert.That(Harness.Until(() => host.WindowState == FormWindowState.Minimized), Is.True, "not minimised on connect");
            Assert.That(Harness.Until(() => Application.OpenForms.OfType<SessionIndicator>().Any()), Is.True, "no session indicator");
            // Once this button is pressed, the indicator must close, since it is shown only while
            // the viewer has control.
            Harness.Get<Button>(host, "control").PerformClick();
            Assert.That(Harness.Until(() => !Application.OpenForms.OfType<SessionIndicator>().Any()), Is.True, "the indicator stays without control");
        }

        [Test]
        public void ASecondInstanceIsRefusedAndAnExitRequestEndsTheFirst()
        {
            var version = new Version(1, 0, 0, 0);
            string refusal = null;
            // A second instance runs on its own thread. Start returns a non-null refusal while the
            // host holds the instance.
            var other = new Thread(() => { using (var second = new SingleInstance()) refusal = second.Start(version); });
            other.Start();
            Assert.That(Harness.Until(() => !other.IsAlive, 15), Is.True);
            Assert.That(refusal, Is.Not.Null, "a second instance started");
            var instance = Harness.Get<SingleInstance>(host, "instance");
            // Setting the event named for this version asks the running instance to exit.
            using (var exit = EventWaitHandle.OpenExisting((string)Harness.Call(instance, "SignalName", version))) exit.Set();
            Assert.That(Harness.Until(() => host.IsDisposed), Is.True, "the exit request was not honoured");
        }
    }
}
