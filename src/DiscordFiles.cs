/*
 * Shared helpers and data types for the chat-bot code: a JSON serializer, an atomic file writer
 * and a SHA-256 hex hasher. It also defines an exception that carries a definitive flag and a
 * retry delay, and a record describing a sent message.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using ThreadsWriter.Updates;

namespace ThreadsWriter
{
    public static class DiscordFiles
    {
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer
        { MaxJsonLength = 67108864 };
        public static void Atomic(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A unique temporary name beside the target keeps the staging file in the same
            // directory; CreateNew fails rather than overwrite an existing file.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { f.Write(data, 0, data.Length); f.Flush(true); }
                UpdateCore.InstallFile(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        public static string Hash(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }
    }

    public sealed class DiscordApiException : Exception
    {
        public readonly bool definitive;
        /// <summary>
        /// Stays 0 unless a delay is passed to the constructor.
        /// </summary>
        public readonly double retryAfter;
        public DiscordApiException(string message, bool known, double retry = 0)
            : base(message) { definitive = known; retryAfter = retry; }
    }

    public sealed class DiscordSent
    {
        public string id = "";
        public string channelId = "";
        public string authorId = "";
        public string content = "";
        public string nonce = "";
        public string imageName = "";
        public long imageSize;
    }
}
