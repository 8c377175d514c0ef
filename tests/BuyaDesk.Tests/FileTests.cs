using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;

namespace Garlavex.Tests
{
    /// <summary>
    /// A file from the clipboard, offered by one side of a call and saved by the other.
    /// </summary>
    [TestFixture, Apartment(System.Threading.ApartmentState.STA)]
    public class FileTests : TwoWindows
    {
        string folder;

        [SetUp]
        public void Connect()
        {
            // A fresh folder for each test, removed with its contents on teardown, so no file is
            // left over from an earlier run.
            folder = Path.Combine(Path.GetTempPath(), "buyadesk-files-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            CallTests.Connect(viewer, host, "allow");
            Assert.That(Harness.Until(() => Harness.Get<Button>(host, "pasteFile").Visible && Harness.Get<Button>(viewer, "pasteFile").Visible), Is.True);
        }

        [TearDown]
        public void RemoveFolder() { Directory.Delete(folder, true); }

        string MakeFile(string name, int size)
        {
            var content = new byte[size];
            // Seeding with the size makes each file's content repeatable, and it differs between
            // files of different sizes.
            new Random(size).NextBytes(content);
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// The click opens a modal confirmation and does not return until it closes. Answer is
        /// armed first, so its timer closes the dialog from inside that modal loop.
        /// </summary>
        static void Offer(SupportForm sender, string path)
        {
            Clipboard.SetFileDropList(new StringCollection { path });
            Harness.Answer("Panodaki dosyayı gönder", dialog => Harness.Press(dialog, "İzin ver"));
            Harness.Get<Button>(sender, "pasteFile").PerformClick();
        }

        /// <summary>
        /// Receiving takes two dialogs, an acceptance and then the save dialog. The name box is
        /// found by the offered name or a .bin ending, and the target path is typed into it.
        /// </summary>
        static void Save(SupportForm receiver, string target)
        {
            Harness.Assert(Harness.Until(() => Harness.Get<Button>(receiver, "saveFile").Visible), "no offer arrived");
            Harness.Answer("Gelen dosya", dialog => Harness.Press(dialog, "İzin ver"));
            Harness.Answer("Gelen dosyayı kaydet", dialog =>
            {
                Harness.Descendants(dialog).OfType<ComboBox>().Single(box => box.Text == Path.GetFileName(target) || box.Text.EndsWith(".bin")).Text = target;
                Harness.Press(dialog, "Save");
            });
            Harness.Get<Button>(receiver, "saveFile").PerformClick();
        }

        [Test]
        public void FilesArriveWholeBothWays()
        {
            string fromHost = MakeFile("host.bin", 300 * 1024), atViewer = Path.Combine(folder, "saved-by-viewer.bin");
            Offer(host, fromHost);
            Save(viewer, atViewer);
            // 60 seconds, not the default 20, to leave time for the whole transfer.
            Assert.That(Harness.Until(() => File.Exists(atViewer), 60), Is.True, "the host's file did not arrive");
            Assert.That(File.ReadAllBytes(atViewer), Is.EqualTo(File.ReadAllBytes(fromHost)));
            string fromViewer = MakeFile("viewer.bin", 70 * 1024), atHost = Path.Combine(folder, "saved-by-host.bin");
            // The viewer's paste button comes back only once the first transfer is over, so the
            // test waits before offering the other way.
            Assert.That(Harness.Until(() => Harness.Get<Button>(viewer, "pasteFile").Visible), Is.True);
            Offer(viewer, fromViewer);
            Save(host, atHost);
            Assert.That(Harness.Until(() => File.Exists(atHost), 60), Is.True, "the viewer's file did not arrive");
            Assert.That(File.ReadAllBytes(atHost), Is.EqualTo(File.ReadAllBytes(fromViewer)));
        }

        [Test]
        public void ACancelMidwayLeavesNoTemporaryFile()
        {
            // 2 MB keeps the transfer running long enough to cancel it after the first chunk lands
            // in the .part file beside the target.
            string big = MakeFile("big.bin", 2 * 1024 * 1024), target = Path.Combine(folder, "big-copy.bin");
            Offer(host, big);
            Save(viewer, target);
            Assert.That(Harness.Until(() => Directory.GetFiles(folder, "*.part").Any() && new FileInfo(Directory.GetFiles(folder, "*.part")[0]).Length > 0), Is.True, "no chunk arrived");
            Harness.Get<Button>(viewer, "cancelFile").PerformClick();
            // The viewer's cancel reaches the host. The .part file is then removed and the target
            // never appears.
            Assert.That(Harness.Until(() => Harness.Get<FilePacket>(host, "transfer").State == "cancelled"), Is.True);
            Assert.That(Harness.Until(() => !Directory.GetFiles(folder, "*.part").Any()), Is.True, "the temporary file stayed");
            Assert.That(File.Exists(target), Is.False);
        }

        [Test]
        public void TooLargeOrLongNamedFilesAreRefused()
        {
            string large = Path.Combine(folder, "large.bin");
            // SetLength makes the file one byte over 10 MB without writing its content.
            using (var stream = File.Create(large)) stream.SetLength(10 * 1024 * 1024 + 1);
            Clipboard.SetFileDropList(new StringCollection { large });
            Harness.Get<Button>(host, "pasteFile").PerformClick();
            Assert.That(Harness.Get<Label>(host, "status").Text, Is.EqualTo("Dosya en fazla 10 MB olmalı ve adı 200 baytı geçmemeli."));
            // In UTF-8 'ğ' takes two bytes, so this name is 204 bytes though only 103 characters
            // long.
            string named = MakeFile(new string('ğ', 101) + ".b", 10);
            Clipboard.SetFileDropList(new StringCollection { named });
            // Clears the status so the second check cannot pass on the first refusal's text.
            Harness.Call(host, "FileMessage", "");
            Harness.Get<Button>(host, "pasteFile").PerformClick();
            Assert.That(Harness.Get<Label>(host, "status").Text, Is.EqualTo("Dosya en fazla 10 MB olmalı ve adı 200 baytı geçmemeli."));
            Assert.That(Harness.Get<FilePacket>(host, "transfer"), Is.Null);
        }

        [Test]
        public void AnOutOfOrderChunkIsIgnoredAndASizeMismatchOnCompleteCancels()
        {
            string partial = Path.Combine(folder, "partial.part");
            // Puts the viewer into receiving by hand, with no offer, so single packets can be fed
            // to UpdateFile.
            Harness.Set(viewer, "receiving", new FileStream(partial, FileMode.CreateNew));
            Harness.Set(viewer, "temporaryDownload", partial);
            Harness.Set(viewer, "downloadPath", Path.Combine(folder, "never.bin"));
            var chunk = Convert.ToBase64String(new byte[100]);
            // Offset 100 while 0 bytes are written is out of order and is dropped.
            Harness.Call(viewer, "UpdateFile", new Reply { File = new FilePacket { ID = "f", Name = "x", Size = 200, State = "transfer", Offset = 100, Data = chunk } }, null);
            Assert.That(Harness.Get<FileStream>(viewer, "receiving").Length, Is.EqualTo(0), "a chunk for a later offset is not written");
            Harness.Call(viewer, "UpdateFile", new Reply { File = new FilePacket { ID = "f", Name = "x", Size = 200, State = "transfer", Offset = 0, Data = chunk } }, null);
            Assert.That(Harness.Get<FileStream>(viewer, "receiving").Length, Is.EqualTo(100));
            // Complete with 100 of 200 bytes written cancels: neither the partial nor the target
            // file remains.
            Harness.Call(viewer, "UpdateFile", new Reply { File = new FilePacket { ID = "f", Name = "x", Size = 200, State = "complete" } }, null);
            Assert.That(File.Exists(partial) || File.Exists(Path.Combine(folder, "never.bin")), Is.False);
            Assert.That(Harness.Get<Label>(viewer, "status").Text, Is.EqualTo("Dosya kaydedilemedi veya aktarım kesildi."));
        }
    }
}
