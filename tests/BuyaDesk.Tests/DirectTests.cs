using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;
using NUnit.Framework;

namespace Garlavex.Tests
{
    /// <summary>
    /// The direct route's packet rules. WebView2 needs Windows, so the peer here is a BrowserPeer
    /// whose page never started: it holds the packets a test puts in its queue and takes none.
    /// </summary>
    [TestFixture, Apartment(System.Threading.ApartmentState.STA)]
    public class DirectTests : TwoWindows
    {

        [SetUp]
        public void Connect()
        {
            CallTests.Connect(viewer, host, "full");
            Assert.That(Harness.Until(() => Harness.Get<bool>(host, "CanOperateHostUi")), Is.True);
        }

        static BrowserPeer Peer(SupportForm form, params DirectPacket[] received)
        {
            // Skips the constructor so no WebView2 page starts. Only the fields and the property
            // the reads touch are set.
            var peer = (BrowserPeer)FormatterServices.GetUninitializedObject(typeof(BrowserPeer));
            Harness.Set(peer, "incoming", new Queue<DirectPacket>(received));
            Harness.Set(peer, "json", new JavaScriptSerializer());
            // Alive is a non-public property, so it is set through reflection, not as a field.
            typeof(BrowserPeer).GetProperty("Alive", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(peer, true);
            Harness.Set(form, "directPeer", peer);
            return peer;
        }

        static InputEvent Input(string kind, int x = 0) { return new InputEvent { Kind = kind, X = x }; }

        [Test]
        public void MovesCollapseAndAnOversizedOrScreenPacketClosesTheRoute()
        {
            // Of the run move 1, move 2 only the last survives. The move after left stays, and the
            // given key comes first: key0, move2, left3, move4.
            Peer(host, new DirectPacket { Inputs = new[] { Input("move", 1), Input("move", 2), Input("left", 3), Input("move", 4) } });
            var read = (InputEvent[])Harness.Call(host, "ReadDirectInputs", new object[] { new[] { Input("key") } });
            Assert.That(read.Select(input => input.Kind + input.X), Is.EqualTo(new[] { "key0", "move2", "left3", "move4" }));
            // 33 inputs in one packet are over the limit: the route closes and directFailure holds
            // the reason.
            Peer(host, new DirectPacket { Inputs = Enumerable.Repeat(Input("key"), 33).ToArray() });
            Harness.Call(host, "ReadDirectInputs", new object[] { null });
            Assert.That(Harness.Get<BrowserPeer>(host, "directPeer"), Is.Null, "33 inputs in one packet close the route");
            Assert.That(Harness.Get<string>(host, "directFailure"), Is.EqualTo("Doğrudan kontrol verisi beklenen biçimde veya sınırda değildi."));
            // Any Tiles, even empty, make it a screen packet, and a screen packet arriving with
            // input closes the route.
            Peer(host, new DirectPacket { Inputs = new InputEvent[0], Tiles = new ScreenTile[0] });
            Harness.Call(host, "ReadDirectInputs", new object[] { null });
            Assert.That(Harness.Get<BrowserPeer>(host, "directPeer"), Is.Null, "a screen packet is not input");
        }

        /// <summary>
        /// A 16×16 red PNG as base64, one real tile the viewer can decode and paint.
        /// </summary>
        static ScreenTile Tile(int x, int y)
        {
            using (var image = new Bitmap(16, 16))
            using (var data = new MemoryStream())
            {
                using (var g = Graphics.FromImage(image)) g.Clear(Color.Red);
                image.Save(data, System.Drawing.Imaging.ImageFormat.Png);
                return new ScreenTile { X = x, Y = y, Data = Convert.ToBase64String(data.ToArray()) };
            }
        }

        [Test]
        public void FramePartsMustFollowInOrderAtOneSizeAndTheLastPaints()
        {
            Func<DirectPacket, bool> add = packet => (bool)Harness.Call(viewer, "AddDirectScreenPart", packet);
            // Parts count from 0, must arrive in order at one Width and Height, and each holds
            // fewer than 40 tiles. The part with MoreTiles false ends the frame.
            Assert.That(add(new DirectPacket { Width = 64, Height = 32, FramePart = 0, MoreTiles = true, Tiles = new[] { Tile(0, 0) } }), Is.True);
            Assert.That(add(new DirectPacket { Width = 64, Height = 32, FramePart = 2, MoreTiles = false, Tiles = new[] { Tile(16, 0) } }), Is.False, "a skipped part");
            Assert.That(add(new DirectPacket { Width = 64, Height = 16, FramePart = 1, MoreTiles = false, Tiles = new[] { Tile(16, 0) } }), Is.False, "a changed size");
            Assert.That(add(new DirectPacket { Width = 64, Height = 32, FramePart = 1, MoreTiles = false, Tiles = Enumerable.Range(0, 40).Select(i => Tile(0, 0)).ToArray() }), Is.False, "over 40 tiles");
            // After a refused part, only a new part 0 is taken.
            Assert.That(add(new DirectPacket { Width = 64, Height = 32, FramePart = 0, MoreTiles = true, Tiles = new[] { Tile(0, 0) } }), Is.True, "part 0 starts again");
            Assert.That(add(new DirectPacket { Width = 64, Height = 32, FramePart = 1, MoreTiles = false, Tiles = new[] { Tile(48, 16) } }), Is.True);
            var image = (Bitmap)Harness.Get<RemoteScreen>(viewer, "screen").Image;
            Assert.That(image.Size, Is.EqualTo(new Size(64, 32)));
            // Pixel (50, 20) lies in the tile at (48, 16), which covers 48–63 by 16–31, so the
            // last part's tile was painted.
            Assert.That(image.GetPixel(50, 20).ToArgb(), Is.EqualTo(Color.Red.ToArgb()));
        }

        [Test]
        public void ScreenTilesArePackedGreedilyAndATileOverTheBudgetClosesTheRoute()
        {
            // Only the Data length matters here; the strings are not images.
            Func<int, ScreenTile> sized = length => new ScreenTile { Data = new string('A', length) };
            // The peer takes nothing, so each packet fails once packed: the send offset shows how
            // many tiles it held.
            Peer(host);
            // Two 100000-character tiles fit one packet and the third (50000) does not, so the
            // offset stops at 2.
            Harness.Call(host, "SendDirectScreen", new FrameBatch { Width = 10, Height = 10, Tiles = new[] { sized(100000), sized(100000), sized(50000) } });
            Assert.That(Harness.Get<int>(host, "sendTileOffset"), Is.EqualTo(2));
            // Clears the offset and frame state so the second case starts from nothing.
            Harness.Call(host, "ResetDirectScreen");
            Peer(host);
            // One tile of 224001 characters is over what a packet may carry. It is not split: the
            // route closes.
            Harness.Call(host, "SendDirectScreen", new FrameBatch { Width = 10, Height = 10, Tiles = new[] { sized(224001) } });
            Assert.That(Harness.Get<string>(host, "directFailure"), Is.EqualTo("Doğrudan ekran parçası paket sınırını aştı."));
            Assert.That(Harness.Get<BrowserPeer>(host, "directPeer"), Is.Null);
        }
    }
}
