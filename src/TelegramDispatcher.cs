/*
 * Keeps scheduled chat posts in a JSON file and guards it with a companion lock file that stays
 * open with no sharing for the object's lifetime, so a second instance fails at construction. The
 * constructor validates the file, turns jobs left in "sending" into "unknown", marks overdue jobs
 * as missed and may restore auto-sending. Add, Cancel, Reschedule, Start and Pause change the list
 * and persist it through Save. A caller calls Tick repeatedly; Tick picks the earliest due job and
 * hands it to Deliver, which sends parts in order and sorts failures into unknown, retry or
 * failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ThreadsWriter
{
    public sealed class TelegramDispatcher : IDisposable
    {
        readonly string path;
        readonly Func<TelegramSettings> settings;
        readonly Func<DateTimeOffset> clock;
        readonly Func<TelegramSettings, CancellationToken, Task<TelegramSettings>> check;
        readonly Func<TelegramSettings, string, CancellationToken, Task<string>> post;
        /// <summary>
        /// Cancelled by Dispose and passed to both the check and send delegates, so in-flight
        /// network calls can abort.
        /// </summary>
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// Released by Dispose, or at the end of Deliver when Dispose happens mid-send.
        /// </summary>
        FileStream lease;
        List<TelegramJob> jobs;
        bool disposed;
        bool autoStart;
        string resumeChat = "", resumeBot = "";
        /// <summary>
        /// Bumped by Pause and Suspend; Deliver compares its earlier copy to decide whether a
        /// rate-limit retry may re-arm.
        /// </summary>
        int pauseSerial;
        /// <summary>
        /// Set from a rate-limit wait; Tick does nothing until the clock passes it, whichever job
        /// is due.
        /// </summary>
        DateTimeOffset cooldown = DateTimeOffset.MinValue;
        public bool Armed { get; private set; }
        public bool Sending { get; private set; }
        public string Notice { get; private set; }
        /// <summary>
        /// Passes the list through a serialize/deserialize round trip rather than returning the
        /// live list.
        /// </summary>
        public TelegramJob[] Jobs { get { return DiscordFiles.Json.Deserialize<TelegramJob[]>(DiscordFiles.Json.Serialize(jobs)); } }
        /// <summary>
        /// Only the last 300 jobs; with 250 jobs, Skip(0) returns all of them.
        /// </summary>
        public TelegramJob[] Recent { get { return DiscordFiles.Json.Deserialize<TelegramJob[]>(DiscordFiles.Json.Serialize(jobs.Skip(Math.Max(0, jobs.Count - 300)))); } }
        public int Count { get { return jobs.Count; } }
        public TelegramJob Snapshot(string id) { return DiscordFiles.Json.Deserialize<TelegramJob>(DiscordFiles.Json.Serialize(Find(id))); }

        /// <summary>
        /// Each null argument falls back to the real queue file, settings store, UTC clock and API
        /// calls.
        /// </summary>
        public TelegramDispatcher(string file = null, Func<TelegramSettings> load = null, Func<DateTimeOffset> now = null, Func<TelegramSettings, CancellationToken, Task<TelegramSettings>> validate = null, Func<TelegramSettings, string, CancellationToken, Task<string>> send = null)
        {
            path = file ?? Path.Combine(DiscordSettingsStore.Root, "telegram-queue.json");
            settings = load ?? TelegramSettingsStore.Load;
            clock = now ?? (() => DateTimeOffset.UtcNow);
            check = validate ?? TelegramApi.Check;
            post = send ?? TelegramApi.Send;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // FileShare.None makes a second open fail with IOException while this instance holds
            // the lock.
            try { lease = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { throw new Exception("다른 글공방 창이 텔레그램 예약 목록을 사용하고 있어요."); }
            // Any failure in reading, validating, restoring or saving releases the lock before
            // rethrowing one general message.
            try
            {
                TelegramQueueState q;
                if (File.Exists(path))
                {
                    string raw = File.ReadAllText(path, Encoding.UTF8);
                    var shape = DiscordFiles.Json.Deserialize<Dictionary<string, object>>(raw);
                    // Checks the raw keys first, so a missing field or a non-bool autoStart is
                    // rejected instead of falling back to a default.
                    if (shape == null || !shape.ContainsKey("version") || !shape.ContainsKey("autoStart") || !(shape["autoStart"] is bool) || !shape.ContainsKey("jobs")) throw new Exception("목록 형식 오류");
                    q = DiscordFiles.Json.Deserialize<TelegramQueueState>(raw);
                }
                else q = new TelegramQueueState();
                // One bad job rejects the whole file. nextPart may equal parts.Length, meaning
                // every part was sent.
                if (q == null || q.version != 1 || q.jobs == null || q.jobs.Count > 10000 || q.jobs.Any(j => j == null || !Regex.IsMatch(j.id ?? "", "^[a-f0-9]{32}$") || !TelegramSettingsStore.NumericId(j.chatId) || !TelegramSettingsStore.NumericId(j.botId) || j.parts == null || j.parts.Length < 1 || j.parts.Any(p => string.IsNullOrEmpty(p) || p.Length > 4096) || j.messageIds == null || j.messageIds.Any(id => !TelegramSettingsStore.NumericId(id)) || j.nextPart < 0 || j.nextPart > j.parts.Length)) throw new Exception("목록 형식 오류");
                jobs = q.jobs; autoStart = q.autoStart; resumeChat = q.chatId; resumeBot = q.botId;
                bool interrupted = false;
                foreach (TelegramJob j in jobs)
                {
                    // The result is discarded; the call only makes an unreadable time throw into
                    // the outer catch.
                    DateTimeOffset.Parse(j.scheduledAt, CultureInfo.InvariantCulture);
                    // A job cut off mid-send may have partly reached the chat, so it becomes
                    // "unknown" and is never resent automatically.
                    if (j.status == "sending") { j.status = "unknown"; j.error = "전송 중 프로그램이 종료됐어요. 텔레그램에서 확인하세요. 자동 재전송하지 않습니다."; interrupted = true; }
                }
                MarkOverdue();
                Notice = "자동 발송 중지 · 예약을 추가하면 시작해요.";
                if (interrupted) { autoStart = false; Notice = "중단된 글의 전송 여부를 확인해 주세요."; }
                if (autoStart)
                {
                    // Auto-sending is restored only if the current bot and chat equal the saved
                    // pair and every queued job matches them.
                    try { TelegramSettings s = settings(); TelegramSettingsStore.Validate(s, true); if (s.chatId != resumeChat || s.botId != resumeBot) throw new Exception("저장된 봇·대화방과 현재 설정이 달라요."); CheckQueued(s); Armed = true; Notice = "저장된 자동 발송 상태를 복원했어요."; }
                    catch (Exception ex) { autoStart = false; Notice = ex.Message; }
                }
                // Persists the status changes made above immediately.
                Save();
            }
            catch { lease.Dispose(); lease = null; throw new Exception("텔레그램 예약 목록을 읽지 못했어요. 기존 파일을 보존했어요."); }
        }
        void Save()
        {
            // A failed write also stops auto-sending before the exception propagates.
            try { DiscordFiles.Atomic(path, Encoding.UTF8.GetBytes(DiscordFiles.Json.Serialize(new TelegramQueueState { autoStart = autoStart, chatId = resumeChat, botId = resumeBot, jobs = jobs }))); }
            catch { Armed = false; autoStart = false; throw; }
        }
        void Active() { if (disposed) throw new ObjectDisposedException("TelegramDispatcher"); }
        void Match(TelegramJob j, TelegramSettings s)
        {
            TelegramSettingsStore.Validate(s, true);
            if (j.chatId != s.chatId || j.botId != s.botId) throw new Exception("예약의 봇·대화방과 현재 설정이 달라요. 원래 설정으로 복원하거나 예약을 취소하세요.");
        }
        void CheckQueued(TelegramSettings s) { foreach (TelegramJob j in jobs.Where(x => x.status == "queued")) Match(j, s); }
        void MarkOverdue()
        {
            // Queued jobs at or past their time become missed, so arming after a restart does not
            // post a backlog at once.
            foreach (TelegramJob j in jobs.Where(x => x.status == "queued" && DateTimeOffset.Parse(x.scheduledAt) <= clock()))
            {
                j.status = "missed"; j.error = "예약 시각이 지났어요. 이 글의 시간을 새로 지정하세요.";
            }
        }
        void Arm(TelegramSettings s) { Armed = true; autoStart = true; resumeChat = s.chatId; resumeBot = s.botId; Notice = "자동 발송 중 · 재실행 후에도 상태가 유지돼요."; }
        TelegramJob Find(string id)
        {
            TelegramJob j = jobs.SingleOrDefault(x => x.id == id);
            if (j == null) throw new Exception("예약을 찾지 못했어요.");
            return j;
        }
        public string LastQueuedAt(TelegramSettings s)
        {
            // Also counts jobs being sent, and only those for the same bot and chat.
            TelegramJob j = jobs.Where(x => (x.status == "queued" || x.status == "sending") && x.botId == s.botId && x.chatId == s.chatId).OrderByDescending(x => DateTimeOffset.Parse(x.scheduledAt)).FirstOrDefault();
            return j == null ? "" : j.scheduledAt;
        }
        public DateTimeOffset PlannedAt(DateTimeOffset first, bool afterLast, int minutes)
        {
            Active();
            TelegramSettings s = settings();
            TelegramSettingsStore.Validate(s, true);
            if (minutes < 1 || minutes > 10080) throw new Exception("발송 간격은 1분~7일로 입력하세요.");
            // Example: the last queued job is at 10:00 and minutes is 30, so first becomes 10:30.
            // With no such job, the given time is kept.
            if (afterLast) { string last = LastQueuedAt(s); if (last != "") first = DateTimeOffset.Parse(last).AddMinutes(minutes); }
            if (first <= clock()) throw new Exception("예약 시각이 지났어요. 앞으로의 시각을 입력하세요.");
            return first;
        }
        public TelegramJob Add(Draft draft, DateTimeOffset at, bool afterLast, int minutes)
        {
            Active();
            TelegramSettings s = settings();
            TelegramSettingsStore.Validate(s, true);
            CheckQueued(s);
            at = PlannedAt(at, afterLast, minutes);
            string[] parts = DiscordText.FromDraft(draft);
            // The hash covers chat, bot and text, so the same text may still be queued for another
            // chat.
            string hash = DiscordFiles.Hash(s.chatId + "|" + s.botId + "|" + string.Join("\n", parts));
            // Cancelled jobs don't block a duplicate; missed, failed and sent ones do.
            if (jobs.Any(j => j.hash == hash && j.status != "cancelled")) throw new Exception("같은 글이 이미 텔레그램 발송 목록에 있어요.");
            TelegramJob job = new TelegramJob
            {
                id = Guid.NewGuid().ToString("N"),
                hash = hash,
                label = string.IsNullOrWhiteSpace(draft.product) ? (draft.title != "" ? draft.title : "일상 공감글") : draft.product,
                chatId = s.chatId,
                botId = s.botId,
                scheduledAt = at.ToString("o"),
                createdAt = clock().ToString("o"),
                parts = parts
            };
            // Runs before the new job is added; the new job's time is already known to be in the
            // future.
            MarkOverdue();
            jobs.Add(job);
            Arm(s);
            // Removes the job if the write fails; Save's own catch has already turned arming back
            // off.
            try { Save(); }
            catch { jobs.Remove(job); throw; }
            return job;
        }
        public void Cancel(string id)
        {
            Active();
            TelegramJob j = Find(id);
            // Sent, sending and unknown records are kept so their history and message ids stay
            // intact.
            if (new[] { "queued", "missed", "failed" }.Contains(j.status) == false) throw new Exception("발송 중·완료·확인 필요 기록은 취소할 수 없어요.");
            j.status = "cancelled"; j.error = "예약을 취소했어요. 이미 보낸 메시지는 삭제하지 않습니다.";
            Save();
        }
        public void Reschedule(string id, DateTimeOffset at)
        {
            Active();
            TelegramJob j = Find(id);
            if (new[] { "queued", "missed", "failed" }.Contains(j.status) == false || at <= clock()) throw new Exception("변경할 예약과 미래 시각을 확인하세요.");
            TelegramSettings s = settings(); Match(j, s); CheckQueued(s);
            // Other stale jobs are marked missed first, so arming does not fire them.
            MarkOverdue(); j.status = "queued"; j.scheduledAt = at.ToString("o"); j.error = "";
            // Clearing attempts gives the job a fresh set of three rate-limit retries.
            j.retryAt = ""; j.attempts = 0; Arm(s); Save();
        }
        public void Start()
        {
            Active();
            TelegramSettings s = settings();
            TelegramSettingsStore.Validate(s, true);
            CheckQueued(s);
            MarkOverdue();
            Arm(s); Save();
        }
        public void Pause()
        {
            Active();
            pauseSerial++;
            Armed = false; autoStart = false; Notice = "자동 발송을 중지했어요."; Save();
        }
        /// <summary>
        /// Unlike Pause, nothing is saved, so the stored autoStart flag survives for the next run.
        /// </summary>
        public void Suspend() { pauseSerial++; Armed = false; }
        public async Task Tick()
        {
            if (disposed || !Armed || Sending || clock() < cooldown) return;
            // The earliest scheduled queued job whose time and any retry wait have both passed.
            TelegramJob j = jobs.Where(x => x.status == "queued" && DateTimeOffset.Parse(x.scheduledAt) <= clock() && (x.retryAt == "" || DateTimeOffset.Parse(x.retryAt) <= clock())).OrderBy(x => DateTimeOffset.Parse(x.scheduledAt)).FirstOrDefault();
            if (j == null) return;
            // The 90-second grace applies only to jobs never started or retried. Example: scheduled
            // 10:00 and checked at 10:02 gives 120 seconds, so the job becomes missed. A job
            // resumed after a rate-limit wait keeps going.
            if (j.startedAt == "" && j.retryAt == "" && (clock() - DateTimeOffset.Parse(j.scheduledAt)).TotalSeconds > 90) { j.status = "missed"; j.error = "예약 시각이 지났어요. 새 시각을 지정하세요."; Save(); return; }
            await Deliver(j);
        }
        public async Task Test()
        {
            Active();
            if (Sending) throw new Exception("현재 전송이 끝난 뒤 테스트하세요.");
            TelegramSettings s = settings(); TelegramSettingsStore.Validate(s, true);
            TelegramJob t = new TelegramJob { id = Guid.NewGuid().ToString("N"), label = "연결 테스트 메시지", chatId = s.chatId, botId = s.botId, scheduledAt = clock().ToString("o"), createdAt = clock().ToString("o"), parts = new[] { "글공방 텔레그램 연결 테스트 🔔\n" + clock().ToOffset(TimeSpan.FromHours(9)).ToString("yyyy-MM-dd HH:mm:ss") + " KST" } };
            // Saved before sending, so a crash leaves a record that the next start marks unknown.
            jobs.Add(t); Save();
            await Deliver(t);
        }
        async Task Deliver(TelegramJob j)
        {
            // Captures arming and the pause count before awaiting, so a pause during the send can
            // be detected afterwards.
            Sending = true; bool arm = Armed; int serial = pauseSerial; bool submitting = false;
            try
            {
                TelegramSettings s = settings(); Match(j, s);
                // Checks the returned settings, then reloads settings after the await in case they
                // changed during the check.
                TelegramSettings verified = await check(s, stop.Token); Match(j, verified); Match(j, settings());
                // Written before the first post, which lets a restart tell that a send was
                // interrupted.
                j.status = "sending"; if (j.startedAt == "") j.startedAt = clock().ToString("o"); j.error = ""; Save();
                for (int i = j.nextPart; i < j.parts.Length; i++)
                {
                    // True only while a post is in flight; a throw there makes the outcome
                    // uncertain unless the API error is definitive.
                    submitting = true;
                    string id = await post(s, j.parts[i], stop.Token);
                    // Progress is saved after each part, so a retry resumes at nextPart instead of
                    // repeating earlier parts.
                    j.messageIds.Add(id); j.nextPart = i + 1; Save(); submitting = false;
                }
                j.status = "sent"; j.sentAt = clock().ToString("o"); j.retryAt = ""; Save(); Notice = "텔레그램이 발송을 승인했어요: " + j.label;
            }
            catch (Exception ex)
            {
                Armed = false;
                TelegramApiException te = ex as TelegramApiException;
                if (submitting && (te == null || !te.definitive)) { j.status = "unknown"; j.error = "전송 결과가 불확실해요. 텔레그램에서 확인하세요. 자동 재전송하지 않습니다."; }
                else if (te != null && te.retryAfter > 0 && ++j.attempts <= 3 && !disposed)
                {
                    // Example: retryAfter 30 pauses every job for 30 seconds. A fourth rate-limit
                    // makes ++attempts equal 4, which exceeds 3, so the job falls to failed.
                    j.status = "queued"; cooldown = clock().AddSeconds(te.retryAfter); j.retryAt = cooldown.ToString("o");
                    // Re-arms only if sending was armed before and no pause or suspend happened
                    // during the send.
                    j.error = te.Message; Armed = arm && serial == pauseSerial;
                }
                else { j.status = "failed"; j.error = ex is OperationCanceledException ? "종료로 중단됐어요." : ex.Message; }
                // autoStart follows Armed, so a failure is saved as stopped.
                Notice = j.error; autoStart = Armed;
                // A failed write is swallowed here so the original error is not replaced.
                try { Save(); } catch { Notice = "발송 기록 저장에 실패했어요. 텔레그램을 확인하세요."; }
            }
            finally
            {
                Sending = false;
                // Completes a lock release that Dispose skipped because a send was running.
                if (disposed && lease != null) { lease.Dispose(); lease = null; }
            }
        }
        public void Dispose()
        {
            if (disposed) return;
            disposed = true; Armed = false; stop.Cancel();
            // While a send is running, the lock is released by Deliver's finally block instead.
            if (!Sending && lease != null) { lease.Dispose(); lease = null; }
        }
    }
}
