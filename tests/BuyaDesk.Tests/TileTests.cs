using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Garlavex.Relay;
using NUnit.Framework;

namespace Garlavex.Tests
{
    /// <summary>
    /// The screen rules: changed cells only, the delivered base, smaller retries and pressure.
    /// </summary>
    [TestFixture, Apartment(System.Threading.ApartmentState.STA)]
    public class TileTests
    {
        [Test]
        public void OnlyCellsThatChangedSinceTheDeliveredBaseAreTaken()
        {
            var capture = new TileCapture();
            Size frame = TileCapture.FrameSize(Screen.PrimaryScreen.Bounds);
            // The frame is cut into 256-pixel cells with rounding up. For example, 1920×1080 gives
            // 8 × 5 = 40 cells.
            int cells = ((frame.Width + 255) / 256) * ((frame.Height + 255) / 256);
            FrameBatch first = capture.Capture(0).Result;
            Assert.That(new[] { first.Width, first.Height, first.Tiles.Length }, Is.EqualTo(new[] { frame.Width, frame.Height, cells }));
            // Until Delivered is called, the base stays the old one, so every cell is taken again.
            Assert.That(capture.Capture(0).Result.Tiles.Length, Is.EqualTo(cells), "an undelivered batch is taken again");
            capture.Delivered(first);
            Assert.That(capture.Capture(0).Result.Tiles, Is.Empty);
            // On an unscaled screen, the mark covers 300–400 on both axes, which lies inside the
            // cell spanning 256–511. Exactly one tile should change.
            using (var mark = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Location = new Point(300, 300), Size = new Size(100, 100), BackColor = Color.Red, ShowInTaskbar = false })
            {
                mark.Show();
                // Waits a second so the mark is painted before the capture.
                Harness.Until(() => false, 1);
                var changed = capture.Capture(0).Result.Tiles;
                Assert.That(changed.Select(tile => new Point(tile.X, tile.Y)), Is.EqualTo(new[] { new Point(256, 256) }));
            }
        }

        [Test]
        public void RetriesHalveTheBatchAndFramesFitTheBounds()
        {
            var capture = new TileCapture();
            // After two retries, a batch holds at most ten tiles.
            capture.RetrySmaller(null); capture.RetrySmaller(null);
            Assert.That(capture.Capture(0).Result.Tiles.Length, Is.LessThanOrEqualTo(10));
            // Frames are scaled to fit 1920×1080 while keeping the aspect ratio. For 2560×1600 the
            // factor is 1080/1600 = 0.675, which gives 1728×1080.
            Assert.That(TileCapture.FrameSize(new Rectangle(0, 0, 3840, 2160)), Is.EqualTo(new Size(1920, 1080)));
            Assert.That(TileCapture.FrameSize(new Rectangle(0, 0, 2560, 1600)), Is.EqualTo(new Size(1728, 1080)));
        }

        [Test]
        public void SlowBatchesRaiseThePressureAndFastOnesLowerIt()
        {
            var pressure = new ImagePressure();
            // A start of zero does not count as a slow batch, although it lies far in the past.
            pressure.ObserveSince(0);
            Assert.That(pressure.Level, Is.EqualTo(0));
            // Each one-second batch raises the level by one, and a batch that took no time lowers
            // it by one.
            pressure.ObserveSince(Stopwatch.GetTimestamp() - Stopwatch.Frequency);
            pressure.ObserveSince(Stopwatch.GetTimestamp() - Stopwatch.Frequency);
            Assert.That(pressure.Level, Is.EqualTo(2));
            pressure.ObserveSince(Stopwatch.GetTimestamp());
            Assert.That(pressure.Level, Is.EqualTo(1));
        }

        [Test]
        public void AnOversizedScreenBatchIsRetriedSmallerUntilTheViewerHasIt()
        {
            using (var relay = new RelayServer(0, null, 30000))
            {
                SupportForm host = Harness.Registered(relay), viewer = Harness.Registered(relay);
                try
                {
                    CallTests.Connect(viewer, host, "allow");
                    // The viewer has to get an image through this relay, so a refused batch must
                    // be retried smaller until it passes.
                    Assert.That(Harness.Until(() => Harness.Get<RemoteScreen>(viewer, "screen").Image != null), Is.True);
                }
                finally { Harness.Exit(viewer); Harness.Exit(host); }
            }
        }
    }
}
