/*
 * Keeps the chat-bot connection settings in a per-user file encrypted with ProtectedData in
 * CurrentUser scope, using a fixed entropy value. Save validates the settings, serializes them to
 * JSON, encrypts them and writes them atomically. Load reverses those steps and rejects content
 * that fails validation. Decrypted byte buffers are zeroed in finally blocks.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ThreadsWriter
{
    public sealed class DiscordBotSettings
    {
        public string token = "";
        /// <summary>
        /// These placeholders fail Id, so default settings never pass Validate.
        /// </summary>
        public string guildId = "YOUR_GUILD_ID";
        public string channelId = "YOUR_CHANNEL_ID";
        public string botId = "";
        public string botName = "핫딜알리미";
        public string channelName = "";
        public string checkedAt = "";
        /// <summary>
        /// The install these settings belong to (SourceFor); nothing in this program writes it.
        /// </summary>
        public string source = "";
    }

    public static class DiscordSettingsStore
    {
        private static readonly byte[] entropy = Encoding.UTF8.GetBytes("ThreadsWriter/Discord/v1");
        /// <summary>
        /// When non-null, replaces the default file location returned by FilePath.
        /// </summary>
        private static string overridePath;

        public static string Root
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ThreadsWriter");
            }
        }

        public static string FilePath
        {
            get { return overridePath ?? Path.Combine(Root, "discord-bot.bin"); }
        }

        /// <summary>
        /// Accepts only 16 to 22 ASCII digits; null is treated as empty and fails, "123" fails and
        /// an 18-digit string passes.
        /// </summary>
        public static bool Id(string s) { return Regex.IsMatch(s ?? "", "^[0-9]{16,22}$"); }

        /// <summary>
        /// The token must be 20 to 256 characters from letters, digits, underscore, dot and hyphen.
        /// bound additionally requires a valid botId; Save and Load both pass true. Every failure
        /// raises the same message.
        /// </summary>
        public static void Validate(DiscordBotSettings s, bool bound = false)
        {
            if (s == null || !Id(s.guildId) || !Id(s.channelId) ||
                !Regex.IsMatch(s.token ?? "", "^[A-Za-z0-9_.-]{20,256}$") ||
                (bound && !Id(s.botId)))
                throw new Exception("봇 토큰과 서버·채널 ID를 입력하고 연결을 확인해 주세요.");
        }

        /// <summary>
        /// The source of an install: the SHA-256 of the place and the folders it stands in.
        /// </summary>
        public static string SourceFor(string place, string[] roots)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(place + "\n" + string.Join("\n", roots)))).Replace("-", "");
        }

        public static DiscordBotSettings Load() { return Load(FilePath); }
        public static void Save(DiscordBotSettings s) { Save(s, FilePath); }
        /// <summary>
        /// file may name another settings file of the same form, such as the hashtag channel's.
        /// </summary>
        public static DiscordBotSettings Load(string file)
        {
            // A missing file yields default settings, which are returned without validation.
            if (!File.Exists(file)) return new DiscordBotSettings();
            byte[] protectedBytes = File.ReadAllBytes(file);
            // Decryption happens before the try, so a file from another user or a corrupt file
            // throws with no plain buffer to clear.
            byte[] plain = ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
            try
            {
                string text = Encoding.UTF8.GetString(plain);
                var result = Logic.Json.Deserialize<DiscordBotSettings>(text);
                // A file that decrypts but lacks a valid botId or other field throws here.
                Validate(result, true);
                return result;
            }
            finally { Array.Clear(plain, 0, plain.Length); }
        }

        public static void Save(DiscordBotSettings s, string file)
        {
            // Validating first means invalid settings are never written.
            Validate(s, true);
            byte[] plain = Encoding.UTF8.GetBytes(Logic.Json.Serialize(s));
            try
            {
                byte[] protectedBytes = ProtectedData.Protect(plain, entropy,
                    DataProtectionScope.CurrentUser);
                DiscordFiles.Atomic(file, protectedBytes);
            }
            finally { Array.Clear(plain, 0, plain.Length); }
        }
    }
}
