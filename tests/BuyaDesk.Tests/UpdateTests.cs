using System;
using System.IO;
using System.Security.Cryptography;
using NUnit.Framework;

namespace Garlavex.Tests
{
    /// <summary>
    /// The update rules that run without Windows: which manifest is newer, and how the new EXE is
    /// swapped in with a backup that a failed launch rolls back.
    /// </summary>
    [TestFixture]
    public class UpdateTests
    {
        string folder;

        /// <summary>
        /// Each test gets its own temporary folder, so payloads and backups from different tests
        /// never meet.
        /// </summary>
        [SetUp] public void MakeFolder() { folder = Path.Combine(Path.GetTempPath(), "buyadesk-update-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); }
        [TearDown] public void RemoveFolder() { Directory.Delete(folder, true); }

        /// <summary>
        /// 64 characters is the length of a SHA-256 digest in hex. A shorter value, such as "abc",
        /// makes a manifest not newer.
        /// </summary>
        static readonly string Hash = new string('a', 64);

        [TestCase("1.0.1", 1000L, true)]
        [TestCase("1.0.0", 1000L, false)]
        [TestCase("1.0.1.0", 1000L, false)]
        [TestCase("1.00.1", 1000L, false)]
        [TestCase("1.0.1", 0L, false)]
        [TestCase("1.0.1", 52428801L, false)]
        public void OnlyALaterThreePartVersionOfAllowedSizeIsNewer(string version, long size, bool newer)
        {
            Assert.That(new UpdateManifest { Version = version, Size = size, Sha256 = Hash }.IsNewerThan(new Version(1, 0, 0, 7)), Is.EqualTo(newer));
        }

        [Test]
        public void AManifestWithoutAFullSha256IsNotNewer()
        {
            Assert.That(new UpdateManifest { Version = "2.0.0", Size = 10, Sha256 = "abc" }.IsNewerThan(new Version(1, 0, 0, 0)), Is.False);
        }

        string Write(string name, string text) { string path = Path.Combine(folder, name); File.WriteAllText(path, text); return path; }
        /// <summary>
        /// Returns the digest as uppercase hex without dashes.
        /// </summary>
        static string Sha(string path) { using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); }

        [Test]
        public void InPlaceTheOldExeIsReplacedAndRestoredWhenTheLaunchFails()
        {
            string previous = Write("BuyaDesk.exe", "old"), backup = Path.Combine(folder, "backup.exe");
            string payload = Write("payload.exe", "new");
            // The launch failure reaches the caller, and the old EXE's content is put back.
            Assert.Throws<InvalidOperationException>(() => PortableUpdate.InstallAndLaunch(payload, previous, previous, backup, Sha(payload), () => { throw new InvalidOperationException(); }));
            Assert.That(File.ReadAllText(previous), Is.EqualTo("old"));
            // The payload is written again, since the failed attempt may have moved or removed it.
            payload = Write("payload.exe", "new");
            PortableUpdate.InstallAndLaunch(payload, previous, previous, backup, Sha(payload), () => { });
            Assert.That(File.ReadAllText(previous), Is.EqualTo("new"));
            // A successful install leaves neither the backup nor the payload behind.
            Assert.That(File.Exists(backup) || File.Exists(payload), Is.False);
        }

        [Test]
        public void UnderANewNameTheOldExeMovesAsideAndComesBackWhenTheLaunchFails()
        {
            // When the destination name differs, the old EXE is moved aside, and it is restored if
            // the launch fails.
            string previous = Write("BuyaDesk 1.0.0.exe", "old"), destination = Path.Combine(folder, "BuyaDesk 1.0.1.exe"), backup = Path.Combine(folder, "backup.exe");
            string payload = Write("payload.exe", "new");
            Assert.Throws<InvalidOperationException>(() => PortableUpdate.InstallAndLaunch(payload, previous, destination, backup, Sha(payload), () => { throw new InvalidOperationException(); }));
            Assert.That(File.ReadAllText(previous), Is.EqualTo("old"));
            Assert.That(File.Exists(destination) || File.Exists(backup), Is.False, "the installed copy and the backup are gone");
            payload = Write("payload.exe", "new");
            PortableUpdate.InstallAndLaunch(payload, previous, destination, backup, Sha(payload), () => { });
            Assert.That(File.ReadAllText(destination), Is.EqualTo("new"));
            // After success, the old name and the backup are both gone.
            Assert.That(File.Exists(previous) || File.Exists(backup), Is.False);
            string stray = Write("BuyaDesk 1.0.2.exe", "other"), later = Write("payload.exe", "newer");
            // A file that already exists under the new name throws IOException and leaves the
            // installed EXE as it was.
            Assert.Throws<IOException>(() => PortableUpdate.InstallAndLaunch(later, destination, stray, backup, Sha(later), () => { }), "another file under the new name stops the update");
            Assert.That(File.ReadAllText(destination), Is.EqualTo("new"));
        }
    }
}
