using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using NUnit.Framework;

namespace Garlavex.Tests
{
    /// <summary>
    /// Full control: the viewer's mouse and keys on the remote image reach the host's user32
    /// stand-in, which records each injected input on standard error.
    /// </summary>
    [TestFixture, Apartment(System.Threading.ApartmentState.STA)]
    public class ControlTests : TwoWindows
    {
        RemoteScreen screen;

        [SetUp]
        public void Connect()
        {
            CallTests.Connect(viewer, host, "full");
            screen = Harness.Get<RemoteScreen>(viewer, "screen");
            // Control is granted through the relay, so the test waits for it; until then the
            // viewer has no control to send input with.
            Assert.That(Harness.Until(() => (bool)Harness.Call(viewer, "CanSendInput")), Is.True, "the viewer got no control");
        }

        /// <summary>
        /// Calls the screen's protected mouse handlers directly. A release at another point makes
        /// the click a drag.
        /// </summary>
        void Click(Point at, Point? to = null)
        {
            Harness.Call(screen, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0));
            Point end = to ?? at;
            Harness.Call(screen, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, end.X, end.Y, 0));
        }

        List<InputEvent> Queued { get { return Harness.Get<List<InputEvent>>(viewer, "events"); } }
        Point Center { get { Rectangle area = screen.ImageArea; return new Point(area.Left + area.Width / 2, area.Top + area.Height / 2); } }
        static string[] Injected(string log) { return log.Split('\n').Where(line => line.StartsWith("user32 SendInput")).ToArray(); }

        [Test]
        public void ClickDragWheelAndKeyReachTheHostWithKindPlaceAndFlags()
        {
            Rectangle area = screen.ImageArea;
            using (var error = new StandardError())
            {
                Click(Center);
                Click(new Point(area.Left + 1, area.Top + 1), Center);
                Harness.Call(screen, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, Center.X, Center.Y, 120));
                Harness.Call(screen, "OnKeyDown", new KeyEventArgs(Keys.A | Keys.Control));
                // 13 records are 9 mouse and 4 key: the click gives 3, the drag 4, the wheel 2,
                // and Ctrl+A 4.
                Assert.That(Harness.Until(() => Injected(error.Text).Length >= 13), Is.True, error.Text);
                string[] lines = Injected(error.Text);
                var pointer = new Regex(@"mouse x=(\d+) y=(\d+) flags=0x(\w+) data=(-?\d+)");
                var mouse = lines.Take(9).Select(line => pointer.Match(line)).ToArray();
                Assert.That(mouse.Select(match => match.Groups[3].Value), Is.EqualTo(new[] { "c001", "c003", "c005", "c001", "c003", "c001", "c005", "c001", "c801" }));
                // Records 0–2 are the centre click, 5–6 are the drag's move and release at the
                // centre, and 7–8 are the wheel. 32767 ± 300 is taken as the middle of the host's
                // screen.
                foreach (int i in new[] { 0, 1, 2, 5, 6, 7, 8 })
                    Assert.That(int.Parse(mouse[i].Groups[1].Value), Is.InRange(32767 - 300, 32767 + 300), "the centre maps to the middle of the host's screen");
                // Record 3 is the move to the image's corner. Its x and y together stay under 400
                // on the same scale.
                Assert.That(int.Parse(mouse[3].Groups[1].Value) + int.Parse(mouse[3].Groups[2].Value), Is.LessThan(400), "the corner maps to the host's corner");
                Assert.That(mouse[8].Groups[4].Value, Is.EqualTo("120"));
                // Ctrl+A becomes four keys: the modifier goes down first and comes up last, around
                // the A.
                Assert.That(lines.Skip(9).Take(4), Is.EqualTo(new[] { "user32 SendInput key vk=0x11 flags=0x0", "user32 SendInput key vk=0x41 flags=0x0", "user32 SendInput key vk=0x41 flags=0x2", "user32 SendInput key vk=0x11 flags=0x2" }));
            }
        }

        [Test]
        public void ARefusedInputIsShownToTheViewerAndRevokeStopsInput()
        {
            // While the guard lives, the host refuses injected input and the viewer shows the
            // refusal. After it, the next click clears that status.
            using (new Desktop.LocalActionGuard())
            {
                Click(Center);
                Assert.That(Harness.Until(() => Harness.Get<Label>(viewer, "status").Text == "Karşı taraf girişi reddetti."), Is.True);
            }
            Click(Center);
            Assert.That(Harness.Until(() => Harness.Get<Label>(viewer, "status").Text != "Karşı taraf girişi reddetti."), Is.True);
            // Pressing control on the host takes control back, and the viewer's state falls back
            // to "view".
            Harness.Get<Button>(host, "control").PerformClick();
            Assert.That(Harness.Until(() => Harness.Get<Reply>(viewer, "current").State == "view"), Is.True);
            Click(Center);
            Harness.Call(screen, "OnKeyDown", new KeyEventArgs(Keys.A));
            Assert.That(Queued, Is.Empty, "nothing is queued without control");
        }

        [Test]
        public void ASecondQuickClickIsADoubleAndClicksOffTheImageOrInOneToOneMap()
        {
            Rectangle area = screen.ImageArea;
            // The second of two quick clicks is queued as "double", not as a second "left".
            Click(Center); Click(Center);
            Assert.That(Queued.Select(input => input.Kind), Is.EqualTo(new[] { "left", "double" }));
            Queued.Clear();
            // Presses one pixel outside the image, on the left when there is a margin there and
            // otherwise above it.
            if (area.Left > 0) Click(new Point(area.Left - 1, Center.Y)); else Click(new Point(Center.X, area.Top - 1));
            Assert.That(Queued, Is.Empty, "a press off the image is not sent");
            // imageScale switches to one-to-one, so a viewer point is sent as the same image
            // point.
            Harness.Get<Button>(viewer, "imageScale").PerformClick();
            Click(new Point(10, 20));
            Assert.That(Queued.Select(input => new Point(input.X, input.Y)), Is.EqualTo(new[] { new Point(10, 20) }));
        }
    }
}
