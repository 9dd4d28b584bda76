/*
 * Turns build-time secrets into strings. Each key lookup reads an environment variable first, then
 * calls a per-key factory delegate, and returns an empty string when neither supplies a value.
 * Decode opens a versioned blob: it XORs two 64-byte shares into an AES key and an HMAC key,
 * checks the tag before decrypting, and wipes every working buffer afterwards. Assemble rebuilds
 * base64 text from fragments in a given order. IsCurseForgeRequest decides whether a URI targets
 * exactly the CurseForge API endpoint.
 */
#pragma warning disable
using System;
using System.Security.Cryptography;
using System.Text;

namespace PCL
{
    internal sealed class BuildCredentials
    {
        /// <summary>
        /// Fallback sources that Resolve uses when the matching environment variable is absent; a
        /// null factory makes Resolve return an empty string.
        /// </summary>
        private static readonly Func<string> CurseForgeFactory;
        private static readonly Func<string> MicrosoftFactory;

        private BuildCredentials()
        {
        }

        internal static string ReadCurseForgeKey()
        {
            return Resolve("PCL_CURSEFORGE_API_KEY", CurseForgeFactory);
        }

        internal static bool IsCurseForgeRequest(Uri Address)
        {
            // The host check ignores case and trailing dots, so "API.CurseForge.com." matches,
            // while an explicit port other than 443 or any user info in the URI fails.
            return Address != null && Address.IsAbsoluteUri &&
                   (Address.Scheme ?? "") == (Uri.UriSchemeHttps ?? "") &&
                   Address.Port == 443 &&
                   string.IsNullOrEmpty(Address.UserInfo) &&
                   string.Equals(Address.DnsSafeHost.TrimEnd('.'), "api.curseforge.com", StringComparison.OrdinalIgnoreCase);
        }

        internal static string ReadMicrosoftClientId()
        {
            return Resolve("PCL_MS_CLIENT_ID", MicrosoftFactory);
        }

        private static string Resolve(string Variable, Func<string> Factory)
        {
            string stored = Environment.GetEnvironmentVariable(Variable);
            // Any non-null value, even an empty one, takes precedence over the factory.
            if (stored != null)
                return stored;
            if (Factory == null)
                return "";
            return Factory();
        }

        private static byte[] Assemble(string[] Parts, int[] Order)
        {
            // Order must be a permutation of the indices of Parts: for example, Parts {"cd","ab"}
            // with Order {1,0} joins to the base64 text "abcd". An out-of-range or repeated index
            // throws.
            if (Parts == null || Order == null || Parts.Length != Order.Length)
                throw new CryptographicException("Invalid embedded credential");
            var seen = new bool[Parts.Length];
            var offsets = new StringBuilder();
            foreach (int index in Order)
            {
                if (index < 0 || index >= Parts.Length || seen[index])
                    throw new CryptographicException("Invalid embedded credential");
                seen[index] = true;
                offsets.Append(Parts[index]);
            }
            return Convert.FromBase64String(offsets.ToString());
        }

        internal static string Decode(byte[] Blob, byte[] ShareA, byte[] ShareB)
        {
            byte[] Mask = new byte[64], KeyBytes = new byte[32], HmacBytes = new byte[32], KeyPlain = null;
            try
            {
                // Blob layout is byte 0 as version 1, bytes 1-16 as the IV, then the ciphertext,
                // then a 32-byte HMAC-SHA256 tag. The minimum length is 65 (1+16+16+32), and
                // Length-49 must be whole AES blocks: for example, an 81-byte blob holds 32 bytes
                // of ciphertext.
                if (Blob == null || Blob.Length < 65 || Blob[0] != 1 || (Blob.Length - 49) % 16 != 0 ||
                    ShareA == null || ShareA.Length != 64 || ShareB == null || ShareB.Length != 64)
                    throw new CryptographicException("Invalid embedded credential");
                // The first 32 bytes of the combined mask become the AES-256 key and the last 32
                // the HMAC key.
                for (int I = 0; I <= 63; I++) { Mask[I] = (byte)(ShareA[I] ^ ShareB[I]); }
                Buffer.BlockCopy(Mask, 0, KeyBytes, 0, 32);
                Buffer.BlockCopy(Mask, 32, HmacBytes, 0, 32);
                using (var Hmac = new HMACSHA256(HmacBytes))
                {
                    // The tag covers the version byte, the IV and the ciphertext. All 32 bytes are
                    // compared without stopping at the first mismatch, and decryption runs only
                    // after they all match.
                    byte[] Expected = Hmac.ComputeHash(Blob, 0, Blob.Length - 32);
                    int Difference = 0;
                    for (int I = 0; I <= 31; I++)
                    {
                        Difference |= Expected[I] ^ Blob[Blob.Length - 32 + I];
                    }
                    Array.Clear(Expected, 0, Expected.Length);
                    if (Difference != 0)
                        throw new CryptographicException("Invalid embedded credential");
                }
                var Initialization = new byte[16];
                Buffer.BlockCopy(Blob, 1, Initialization, 0, 16);
                using (Aes Cipher = Aes.Create())
                {
                    Cipher.KeySize = 256;
                    Cipher.Mode = CipherMode.CBC;
                    Cipher.Padding = PaddingMode.PKCS7;
                    Cipher.Key = KeyBytes;
                    Cipher.IV = Initialization;
                    using (var Decryptor = Cipher.CreateDecryptor())
                    {
                        KeyPlain = Decryptor.TransformFinalBlock(Blob, 17, Blob.Length - 49);
                        // The strict UTF-8 decoder throws on invalid byte sequences instead of
                        // substituting replacement characters.
                        return new UTF8Encoding(false, true).GetString(KeyPlain);
                    }
                }
            }
            finally
            {
                // The caller's ShareA and ShareB arrays are zeroed as well, so the same arrays
                // cannot be decoded a second time.
                foreach (byte[] Secret in new[] { Mask, KeyBytes, HmacBytes, KeyPlain, ShareA, ShareB })
                {
                    if (Secret != null) { Array.Clear(Secret, 0, Secret.Length); }
                }
            }
        }
    }
}
