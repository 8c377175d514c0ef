// Stand-in for System.Security.Cryptography.RSACng, built into the app only off Windows: Mono
// throws NotImplementedException for RSACng, and its RSACryptoServiceProvider refuses
// OaepSHA256. This one keeps the key in an RSACryptoServiceProvider and pads with
// Mono.Security's OAEP over SHA-256.
using System.Security.Cryptography;
using Mono.Security.Cryptography;

namespace Garlavex
{
    internal sealed class RSACng : RSA
    {
        readonly RSACryptoServiceProvider key;

        internal RSACng() : this(2048) { }
        internal RSACng(int keySize) { key = new RSACryptoServiceProvider(keySize); }

        public override int KeySize { get { return key.KeySize; } }
        public override RSAParameters ExportParameters(bool includePrivateParameters) { return key.ExportParameters(includePrivateParameters); }
        public override void ImportParameters(RSAParameters parameters) { key.ImportParameters(parameters); }

        public override byte[] Encrypt(byte[] data, RSAEncryptionPadding padding)
        {
            if (padding != RSAEncryptionPadding.OaepSHA256) return key.Encrypt(data, padding);
            using (var hash = SHA256.Create()) using (var random = RandomNumberGenerator.Create())
                return PKCS1.Encrypt_OAEP(key, hash, random, data);
        }

        public override byte[] Decrypt(byte[] data, RSAEncryptionPadding padding)
        {
            if (padding != RSAEncryptionPadding.OaepSHA256) return key.Decrypt(data, padding);
            byte[] plain;
            using (var hash = SHA256.Create()) plain = PKCS1.Decrypt_OAEP(key, hash, data);
            // Mono.Security answers a bad padding with null; RSACng throws.
            if (plain == null) throw new CryptographicException("OAEP padding is not valid.");
            return plain;
        }

        protected override void Dispose(bool disposing) { if (disposing) key.Dispose(); base.Dispose(disposing); }
    }
}
