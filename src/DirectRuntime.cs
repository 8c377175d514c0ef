/*
 * Supplies embedded, gzip-compressed WebView2 binaries at runtime. Register hooks assembly
 * resolution so that a request for the WebView2 core assembly is answered from an embedded
 * resource through Unpack. PrepareLoader extracts the native loader DLL into a folder named after
 * its SHA-256 hash and re-verifies the file on disk before returning that folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;

namespace Garlavex {
    internal static class DirectRuntime {
        static bool registered;

        internal static void Register() {
            // The flag keeps repeated calls from attaching the handler more than once.
            if (registered) return;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            registered = true;
        }

        static Assembly Resolve(object sender, ResolveEventArgs args) {
            var name = new AssemblyName(args.Name);
            // Returning null for every other assembly leaves their resolution to other handlers or
            // the normal failure.
            if (name.Name != "Microsoft.Web.WebView2.Core") return null;
            return Assembly.Load(Unpack("Garlavex.WebViewCore"));
        }

        internal static byte[] Unpack(string resource) {
            using (Stream stream = typeof(DirectRuntime).Assembly.GetManifestResourceStream(resource))
            using (var gzip = new GZipStream(stream, CompressionMode.Decompress))
            using (var buffer = new MemoryStream()) {
                gzip.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        internal static string PrepareLoader(string root) {
            byte[] loader = Unpack("Garlavex.WebViewLoader");
            using (var sha = SHA256.Create()) {
                // The folder is named by the 64-character uppercase hex digest, so changed loader
                // bytes land in a new folder instead of reusing an old file.
                string hash = BitConverter.ToString(sha.ComputeHash(loader)).Replace("-", "");
                string folder = Path.Combine(root, hash);
                string path = Path.Combine(folder, "WebView2Loader.dll");
                Directory.CreateDirectory(folder);
                if (!File.Exists(path)) {
                    // The bytes go to a uniquely named temp file and are then moved, so a partial
                    // file never sits at the final path. A failed move is tolerated only when
                    // another writer already created the target.
                    string temp = path + "." + Guid.NewGuid().ToString("N");
                    try {
                        File.WriteAllBytes(temp, loader);
                        try { File.Move(temp, path); }
                        catch (IOException) { if (!File.Exists(path)) throw; }
                    } finally { if (File.Exists(temp)) File.Delete(temp); }
                }
                using (FileStream stream = File.OpenRead(path)) {
                    // Even a pre-existing file is re-hashed, and any mismatch with the embedded
                    // bytes throws.
                    if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") != hash)
                        throw new IOException("WebView2 yükleyicisi doğrulanamadı.");
                }
                return folder;
            }
        }
    }
}
