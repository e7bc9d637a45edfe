/*
 * Keeps a JSON-saved queue of reservation jobs and passes them one at a time to an injected
 * gateway delegate, with an exclusive lock file so only one instance can open the queue. Each job
 * moves through statuses that are saved before and after every gateway call. If the process stops
 * partway, the next load finds a job still marked transferring or committing, marks it unknown and
 * sets the safety stop. While that stop is set, nothing is added or sent until the user calls
 * Recheck or ConfirmNotStored. The Sending flag keeps Tick and Recheck from overlapping.
 * NaverBrowserResponse is a plain data holder.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using System.Collections.Generic;
using System.Windows.Forms;
namespace ThreadsWriter{
public sealed class NaverDispatcher : IDisposable {
    private readonly string path;
    private readonly CancellationTokenSource stop = new CancellationTokenSource();
    /// <summary>
    /// The gateway gets a copy of the job, a callback to run just before the commit step, and the
    /// dispatcher's cancellation token. Tick's callback records the commit attempt, and Recheck's
    /// callback throws.
    /// </summary>
    private readonly Func<NaverJob,Action,CancellationToken,Task<NaverReservationResult>> reserve;
    private readonly Func<string> blog;
    private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// Opened with FileShare.None and held for the whole lifetime, so a second instance fails in
    /// its constructor. It is released in Dispose, or in the finally of Tick or Recheck when
    /// disposal happened during a send.
    /// </summary>
    private FileStream lease;
    private NaverQueueState state;
    private bool disposed;
    public bool Sending{get;private set;}
    public bool Armed{get;private set;}
    public string Notice{get;private set;}
    public string FirstAt{get{return state.firstAt;}}
    public bool SafetyStopped{get{return state.safetyStopped;}}
    /// <summary>
    /// Serializing and deserializing again returns a deep copy, so callers cannot change the live
    /// queue.
    /// </summary>
    public NaverJob[] Jobs{get{return DiscordFiles.Json.Deserialize<NaverJob[]>(DiscordFiles.Json.Serialize(state.jobs));}}
    public NaverDispatcher(Func<NaverJob,Action,CancellationToken,Task<NaverReservationResult>> gateway,
        string file=null,Func<string> currentBlog=null,Func<DateTimeOffset> now=null) {
        path=file ?? Path.Combine(DiscordSettingsStore.Root,"naver-queue.json");
        blog=currentBlog ?? delegate{return NaverText.BlogId(SiteLinkSettingsStore.Load().NaverUrl);};
        clock=now ?? delegate{return DateTimeOffset.UtcNow;};
        if(gateway==null) throw new ArgumentNullException("gateway");
        reserve=gateway;Directory.CreateDirectory(Path.GetDirectoryName(path));
        // An IOException here means another holder has the lock file open, and it becomes a
        // user-facing message.
        try{lease=new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
        catch(IOException){throw new Exception("다른 글공방 창이 네이버 예약 목록을 사용하고 있어요.");}
        try{
            // Every validation failure below reaches the catch, which releases the lock and throws
            // before Save runs. The existing file is therefore never overwritten with a rejected
            // state.
            state=File.Exists(path) ? DiscordFiles.Json.Deserialize<NaverQueueState>(File.ReadAllText(path,Encoding.UTF8)) : new NaverQueueState();
            if(state==null || state.version!=1 || state.intervalMinutes!=NaverText.IntervalMinutes || state.jobs==null || state.jobs.Count>2000) throw new Exception("네이버 예약 목록 형식 오류");
            foreach(NaverJob j in state.jobs){
                if(j==null || !Regex.IsMatch(j.id??"","^[a-f0-9]{32}$") || j.publication==null || j.draft==null ||
                    !Regex.IsMatch(j.blogId??"","^[A-Za-z0-9_-]{1,40}$") || !new[]{"public","private"}.Contains(j.visibility) ||
                    !new[]{"queued","transferring","committing","scheduled","login_required","failed","unknown","missed","cancelled"}.Contains(j.status) ||
                    j.publication.title.Length<1 || j.publication.title.Length>100 || j.publication.body.Length>20000 ||
                    j.publication.html.Length>1048576) throw new Exception("네이버 예약 항목 오류");
                RichBody.Check(j.publication.document);
                // The plain text and HTML must rebuild exactly from the document, and the hash
                // must match blogId, title and body. A hand-edited entry makes the whole load
                // fail.
                if(RichBody.Text(j.publication.document)!=j.publication.body || RichBody.Html(j.publication.document)!=j.publication.html ||
                    j.hash!=DiscordFiles.Hash(j.blogId+"|"+j.publication.title+"|"+j.publication.body)) throw new Exception("예약 원문 또는 서식이 변경됐어요.");
                // This line only checks that the timestamp parses; a bad value throws and rejects
                // the file.
                DateTimeOffset.Parse(j.scheduledFor,CultureInfo.InvariantCulture);
                // A job left mid-transfer may or may not be stored on the blog. It is never
                // retried automatically and instead needs manual review.
                if(j.status=="transferring" || j.status=="committing") {
                    j.status="unknown";j.error="이전 예약 저장이 중단됐어요. 실제 네이버 예약 목록부터 확인하세요. 자동 재전송하지 않습니다.";
                    state.safetyStopped=true;state.autoStart=false;
                }
            }
            if(state.jobs.Any(j=>j.status=="unknown")){state.safetyStopped=true;state.autoStart=false;}
            Armed=state.autoStart && !state.safetyStopped;
            // A saved auto-start is cancelled and the safety stop is set when the configured blog
            // no longer matches the one the queue was armed for.
            if(Armed && state.blogId!=blog()) {
                Armed=false;state.autoStart=false;state.safetyStopped=true;
                Notice="저장된 예약 대상과 현재 블로그가 달라요. MY CHANNELS 주소를 확인하세요.";
            }
            if(Notice==null) Notice=Armed ? "저장된 네이버 예약 처리 상태를 복원했어요." : "글을 추가하면 네이버 자체 예약에 순서대로 저장해요.";
            // Saves at once so the converted statuses and flags are on disk even if no other call
            // follows.
            Save();
        }catch{lease.Dispose();lease=null;throw new Exception("네이버 예약 목록을 읽지 못해 기존 파일을 보존하고 중단했어요.");}
    }
    private void Active(){if(disposed)throw new ObjectDisposedException("NaverDispatcher");}
    private void Save(){DiscordFiles.Atomic(path,Encoding.UTF8.GetBytes(DiscordFiles.Json.Serialize(state)));}
    public void ReportProgress(string id,string stage) {
        // Updates memory only and is never saved. Calls outside a send, or with a stage over 200
        // characters, are ignored.
        if(disposed || !Sending || string.IsNullOrWhiteSpace(stage) || stage.Length>200) return;
        NaverJob j=state.jobs.SingleOrDefault(x=>x.id==id);
        if(j==null || !new[]{"transferring","committing","unknown"}.Contains(j.status)) return;
        j.stage=stage;Notice="진행 중: "+stage;
    }
    public void SetFirst(string at){Active();NaverText.Parse(at);state.firstAt=at;Save();}
    public DateTimeOffset PlannedAt(string first) {
        Active();string id=blog();DateTimeOffset now=clock();
        // The next slot is one hour after the latest future, non-cancelled job for the current
        // blog. For example, jobs at 10:00 and 11:00 give 12:00. With none, the parsed first time
        // is used.
        DateTimeOffset[] old=state.jobs.Where(j=>j.blogId==id && j.status!="cancelled" && DateTimeOffset.Parse(j.scheduledFor)>now)
            .Select(j=>DateTimeOffset.Parse(j.scheduledFor)).ToArray();
        return old.Length>0 ? old.Max().AddHours(1) : NaverText.Parse(first);
    }
    public NaverJob Add(Draft draft,string first,bool includeLink,string visibility="public") {
        Active();
        if(state.safetyStopped) throw new Exception("확인 필요 항목을 먼저 확인한 뒤 예약 처리를 시작해 주세요.");
        if(state.jobs.Count>=2000) throw new Exception("네이버 예약 기록이 너무 많아요.");
        if(!new[]{"public","private"}.Contains(visibility)) throw new Exception("공개 범위를 확인해 주세요.");
        string id=blog();NaverPublication p=NaverText.Compose(draft,includeLink);
        DateTimeOffset at=PlannedAt(first);
        // The planned time must be more than 15 minutes ahead, leaving room for the gateway to
        // finish.
        if(at<=clock().AddMinutes(15)) throw new Exception("첫 예약 시각은 현재부터 15분보다 뒤로 지정해 주세요.");
        string hash=DiscordFiles.Hash(id+"|"+p.title+"|"+p.body);
        // Cancelled jobs are skipped, so text that was cancelled can be queued again.
        if(state.jobs.Any(x=>x.hash==hash && x.status!="cancelled")) throw new Exception("같은 글이 이미 네이버 예약 목록에 있어요.");
        NaverJob j=new NaverJob{id=Guid.NewGuid().ToString("N"),hash=hash,blogId=id,
            scheduledFor=at.ToString("o"),createdAt=clock().ToString("o"),includeLink=includeLink,visibility=visibility,draft=WritingService.Clone(draft),publication=p};
        state.jobs.Add(j);state.firstAt=first;state.blogId=id;state.autoStart=true;Armed=true;
        // Removes the job if the write fails, so the in-memory list holds no entry the file lacks.
        try{Save();}catch{state.jobs.Remove(j);Armed=false;throw;}
        Notice="예약 목록에 추가했어요. 네이버 자체 예약 저장을 시작해요.";
        return Snapshot(j.id);
    }
    private NaverJob Find(string id){return state.jobs.Single(j=>j.id==id);}
    public NaverJob Snapshot(string id){return DiscordFiles.Json.Deserialize<NaverJob>(DiscordFiles.Json.Serialize(Find(id)));}
    public void Pause() {
        // A send already in progress still runs to the end, because Tick checks Armed only before
        // it starts.
        Active();Armed=false;state.autoStart=false;Save();
        Notice=Sending ? "현재 처리 중인 항목 확인 후 멈춰요." : "네이버 예약 목록 처리를 중지했어요. 이미 네이버에 저장한 예약은 유지됩니다.";
    }
    public void Start() {
        Active();
        if(Sending) throw new Exception("현재 저장이 끝난 뒤 시작해 주세요.");
        if(state.jobs.Any(j=>j.status=="unknown")) throw new Exception("확인 필요 항목을 네이버에서 확인해 주세요. 같은 글을 자동 재전송하지 않습니다.");
        string id=blog();
        // Jobs that can still be sent must belong to the current blog, which is then recorded as
        // the armed target.
        if(state.jobs.Any(j=>new[]{"queued","login_required","failed","missed"}.Contains(j.status) && j.blogId!=id)) throw new Exception("대기 글의 블로그와 현재 MY CHANNELS 주소가 달라요.");
        foreach(NaverJob j in state.jobs.Where(j=>j.status=="login_required")) j.status="queued";
        state.safetyStopped=false;state.blogId=id;state.autoStart=true;Armed=true;Save();
    }
    public void Cancel(string id) {
        Active();NaverJob j=Find(id);
        // Only jobs never handed to the gateway, or that failed before commit, can be cancelled
        // locally.
        if(!new[]{"queued","login_required","failed","missed"}.Contains(j.status)) throw new Exception("처리 중·저장 완료·확인 필요 예약은 여기서 취소하지 않아요. 네이버에서 실제 상태를 확인하세요.");
        j.status="cancelled";Save();
    }
    public void ConfirmNotStored(string id) {
        Active();if(Sending)throw new Exception("현재 확인이 끝난 뒤 처리해 주세요.");
        NaverJob j=Find(id);if(j.status!="unknown")throw new Exception("확인 필요 항목만 처리할 수 있어요.");
        j.status="cancelled";j.error="사용자가 네이버에서 미저장을 직접 확인하고 로컬 목록만 취소했어요.";
        // The safety stop clears only when no unknown job is left.
        state.safetyStopped=state.jobs.Any(x=>x.status=="unknown");Save();
    }
    public async Task Recheck(string id) {
        Active();if(Sending)throw new Exception("현재 확인이 끝난 뒤 시도해 주세요.");
        NaverJob j=Find(id);if(j.status!="unknown")throw new Exception("확인 필요 항목만 다시 확인해요.");
        if(j.blogId!=blog())throw new Exception("예약 대상 블로그가 다릅니다.");Sending=true;
        try{
            // inspectOnly asks the gateway to check an existing reservation. The throwing callback
            // means any attempt to commit ends in the catch.
            NaverJob snap=Snapshot(id);snap.inspectOnly=true;
            NaverReservationResult result=await reserve(snap,
                delegate{throw new Exception("다시 확인에서는 발행을 요청할 수 없어요.");},stop.Token).ConfigureAwait(true);
            // Throws when the evidence does not match. The job then keeps its unknown status and
            // the message is recorded.
            NaverText.ValidateEvidence(j,result);
            j.status="scheduled";j.evidence=result;j.reservationLabel=result.reservationLabel;j.verifiedAt=clock().ToString("o");
            j.error="";state.safetyStopped=state.jobs.Any(x=>x.status=="unknown");Save();Notice="기존 네이버 예약의 원문을 확인했어요.";
        }catch(Exception x){j.error=x.Message;Save();Notice=x.Message;}
        finally{Sending=false;if(disposed && lease!=null){lease.Dispose();lease=null;}}
    }
    public void Reschedule(string id,string at) {
        Active();NaverJob j=Find(id);DateTimeOffset t=NaverText.Parse(at);
        if(!new[]{"queued","login_required","failed","missed"}.Contains(j.status) || t<=clock().AddMinutes(15))
            throw new Exception("아직 네이버에 저장하지 않은 글만 미래 시각으로 변경할 수 있어요.");
        // Only an exact time match counts as a clash; 12:00 and 12:30 on the same blog are both
        // accepted.
        if(state.jobs.Any(x=>x.id!=id && x.blogId==j.blogId && x.status!="cancelled" && DateTimeOffset.Parse(x.scheduledFor)==t))
            throw new Exception("그 시각에 다른 예약이 있어요.");
        j.scheduledFor=t.ToString("o");j.status="queued";j.error="";Save();
    }
    public async Task Tick() {
        if(disposed || !Armed || Sending) return;
        // Picks the earliest queued job; other statuses wait for Start or Reschedule.
        NaverJob j=state.jobs.Where(x=>x.status=="queued").OrderBy(x=>DateTimeOffset.Parse(x.scheduledFor)).FirstOrDefault();
        if(j==null) return;
        // Within five minutes of its time, the job is marked missed and the queue disarms. For
        // example, at 9:56 a 10:00 job is not sent.
        if(DateTimeOffset.Parse(j.scheduledFor)<=clock().AddMinutes(5)) {
            j.status="missed"; j.error="네이버 저장을 마치기에는 예약 시각이 너무 가까워요. 새 시각을 지정하세요.";Armed=false;state.autoStart=false;Save();return;
        }
        if(j.blogId!=blog()) {Armed=false;state.autoStart=false;state.safetyStopped=true;Notice="예약 대상 블로그가 바뀌어 중단했어요.";Save();return;}
        // Saving transferring before the call means an interrupted send is found as unknown on the
        // next load.
        Sending=true;j.status="transferring";j.error="";Save();
        try{
            // The callback saves committing before the commit step. After that point, any failure
            // is treated as an uncertain result.
            NaverReservationResult result=await reserve(Snapshot(j.id),delegate{j.commitAttempted=true;j.status="committing";Save();},stop.Token).ConfigureAwait(true);
            NaverText.ValidateEvidence(j,result);
            j.evidence=result;j.reservationLabel=result.reservationLabel;j.status="scheduled";j.verifiedAt=clock().ToString("o");
            Notice="네이버 예약 저장·원문 확인 완료: "+j.publication.title;Save();
        }catch(Exception x){
            Armed=false;state.autoStart=false;
            // A login failure before commit can be resent after Start. A failure after commit
            // becomes unknown and sets the safety stop.
            if(x is NaverLoginRequiredException && !j.commitAttempted) {j.status="login_required";j.error=x.Message;}
            else if(j.commitAttempted) {j.status="unknown";state.safetyStopped=true;j.error="예약 저장 결과가 불확실해요. 네이버 예약 목록에서 먼저 확인하세요. 자동 재전송하지 않습니다. "+x.Message;}
            else {j.status="failed";j.error=x.Message;}
            Notice=j.error;
            // A failed save is caught so the notice can tell the user to check the real list.
            try{Save();}catch{Notice="네이버 예약 기록 저장 실패. 실제 네이버 목록을 확인해 주세요.";}
        }
        finally{Sending=false;if(disposed && lease!=null){lease.Dispose();lease=null;}}
    }
    /// <summary>
    /// Changes memory only; the saved autoStart stays, so the next load arms again.
    /// </summary>
    public void Suspend() {Armed=false;}
    public void Dispose() {
        // Cancels the gateway token. If a send is in progress, the lock is left for that call's
        // finally to release.
        if(disposed)return;disposed=true;Armed=false;stop.Cancel();
        if(!Sending && lease!=null){lease.Dispose();lease=null;}
    }
}
public sealed class NaverBrowserResponse {
    public string kind="";
    public bool cleanupVerified;
    public NaverReservationResult result;
    public string message="";
    public string ownedTargetId="";
}
}
