/*
 * Protect and Unprotect are the only entry points, and they run one pipeline in opposite
 * directions. Keys come from PBKDF2 over a seed of the machine identity and the normalized email.
 * One key drives AES-256-CBC, and a second key, made with a modified salt, drives an HMAC-SHA256
 * over the IV and ciphertext. No state is kept between calls; each call derives its keys again.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DRM_X5Client
{
    /// <summary>
    /// Encrypts the stored auth code with keys derived from this machine's identity plus the email,
    /// then seals the result to the current Windows user (DPAPI), so the blob only decrypts for the
    /// same user on the same machine for the same email. Every failure path returns "" instead of
    /// throwing.
    /// </summary>
    public static class AuthVault
    {
        /// <summary>
        /// DeriveMacKey works on a copy of this array, so the static bytes stay unchanged for
        /// DeriveKey.
        /// </summary>
        static readonly byte[] Salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");

        /// <summary>
        /// Each derivation costs 50000 PBKDF2-SHA256 rounds, and every Protect or Unprotect runs
        /// two derivations, so each call pays for 100000 rounds in all.
        /// </summary>
        const int Iterations = 50000;
        /// <summary>
        /// Lengths in bytes: 32 for the SHA-256 MAC, 32 for an AES-256 key, and 16 for one AES
        /// block used as the IV.
        /// </summary>
        const int HmacLength = 32;
        const int KeyLength = 32;
        const int IvLength = 16;

        /// <summary>
        /// Blob layout after base64 and the DPAPI unseal: 16-byte IV, then 32-byte HMAC-SHA256, then
        /// AES-CBC ciphertext. Unprotect slices in exactly this order.
        /// </summary>
        public static string Protect(string plainText, string email)
        {
            // Empty text is stored as "", the same value every failure returns, so "" can mean
            // either nothing stored or a failed call.
            if (string.IsNullOrEmpty(plainText))
            {
                return "";
            }

            try
            {
                var key = DeriveKey(email);
                // A fresh random IV on each call means protecting the same code twice gives
                // different blobs.
                var iv = RandomBytes(IvLength);

                byte[] cipher;
                using (var aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = key;
                    aes.IV = iv;

                    using (var encryptor = aes.CreateEncryptor())
                    {
                        var data = Encoding.UTF8.GetBytes(plainText);
                        cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                    }
                }

                // This is encrypt-then-MAC with a separate key; the tag covers both IV and
                // ciphertext, so a changed IV is caught too.
                var mac = ComputeHmac(DeriveMacKey(email), Concat(iv, cipher));

                var blob = Concat(iv, mac, cipher);
                // No extra entropy is passed to DPAPI; the CurrentUser scope ties the sealed bytes
                // to the Windows account.
                return Convert.ToBase64String(ProtectedData.Protect(blob, null, DataProtectionScope.CurrentUser));
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns "" for empty input, bad base64, a short blob, a MAC mismatch or a decrypt error.
        /// A changed user, email, machine identity or salt all end up as "".
        /// </summary>
        public static string Unprotect(string blob, string email)
        {
            if (string.IsNullOrEmpty(blob))
            {
                return "";
            }

            try
            {
                // Invalid base64 throws FormatException, which the outer catch turns into "".
                var data = Convert.FromBase64String(blob);
                try
                {
                    data = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
                }
                catch (CryptographicException)
                {
                    // A blob saved before the DPAPI seal is read as it is; the next remembered sign-in
                    // seals it.
                }
                // A valid blob needs at least one ciphertext byte after the 48-byte header. PKCS7
                // output is a whole number of 16-byte blocks, so a real blob is 64 bytes or more:
                // a 10-byte code pads to 16, giving 16 + 32 + 16 = 64.
                if (data.Length <= IvLength + HmacLength)
                {
                    return "";
                }

                var iv = SubArray(data, 0, IvLength);
                var mac = SubArray(data, IvLength, HmacLength);
                var cipher = SubArray(data, IvLength + HmacLength, data.Length - IvLength - HmacLength);

                // The tag is checked before any decryption, so altered ciphertext never reaches
                // the AES decryptor.
                var expected = ComputeHmac(DeriveMacKey(email), Concat(iv, cipher));
                if (!FixedTimeEquals(mac, expected))
                {
                    return "";
                }

                var key = DeriveKey(email);
                byte[] plain;
                using (var aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = key;
                    aes.IV = iv;

                    using (var decryptor = aes.CreateDecryptor())
                    {
                        plain = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
                    }
                }

                return Encoding.UTF8.GetString(plain);
            }
            catch
            {
                return "";
            }
        }

        static byte[] DeriveKey(string email)
        {
            return Pbkdf2(BuildSeed(email), Salt, Iterations, KeyLength);
        }

        /// <summary>
        /// XOR of the first salt byte with 0x5A gives a different salt from the same seed, so the
        /// MAC key and the encryption key differ.
        /// </summary>
        static byte[] DeriveMacKey(string email)
        {
            var salt = SubArray(Salt, 0, Salt.Length);
            salt[0] = (byte)(salt[0] ^ 0x5A);
            return Pbkdf2(BuildSeed(email), salt, Iterations, KeyLength);
        }

        static byte[] BuildSeed(string email)
        {
            // The email is trimmed and lower-cased, so emails that differ only in case or
            // surrounding spaces derive the same keys. A null email counts as empty.
            var raw = MachineIdentity() + "|" + (email ?? "").Trim().ToLowerInvariant();
            return Encoding.UTF8.GetBytes(raw);
        }

        /// <summary>
        /// Prefers the registry MachineGuid, then the machine name, then a fixed string. If a
        /// different source answers, the seed changes and earlier blobs stop verifying.
        /// </summary>
        static string MachineIdentity()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key != null)
                    {
                        var value = key.GetValue("MachineGuid");
                        if (value != null && !string.IsNullOrEmpty(value.ToString()))
                        {
                            return value.ToString();
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                return Environment.MachineName;
            }
            catch
            {
                return "DRM-X5MediaPackager";
            }
        }

        static byte[] Pbkdf2(byte[] seed, byte[] salt, int iterations, int length)
        {
            using (var derive = new Rfc2898DeriveBytes(seed, salt, iterations, HashAlgorithmName.SHA256))
            {
                return derive.GetBytes(length);
            }
        }

        static byte[] ComputeHmac(byte[] key, byte[] data)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(data);
            }
        }

        /// <summary>
        /// ORs every byte difference and scans the full length wherever the first mismatch is, so
        /// timing does not show where two tags differ. Null or unequal-length input returns false
        /// at once.
        /// </summary>
        static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            if (a == null || b == null)
            {
                return false;
            }

            if (a.Length != b.Length)
            {
                return false;
            }

            var diff = 0;
            for (var i = 0; i < a.Length; i++)
            {
                diff |= a[i] ^ b[i];
            }

            return diff == 0;
        }

        static byte[] RandomBytes(int count)
        {
            var buffer = new byte[count];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buffer);
            }

            return buffer;
        }

        static byte[] SubArray(byte[] source, int offset, int count)
        {
            var buffer = new byte[count];
            Buffer.BlockCopy(source, offset, buffer, 0, count);
            return buffer;
        }

        /// <summary>
        /// Null parts count as empty, so Concat(iv, null) equals a copy of iv.
        /// </summary>
        static byte[] Concat(params byte[][] parts)
        {
            var total = 0;
            foreach (var part in parts)
            {
                if (part != null)
                {
                    total += part.Length;
                }
            }

            var result = new byte[total];
            var offset = 0;
            foreach (var part in parts)
            {
                if (part == null || part.Length == 0)
                {
                    continue;
                }

                Buffer.BlockCopy(part, 0, result, offset, part.Length);
                offset += part.Length;
            }

            return result;
        }
    }
}
