/*
 * Keeps the chosen AI model and reasoning effort in a JSON file under local application data, and
 * caches it behind a lock that also guards the last-run receipt. It builds the command line for
 * the AI CLI and reads the model and effort that the CLI reports in its output header. Run records
 * a receipt of requested and reported values in the job folder and in a shared last-run file.
 * SettingsFile can be redirected, which clears both caches so the next read reloads from the new
 * location.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace ThreadsWriter
{
    /// <summary>
    /// These defaults apply when no settings file exists or it cannot be read.
    /// </summary>
    public sealed class AiSettings { public string model = "gpt-6.1-sol", effort = "high"; }
    public sealed class AiRunReceipt
    {
        /// <summary>
        /// True only when both the model line and the effort line were found in the CLI header.
        /// </summary>
        public bool headerVerified;
        public string requestedModel = "", requestedEffort = "", reportedModel = "", reportedEffort = "", state = "", startedAt = "", completedAt = "", persistenceWarning = "";
    }
    public static class AiRuntime
    {
        static readonly object gate = new object();
        public static readonly string[] Models = { "gpt-6.1-sol", "gpt-6-astra", "gpt-6-sol", "gpt-6-luna" };
        public static readonly string[] Efforts = { "low", "medium", "high", "xhigh", "max" };
        /// <summary>
        /// Set when a saved settings file could not be loaded, and cleared by Save or by setting
        /// SettingsFile.
        /// </summary>
        public static string LoadIssue = "";
        static string overrideFile;
        static AiSettings current;
        static AiRunReceipt last;
        public static string SettingsFile
        {
            get { return overrideFile ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ThreadsWriter", "ai-settings.json"); }
            set { lock (gate) { overrideFile = Path.GetFullPath(value); current = null; last = null; LoadIssue = ""; } }
        }
        /// <summary>
        /// The receipt file always lives in the same folder as the settings file.
        /// </summary>
        static string ReceiptFile { get { return Path.Combine(Path.GetDirectoryName(SettingsFile), "ai-last-run.json"); } }
        /// <summary>
        /// Trims and lowercases both values, so " Abc-1 " becomes "abc-1". The model may be any
        /// identifier matching the pattern, not only one from Models, but effort must be in
        /// Efforts. A new instance is returned and the input is left untouched.
        /// </summary>
        public static AiSettings Validate(AiSettings s)
        {
            if (s == null) throw new ArgumentException("AI 설정이 비어 있어요.");
            string model = (s.model ?? "").Trim().ToLowerInvariant(), effort = (s.effort ?? "").Trim().ToLowerInvariant();
            if (!Regex.IsMatch(model, "^[a-z0-9][a-z0-9._-]{0,79}$")) throw new ArgumentException("모델 ID는 영문·숫자·점·밑줄·하이픈 80자 이내로 입력해 주세요.");
            if (!Efforts.Contains(effort)) throw new ArgumentException("추론 수준을 목록에서 선택해 주세요.");
            return new AiSettings { model = model, effort = effort };
        }
        public static AiSettings Current
        {
            get
            {
                lock (gate)
                {
                    // Loads once per cache reset. A file over 8192 bytes, unreadable JSON or a
                    // failed validation leaves the defaults assigned just before and sets
                    // LoadIssue. A copy is returned so callers cannot change the cache.
                    if (current == null)
                    {
                        current = new AiSettings();
                        if (File.Exists(SettingsFile))
                        {
                            try
                            {
                                if (new FileInfo(SettingsFile).Length > 8192) throw new ArgumentException();
                                current = Validate(Logic.Json.Deserialize<AiSettings>(File.ReadAllText(SettingsFile, Encoding.UTF8)));
                            }
                            catch { LoadIssue = "저장된 AI 설정을 읽지 못해 gpt-6.1-sol / high를 사용해요. 설정을 다시 저장해 주세요."; }
                        }
                    }
                    return new AiSettings { model = current.model, effort = current.effort };
                }
            }
        }
        public static AiRunReceipt Last
        {
            get
            {
                lock (gate)
                {
                    // A missing, oversized or unreadable receipt leaves last null, so loading is
                    // tried again on the next call. The JSON round trip hands out a separate copy.
                    if (last == null && File.Exists(ReceiptFile))
                    {
                        try { if (new FileInfo(ReceiptFile).Length < 16384) last = Logic.Json.Deserialize<AiRunReceipt>(File.ReadAllText(ReceiptFile, Encoding.UTF8)); }
                        catch { }
                    }
                    return last == null ? null : Logic.Json.Deserialize<AiRunReceipt>(Logic.Json.Serialize(last));
                }
            }
        }
        /// <summary>
        /// Writes to a uniquely named temporary file beside the target, then replaces or moves it,
        /// so the target holds either the old or the new content. The finally block removes the
        /// temporary file only if that swap failed.
        /// </summary>
        static void WriteAtomic(string path, object data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, Logic.Json.Serialize(data), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        public static void Save(AiSettings s)
        {
            // Validation and the write come before the cache update, so a failed write throws and
            // the cached settings stay as they were.
            AiSettings valid = Validate(s);
            WriteAtomic(SettingsFile, valid);
            lock (gate) { current = valid; LoadIssue = ""; }
        }
        public static string Arguments(string schema, string result, AiSettings settings)
        {
            AiSettings s = Validate(settings);
            // The effort can only be a value from Efforts, so embedding it inside quotes in the
            // config value cannot break the quoting.
            return "exec --ignore-user-config --ephemeral --skip-git-repo-check --sandbox read-only --color never --model " + Logic.Quote(s.model) + " --config " + Logic.Quote("model_reasoning_effort=\"" + s.effort + "\"") + " --output-schema " + Logic.Quote(schema) + " --output-last-message " + Logic.Quote(result) + " -";
        }
        public static AiRunReceipt ParseHeader(string output, AiSettings requested)
        {
            AiSettings s = Validate(requested);
            var receipt = new AiRunReceipt { requestedModel = s.model, requestedEffort = s.effort };
            // Looks for the block between two dashed lines that follows the CLI's version banner,
            // then reads its "model:" and "reasoning effort:" lines. Without that block the
            // receipt carries only the requested values and headerVerified stays false.
            Match m = Regex.Match(output ?? "", "(?s)OpenAI Codex v[^\\r\\n]*\\r?\\n-{4,}\\r?\\n(?<header>.*?)\\r?\\n-{4,}(?:\\r?\\n|$)");
            if (!m.Success) return receipt;
            string header = m.Groups["header"].Value;
            Match model = Regex.Match(header, "(?m)^model:\\s*([a-zA-Z0-9._-]+)\\s*$"), effort = Regex.Match(header, "(?m)^reasoning effort:\\s*([a-zA-Z0-9_-]+)\\s*$");
            if (model.Success) receipt.reportedModel = model.Groups[1].Value.ToLowerInvariant();
            if (effort.Success) receipt.reportedEffort = effort.Groups[1].Value.ToLowerInvariant();
            receipt.headerVerified = model.Success && effort.Success;
            return receipt;
        }
        /// <summary>
        /// The job copy is written first and its errors propagate. Only IO and permission errors on
        /// the shared file become a warning, which is set after the job copy is written.
        /// </summary>
        static void Publish(AiRunReceipt r, string job)
        {
            lock (gate) last = r;
            WriteAtomic(Path.Combine(job, "ai-execution.json"), r);
            try { WriteAtomic(ReceiptFile, r); }
            catch (IOException) { r.persistenceWarning = "최근 실행 기록을 디스크에 저장하지 못했어요."; }
            catch (UnauthorizedAccessException) { r.persistenceWarning = "최근 실행 기록 저장 권한을 확인해 주세요."; }
        }
        /// <summary>
        /// Validated settings are saved into the job folder, then a "running" receipt is published
        /// before the CLI starts. The callback updates that same receipt object, which last also
        /// points to, so Last reflects the reported values as they arrive. The finally block
        /// publishes the final state and completion time whatever the outcome.
        /// </summary>
        public static async Task Run(string schema, string result, string prompt, string job, CancellationToken ct, int seconds, AiSettings requested)
        {
            AiSettings s = Validate(requested);
            var receipt = new AiRunReceipt { requestedModel = s.model, requestedEffort = s.effort, state = "running", startedAt = DateTimeOffset.Now.ToString("o") };
            WriteAtomic(Path.Combine(job, "ai-settings.json"), s);
            Publish(receipt, job);
            try
            {
                await Logic.Run(Logic.CodexPath(), Arguments(schema, result, s), prompt, job, ct, seconds, diagnostic =>
                {
                    AiRunReceipt header = ParseHeader(diagnostic, s);
                    receipt.reportedModel = header.reportedModel; receipt.reportedEffort = header.reportedEffort; receipt.headerVerified = header.headerVerified;
                });
                // A cancellation that arrives just as the CLI returns is still recorded as
                // cancelled.
                ct.ThrowIfCancellationRequested();
                // The mismatch check runs only when the header was fully read; if it was not, the
                // run counts as completed without comparing values.
                if (receipt.headerVerified && (receipt.reportedModel != s.model || receipt.reportedEffort != s.effort)) throw new Exception("CLI 실행값이 요청한 모델·추론 수준과 달라 결과를 적용하지 않았어요. AI 설정을 확인해 주세요.");
                receipt.state = "completed";
            }
            catch (OperationCanceledException) { receipt.state = "cancelled"; throw; }
            catch { receipt.state = "failed"; throw; }
            finally { receipt.completedAt = DateTimeOffset.Now.ToString("o"); Publish(receipt, job); }
        }
    }
}
