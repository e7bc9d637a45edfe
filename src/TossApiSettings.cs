/*
 * Keeps share-link keys and token data as JSON encrypted for the current Windows user in one file
 * under local application data. Save checks the keys and writes through a temporary file. Load
 * decrypts the file. IsConfigured treats any read failure as not configured.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ThreadsWriter
{
    /// <summary>
    /// Plain field bag; every value starts empty, which is what Load returns when no file exists.
    /// </summary>
    public sealed class TossApiSettings
    {
        public string AccessKey = "";
        public string SecretKey = "";
        public string PublisherId = "";
        public string AccessToken = "";
        public string TokenExpiresUtc = "";
        public string TokenScope = "";
    }

    public static class TossApiSettingsStore
    {
        /// <summary>
        /// Passed to both Protect and Unprotect; data protected with other entropy bytes cannot be
        /// read back by Load.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ThreadsWriter/TossShareLink/v1");
        private static string overrideFilePath;

        public static string FilePath
        {
            get {
                return overrideFilePath ?? Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "ThreadsWriter", "toss-sharelink.bin");
            }
        }

        public static TossApiSettings Load()
        {
            if (!File.Exists(FilePath)) return new TossApiSettings();
            var protectedData = File.ReadAllBytes(FilePath);
            // Throws when the file is damaged or was protected by another user; the plaintext
            // buffer is cleared after parsing, and a null result falls back to defaults.
            var data = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
            try {
                return Logic.Json.Deserialize<TossApiSettings>(
                    Encoding.UTF8.GetString(data)) ?? new TossApiSettings();
            } finally {
                Array.Clear(data, 0, data.Length);
            }
        }

        public static void Save(TossApiSettings settings)
        {
            // Both keys must be non-blank before anything is written.
            if (settings == null || string.IsNullOrWhiteSpace(settings.AccessKey)
                || string.IsNullOrWhiteSpace(settings.SecretKey))
                throw new Exception("토스 쉐어링크 Access Key와 Secret Key를 입력해 주세요.");
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var data = Encoding.UTF8.GetBytes(Logic.Json.Serialize(settings));
            byte[] protectedData = null;
            try {
                protectedData = ProtectedData.Protect(
                    data, Entropy, DataProtectionScope.CurrentUser);
                // Writing a temporary file first, then replacing or moving it, leaves any earlier
                // file in place instead of half-written.
                var temp = FilePath + ".tmp";
                File.WriteAllBytes(temp, protectedData);
                if (File.Exists(FilePath)) File.Replace(temp, FilePath, null);
                else File.Move(temp, FilePath);
            } finally {
                // Plaintext and ciphertext buffers are zeroed even when protecting or writing
                // fails.
                Array.Clear(data, 0, data.Length);
                if (protectedData != null) Array.Clear(protectedData, 0, protectedData.Length);
            }
        }

        public static bool IsConfigured()
        {
            try {
                var settings = Load();
                return !string.IsNullOrWhiteSpace(settings.AccessKey)
                    && !string.IsNullOrWhiteSpace(settings.SecretKey);
            } catch {
                return false;
            }
        }
    }
}
