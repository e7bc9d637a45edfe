/*
 * Keeps a persisted queue of posts for one Discord channel and sends them one at a time. The
 * constructor takes an exclusive lock file, then loads and checks the saved state, and turns any
 * interrupted send into a record that needs review. Public methods add, reschedule, cancel, start
 * or pause jobs, and each one saves the whole state right after changing it. Tick picks the
 * earliest due job and Deliver posts its parts in order, reads each one back and saves after every
 * step. A failed or unclear send sets SafetyStopped, which blocks automatic timing until Start or
 * a new job re-arms sending.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace ThreadsWriter {
public sealed class DiscordDispatcher:IDisposable{
 /// <summary>
 /// Dispose cancels this token, and every network call gets it. A cancel while a post is being
 /// submitted is recorded as unknown; at any other point it is recorded as failed.
 /// </summary>
 private readonly CancellationTokenSource stop=new CancellationTokenSource();
 private readonly Func<Draft,string[]>compose;
 private readonly string path;
 /// <summary>
 /// Opened with FileShare.None, so a second instance fails in the constructor. It is released in
 /// Dispose, or in Deliver's finally block if disposal happened during a send.
 /// </summary>
 private FileStream lease;
 private readonly Func<DiscordBotSettings>settings;
 private readonly Func<DateTimeOffset>clock;
 private readonly Func<DiscordBotSettings,CancellationToken,Task<DiscordBotSettings>>check;
 private readonly Func<DiscordBotSettings,string,string,CancellationToken,Task<DiscordSent>>post;
 private readonly Func<DiscordBotSettings,string,string,string,CancellationToken,Task<bool>>read;
 private List<DiscordJob>jobs;
 private bool disposed;
 /// <summary>
 /// Pause and Suspend increment this value. Deliver captures it at the start so that a rate-limit
 /// requeue re-arms only if no pause came during the send.
 /// </summary>
 private int pauseSerial;
 /// <summary>
 /// The persisted form of Armed. On reload it is honoured only if the saved target IDs still match
 /// the current settings.
 /// </summary>
 private bool autoStart;
 /// <summary>
 /// Set from a rate limit's retry-after. Tick does nothing for any job until the clock passes this
 /// time.
 /// </summary>
 private DateTimeOffset cooldown=DateTimeOffset.MinValue;
 /// <summary>
 /// The bot, server and channel that automatic sending was last armed for. They are saved and
 /// compared with the current settings on reload.
 /// </summary>
 private string resumeGuild="";
 private string resumeChannel="";
 private string resumeBot="";
 /// <summary>
 /// Set by unverified, unknown or failed sends. AutomaticAt refuses to run while it is true, and
 /// Arm clears it.
 /// </summary>
 public bool SafetyStopped{ get; private set; }
 /// <summary>발송 간격은 1~10080분, 없으면 매시간</summary>
 public int IntervalMinutes { get; private set; }
 /// <summary>
 /// A KST time string that DiscordText.Kst can parse, or empty for none. AutomaticAt uses it only
 /// while it lies in the future.
 /// </summary>
 public string FirstAt { get; private set; }
 public bool Armed{ get; private set; }
 public bool Sending{ get; private set; }
 public string Notice{ get; private set; }
 /// <summary>
 /// A deep copy made by a JSON round trip, so callers cannot change the live list.
 /// </summary>
 public DiscordJob[]Jobs=>DiscordFiles.Json.Deserialize<DiscordJob[]>(DiscordFiles.Json.Serialize(jobs));
 public int Count=>jobs.Count;
 /// <summary>
 /// Returns copies of the last 300 jobs in insertion order.
 /// </summary>
 public DiscordJob[]Recent=>DiscordFiles.Json.Deserialize<DiscordJob[]>(DiscordFiles.Json.Serialize(jobs.Skip(Math.Max(0,jobs.Count-300))));
 public DiscordJob Snapshot(string id)=>DiscordFiles.Json.Deserialize<DiscordJob>(DiscordFiles.Json.Serialize(Find(id)));
 /// <summary>
 /// Each delegate falls back to the production store, clock or API, so tests can supply their own.
 /// </summary>
 public DiscordDispatcher(string file=null,Func<DiscordBotSettings>load=null,Func<DateTimeOffset>now=null,Func<DiscordBotSettings,CancellationToken,Task<DiscordBotSettings>>validate=null,Func<DiscordBotSettings,string,string,CancellationToken,Task<DiscordSent>>send=null,Func<DiscordBotSettings,string,string,string,CancellationToken,Task<bool>>verify=null,Func<Draft,string[]>composeText=null){
  compose=composeText??DiscordText.FromDraft;path=file??Path.Combine(DiscordSettingsStore.Root,"discord-queue.json");settings=load??DiscordSettingsStore.Load;clock=now??(()=>DateTimeOffset.UtcNow);check=validate??DiscordBotApi.Check;post=send??DiscordBotApi.Post;read=verify??DiscordBotApi.ReadBack;Directory.CreateDirectory(Path.GetDirectoryName(path));
  // An IOException here means another instance holds the lock.
  try{lease=new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){throw new Exception("다른 글공방 창이 디스코드 발송 목록을 사용하고 있어요. 그 창에서 관리해 주세요.");}
  // A missing file reads as an empty array. A top-level JSON array is the legacy format, which is
  // just a list of jobs. Any exception during loading releases the lock and throws a generic
  // message.
  try{var raw=File.Exists(path)?File.ReadAllText(path,Encoding.UTF8):"[]";var legacy=raw.TrimStart().StartsWith("[");
   var parsed=ReadState(raw,legacy);
   if(parsed==null||parsed.version!=2)throw new Exception("목록 버전 오류");
   // An interval outside 1–10080 falls back to 60. A FirstAt that cannot be parsed is cleared
   // instead of failing the load.
   jobs=parsed.jobs;autoStart=parsed.autoStart;resumeGuild=parsed.guildId;resumeChannel=parsed.channelId;resumeBot=parsed.botId;IntervalMinutes=parsed.intervalMinutes>=1 && parsed.intervalMinutes<=10080 ? parsed.intervalMinutes : 60;FirstAt=parsed.firstAt??"";if(FirstAt!=""){try{DiscordText.Kst(FirstAt);}catch{FirstAt="";}}SafetyStopped=parsed.safetyStopped;
   // Any structural violation aborts the load. Ids must be 32 lowercase hex characters. A job
   // needs at least one part, each non-empty and at most 2000 characters. nextPart must lie
   // between 0 and parts.Length, and every target ID must pass DiscordSettingsStore.Id.
   if(jobs==null||jobs.Count>10000||jobs.Any(j=>j==null||!Regex.IsMatch(j.id??"","^[a-f0-9]{32}$")||j.parts==null||j.parts.Length<1||j.parts.Any(p=>string.IsNullOrEmpty(p)||p.Length>2000)||j.messageIds==null||j.messageIds.Any(id=>!DiscordSettingsStore.Id(id))||j.nextPart<0||j.nextPart>j.parts.Length||!DiscordSettingsStore.Id(j.guildId)||!DiscordSettingsStore.Id(j.channelId)||!DiscordSettingsStore.Id(j.botId)))throw new Exception("목록 형식 오류");
   // A scheduledAt that does not parse throws and aborts the load. A job still marked sending
   // means the process ended mid-send, so it becomes unknown and is never resent automatically.
   bool unresolved=false;foreach(var j in jobs) {DateTimeOffset.Parse(j.scheduledAt,CultureInfo.InvariantCulture);if(j.status=="sending") {j.status="unknown";j.error="이전 실행에서 전송이 중단됐어요. 디스코드에서 실제 게시 여부를 확인하세요. 자동 재전송하지 않습니다.";unresolved=true;} else if (j.status=="unverified") unresolved=true;}
   // Files without a safetyStopped key infer it: they are stopped when not auto-starting and a job
   // is waiting for review.
   if ((legacy || !DiscordFiles.Json.Deserialize<Dictionary<string,object>>(raw).ContainsKey("safetyStopped")) && !autoStart && jobs.Any(j => j.status=="unknown" || j.status=="unverified")) SafetyStopped=true;
   // Runs before the restore, so past queued jobs become missed instead of being sent in a burst.
   MarkOverdue();Notice="자동 발송 중지 · 예약을 추가하면 자동으로 시작해요.";
   if(unresolved) {autoStart=false;SafetyStopped=true;Notice="중단된 전송의 실제 게시 여부를 확인한 뒤 자동 발송을 시작하세요.";}
   if (SafetyStopped) {autoStart=false;if (!unresolved) Notice="이전 발송 오류 또는 확인 필요 기록을 살펴본 뒤 자동 발송을 시작하세요.";}
   // Re-arms only when the settings are valid, the target matches the saved one and every queued
   // job matches. Any failure leaves sending stopped and shows the error as the Notice.
   if(autoStart) {try{var s=settings();DiscordSettingsStore.Validate(s,true);if(s.guildId!=resumeGuild||s.channelId!=resumeChannel||s.botId!=resumeBot)throw new Exception("저장된 자동 발송 대상과 현재 봇·서버·채널이 달라요. 연결 설정을 확인하세요.");CheckQueued(s);Armed=true;Notice="저장된 시작 상태를 복원했어요. 지난 예약은 시간을 변경하세요.";}catch(Exception ex){autoStart=false;Armed=false;SafetyStopped=true;Notice=ex.Message;}}
   // A one-time copy of the legacy file, made before Save rewrites it in the new format.
   if(legacy && File.Exists(path) && !File.Exists(path+".v1-backup.json"))File.Copy(path,path+".v1-backup.json");
   Save();
  }catch{lease.Dispose();lease=null;throw new Exception("디스코드 발송 목록을 읽지 못했어요. 기존 파일을 보존하고 중단했어요.");}
 }
 /// <summary>
 /// Legacy arrays become a state holding only the jobs. The object form must contain version and
 /// jobs keys and a boolean autoStart before it is fully deserialized.
 /// </summary>
 private static DiscordQueueState ReadState(string raw,bool legacy) {
  if (legacy)return new DiscordQueueState{jobs=DiscordFiles.Json.Deserialize<List<DiscordJob>>(raw)};
  var root=DiscordFiles.Json.Deserialize<Dictionary<string,object>>(raw);
  if(root==null||!root.ContainsKey("version")||!root.ContainsKey("jobs")||!root.ContainsKey("autoStart")||!(root["autoStart"] is bool))throw new Exception("목록 형식 오류");
  return DiscordFiles.Json.Deserialize<DiscordQueueState>(raw);
 }
 /// <summary>
 /// Writes the whole state through DiscordFiles.Atomic. On failure it disarms everything in memory
 /// and rethrows, so callers see the error.
 /// </summary>
 private void Save(){try{DiscordFiles.Atomic(path,Encoding.UTF8.GetBytes(DiscordFiles.Json.Serialize(new DiscordQueueState{autoStart=autoStart,safetyStopped=SafetyStopped,intervalMinutes=IntervalMinutes,firstAt=FirstAt,guildId=resumeGuild,channelId=resumeChannel,botId=resumeBot,jobs=jobs})));}catch{Armed=false;autoStart=false;SafetyStopped=true;throw;}}
 private void MarkOverdue(){foreach(var j in jobs.Where(x=>x.status=="queued" && DateTimeOffset.Parse(x.scheduledAt)<=clock())){j.status="missed";j.error="예약 시각이 지났어요. 이 글의 ‘시간 변경’에서 새 시각을 지정하세요. 자동으로 몰아서 보내지 않습니다.";}}
 /// <summary>
 /// Throws at the first queued job whose target differs, so sending cannot be armed while jobs for
 /// mixed targets are queued.
 /// </summary>
 private void CheckQueued(DiscordBotSettings s) {foreach(var j in jobs.Where(x=>x.status=="queued"))Match(j,s);}
 /// <summary>
 /// Does not save; every caller calls Save afterwards.
 /// </summary>
 private void Arm(DiscordBotSettings s) {SafetyStopped=false;Armed=true;autoStart=true;resumeGuild=s.guildId;resumeChannel=s.channelId;resumeBot=s.botId;Notice="자동 발송 중 · 시작 상태는 재실행 후에도 유지돼요.";}
 private void Active(){ if(disposed)throw new ObjectDisposedException("DiscordDispatcher");}
 private void Match(DiscordJob j,DiscordBotSettings s){DiscordSettingsStore.Validate(s,true);if(j.guildId!=s.guildId||j.channelId!=s.channelId||j.botId!=s.botId)throw new Exception("대기 글의 봇·서버·채널과 현재 설정이 달라요. 해당 설정으로 복원하거나 대기 글을 취소하세요.");}
 /// <summary>
 /// Returns the latest scheduledAt among queued or sending jobs for this target, or "" if there are
 /// none.
 /// </summary>
 public string LastQueuedAt(DiscordBotSettings s)
  {var last=jobs.Where(j=>(j.status=="queued" || j.status=="sending") && j.guildId==s.guildId && j.channelId==s.channelId && j.botId==s.botId).OrderByDescending(j=>DateTimeOffset.Parse(j.scheduledAt)).FirstOrDefault();return last==null?"":last.scheduledAt;}
 /// <summary>
 /// Checks the input before assigning, so bad input leaves the plan unchanged.
 /// </summary>
 public void SetPlan(int minutes,string firstAt){Active();if(minutes<1 || minutes>10080)throw new Exception("발송 간격은 1분~7일 범위로 입력하세요.");firstAt=firstAt??"";if(firstAt!="")DiscordText.Kst(firstAt);IntervalMinutes=minutes;FirstAt=firstAt;Save();}
 /// <summary>
 /// If any future queued job or sending job exists for this target, the result is the latest of
 /// them plus the interval. With an interval of 60 and a queued job at 10:00 while it is now 9:00,
 /// the result is 11:00.
 /// </summary>
 public DateTimeOffset AutomaticAt() {
  Active();var s=settings();DiscordSettingsStore.Validate(s,true);if(SafetyStopped)throw new Exception("디스코드 전송 오류·확인 필요 상태예요. 발송 기록을 확인한 뒤 자동 발송을 직접 시작하세요.");var now=clock();
  var currentJobs=jobs.Where(j=>j.guildId==s.guildId && j.channelId==s.channelId && j.botId==s.botId).ToArray();
  // For a sending job that started later than scheduled, the start time is used, so the gap counts
  // from the actual send.
  var last=currentJobs.Where(j=>(j.status=="queued" && DateTimeOffset.Parse(j.scheduledAt)>now) || j.status=="sending").Select(j=>{var scheduled=DateTimeOffset.Parse(j.scheduledAt);DateTimeOffset started;return j.status=="sending" && DateTimeOffset.TryParse(j.startedAt,out started) && started>scheduled ? started : scheduled;}).OrderByDescending(x=>x).FirstOrDefault();
  // If that time has already passed, which only a long-running send can cause, it falls back to
  // now plus the interval.
  if(last!=default(DateTimeOffset)) {var next=last.AddMinutes(IntervalMinutes);return next>now ? next : now.AddMinutes(IntervalMinutes);}
  // Only sent jobs with a hash count, so test messages, which have no hash, never shift the
  // schedule. A sentAt that does not parse throws rather than being guessed.
  DateTimeOffset lastSent=default(DateTimeOffset);DateTimeOffset sentAt;foreach(var j in currentJobs.Where(j=>j.status=="sent" && !string.IsNullOrEmpty(j.hash))){if(!DateTimeOffset.TryParse(j.sentAt,out sentAt))throw new Exception("발송 기록의 시각을 확인할 수 없어요. 디스코드 발송 목록을 확인해 주세요.");if(sentAt>lastSent)lastSent=sentAt;}
  DateTimeOffset candidate=default(DateTimeOffset);
  if(FirstAt!=""){var first=DiscordText.Kst(FirstAt);if(first>now)candidate=first;}
  // The later candidate wins. Sent at 10:00 with an interval of 60, now 10:30 and FirstAt 10:45
  // gives 11:00.
  if(lastSent!=default(DateTimeOffset) && lastSent.AddMinutes(IntervalMinutes)>now) {var after=lastSent.AddMinutes(IntervalMinutes);if(candidate==default(DateTimeOffset) || after>candidate)candidate=after;}
  return candidate==default(DateTimeOffset)?now.AddMinutes(IntervalMinutes):candidate;
 }
 /// <summary>
 /// Any status except cancelled counts, sent and failed included. An empty key or null settings
 /// returns false.
 /// </summary>
 public bool HasAutomaticKey(string key){Active();if(string.IsNullOrEmpty(key))return false;var s=settings();if(s==null)return false;return jobs.Any(j=>j.sourceKey==key && j.status!="cancelled" && j.guildId==s.guildId && j.channelId==s.channelId && j.botId==s.botId);}
 /// <summary>
 /// Matches by source key or by a content hash that includes the target IDs, so the same text for
 /// another channel does not match. It returns a copy.
 /// </summary>
 public DiscordJob FindAutomatic(Draft draft,string key){Active();var s=settings();DiscordSettingsStore.Validate(s,true);var hash=DiscordFiles.Hash(s.guildId+"|"+s.channelId+"|"+s.botId+"|"+string.Join("\n",compose(draft)));var existing=jobs.FirstOrDefault(j=>j.status!="cancelled" && j.guildId==s.guildId && j.channelId==s.channelId && j.botId==s.botId && ((!string.IsNullOrEmpty(key) && j.sourceKey==key) || j.hash==hash));return existing==null?null:Snapshot(existing.id);}
 /// <summary>
 /// Uses AutomaticAt without chaining, and PlannedAt still rejects a past time.
 /// </summary>
 public DiscordJob AddAutomatic(Draft draft,ProductImage image=null,string sourceKey=""){if(HasAutomaticKey(sourceKey))throw new Exception("이 상품·옵션은 이미 디스코드 발송 목록에 있어요.");return Add(draft,AutomaticAt(),false,IntervalMinutes,image,sourceKey);}
 /// <summary>
 /// With afterLast and a pending job, the last time plus minutes replaces first, so 12:00 with 30
 /// minutes gives 12:30. The result must lie in the future.
 /// </summary>
 public DateTimeOffset PlannedAt(DateTimeOffset first,bool afterLast,int minutes){Active();var s=settings();DiscordSettingsStore.Validate(s,true);if(minutes<1 || minutes>10080)throw new Exception("발송 간격은 1분~7일 범위로 입력하세요.");if(afterLast){var last=LastQueuedAt(s);if(last!="")first=DateTimeOffset.Parse(last).AddMinutes(minutes);}if(first<=clock())throw new Exception("계산된 예약 시각이 지났어요. 대기 글이 없으면 첫 예약 시각을 앞으로 지정하세요.");return first;}
 public DiscordJob Add(Draft draft,DateTimeOffset at,bool afterLast,int minutes,ProductImage image=null,string sourceKey=""){
  // CheckQueued stops a new job from joining a queue for a different target.
  Active();var s=settings();DiscordSettingsStore.Validate(s,true);CheckQueued(s);at=PlannedAt(at,afterLast,minutes);
  var parts=compose(draft);var hash=DiscordFiles.Hash(s.guildId+"|"+s.channelId+"|"+s.botId+"|"+string.Join("\n",parts));
  // Any non-cancelled status blocks a duplicate, so text that was already sent cannot be added
  // again.
  if(jobs.Any(j=>j.hash==hash && j.status!="cancelled"))throw new Exception("같은 내용의 글이 이미 발송 목록에 있어요. 기존 예약을 확인하세요.");
  // The label uses the product, then the title, then a default text.
  var job=new DiscordJob{id=Guid.NewGuid().ToString("N"),hash=hash,sourceKey=sourceKey,label=string.IsNullOrWhiteSpace(draft.product)?(draft.title!=""?draft.title:"일상 공감글"):draft.product,guildId=s.guildId,channelId=s.channelId,botId=s.botId,scheduledAt=at.ToString("o"),createdAt=clock().ToString("o"),parts=parts};
  string mediaPath=null;
  if(image!=null){
   // Inspect re-checks the bytes against the checked source. The limit of 8388608 bytes is applied
   // after that check.
   image=ProductImages.Inspect(image.Bytes,ProductImages.CheckedUrl(image.Source));if(image.Bytes.Length>8388608)throw new Exception("상품 이미지가 8MB를 넘어 디스코드 예약을 저장하지 않았어요.");
   // The file is named after the job id plus the detected extension. An uppercase SHA-256 hex
   // digest lets StoredImage detect later changes.
   job.imageFile=job.id+image.Extension;using(var sha=SHA256.Create())job.imageHash=BitConverter.ToString(sha.ComputeHash(image.Bytes)).Replace("-","");job.imageSource=image.Source;
   // The image is written before the job is saved and is deleted again if that save fails.
   mediaPath=Path.Combine(Path.GetDirectoryName(path),"discord-media",job.imageFile);DiscordFiles.Atomic(mediaPath,image.Bytes);
  }
  // Adding a job arms sending and clears SafetyStopped.
  MarkOverdue();jobs.Add(job);Arm(s);
  // Removes the job again. Save has already disarmed everything.
  try{Save();}catch{jobs.Remove(job);if(mediaPath!=null&&File.Exists(mediaPath))File.Delete(mediaPath);throw;}
  return job;
 }
 /// <summary>
 /// Checks the name pattern, the id prefix, the digest format, the file's presence and size, the
 /// digest itself and the format against the extension. It runs before submitting is set, so any
 /// mismatch makes the job failed, not unknown.
 /// </summary>
 private ProductImage StoredImage(DiscordJob item){
  if(string.IsNullOrEmpty(item.imageFile))return null;if(!Regex.IsMatch(item.imageFile??"","^[a-f0-9]{32}\\.(png|jpg|gif|webp|bmp)$") || !item.imageFile.StartsWith(item.id+".") || !Regex.IsMatch(item.imageHash??"","^[A-F0-9]{64}$"))throw new Exception("저장된 이미지 정보가 올바르지 않아요. 예약을 확인해 주세요.");
  var imagePath=Path.Combine(Path.GetDirectoryName(path),"discord-media",item.imageFile);if(!File.Exists(imagePath) || new FileInfo(imagePath).Length>8388608)throw new Exception("예약된 상품 이미지 파일이 없거나 너무 커요. 발송을 중지했어요.");
  var bytes=File.ReadAllBytes(imagePath);using(var sha=SHA256.Create())if(BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","")!=item.imageHash)throw new Exception("예약된 상품 이미지가 변경되어 발송을 중지했어요.");
  var restored=ProductImages.Inspect(bytes,item.imageSource);if(item.imageFile!=item.id+restored.Extension)throw new Exception("예약된 이미지 형식이 일치하지 않아요.");return restored;
 }
 /// <summary>
 /// SingleOrDefault throws if two jobs share an id.
 /// </summary>
 private DiscordJob Find(string id){var j=jobs.SingleOrDefault(x=>x.id==id);if(j==null)throw new Exception("선택한 예약을 찾지 못했어요.");return j;}
 /// <summary>
 /// Only jobs that cannot have posted a message may be cancelled, and posted messages stay. A
 /// cancelled job's hash no longer blocks re-adding that content.
 /// </summary>
 public void Cancel(string id){Active();var j=Find(id);if(j.status=="sending" || j.status=="sent" || j.status=="unknown" || j.status=="unverified")throw new Exception("전송 중·완료·확인 필요 기록은 취소할 수 없어요.");j.status="cancelled";j.error="사용자가 예약을 취소했어요. 기존 디스코드 메시지는 삭제하지 않습니다.";Save();}
 /// <summary>
 /// Resets attempts and retryAt. A failed job keeps nextPart and messageIds, so the next send
 /// resumes at the first part that was not verified.
 /// </summary>
 public void Reschedule(string id,DateTimeOffset at){Active();var j=Find(id);if(!new[] {"queued","missed","failed"}.Contains(j.status) || at<=clock())throw new Exception("새 예약 시각 또는 변경 가능한 상태인지 확인하세요.");var s=settings();Match(j,s);CheckQueued(s);MarkOverdue();j.status="queued";j.scheduledAt=at.ToString("o");j.retryAt="";j.error="";j.attempts=0;Arm(s);Save();}
 /// <summary>
 /// The explicit restart after review. It refuses while any queued job targets other settings.
 /// </summary>
 public void Start(){Active();var s=settings();DiscordSettingsStore.Validate(s,true);CheckQueued(s);MarkOverdue();SafetyStopped=false;Arm(s);Save();}
 /// <summary>
 /// The serial bump stops a rate-limit requeue in a running Deliver from re-arming. Pause is also
 /// saved.
 /// </summary>
 public void Pause(){Active();pauseSerial++;Armed=false;autoStart=false;Notice=Sending?"현재 글의 전송을 마친 뒤 중지합니다.":"자동 발송을 중지했어요. 중지 상태도 재실행 후 유지돼요.";Save();}
 /// <summary>
 /// Like Pause but in memory only: nothing is saved and autoStart is unchanged.
 /// </summary>
 public void Suspend(){pauseSerial++;Armed=false;}
 /// <summary>
 /// Sends at most one job per call. The Sending flag prevents overlapping deliveries.
 /// </summary>
 public async Task Tick(){
  if(disposed || !Armed || Sending)return;var now=clock();if(now<cooldown)return;
  // Picks the earliest due queued job whose retry time has passed.
  var j=jobs.Where(x=>x.status=="queued" && DateTimeOffset.Parse(x.scheduledAt)<=now && (x.retryAt=="" || DateTimeOffset.Parse(x.retryAt)<=now)).OrderBy(x=>DateTimeOffset.Parse(x.scheduledAt)).FirstOrDefault();
  if(j==null)return;
  // A job that was never started and is more than 90 seconds late becomes missed, so 10:00 ticked
  // at 10:02 is not sent. Started jobs and rate-limit retries are exempt.
  if(j.startedAt=="" && j.retryAt=="" && (now-DateTimeOffset.Parse(j.scheduledAt)).TotalSeconds>90) {j.status="missed";j.error="PC 절전·지연 등으로 예약 시각이 지났어요. 새 시각을 지정하세요.";Save();return;}
  await Deliver(j);
 }
 /// <summary>
 /// Sends immediately even when not armed. The hashless job stays in the list with its result.
 /// </summary>
 public async Task Test(){
  Active();if(Sending)throw new Exception("현재 전송을 마친 뒤 테스트하세요.");var s=settings();DiscordSettingsStore.Validate(s,true);
  // The timestamp is shown at UTC+9.
  var j=new DiscordJob{id=Guid.NewGuid().ToString("N"),label="연결 테스트 메시지",guildId=s.guildId,channelId=s.channelId,botId=s.botId,scheduledAt=clock().ToString("o"),createdAt=clock().ToString("o"),parts=new[]{"핫딜알리미 연결 테스트 🔔\n글공방에서 보낸 테스트 메시지입니다.\n"+clock().ToOffset(TimeSpan.FromHours(9)).ToString("yyyy-MM-dd HH:mm:ss")+" KST"}};
  jobs.Add(j);Save();await Deliver(j);
 }
 private async Task Deliver(DiscordJob j){
  // preserve and serial decide whether a rate-limited job may re-arm sending.
  Sending=true;try{var submitting=false;var preserve=Armed;var serial=pauseSerial;
  try{
   // Settings are matched again after the awaited check because they may change while it runs.
   var s=settings();Match(j,s);await check(s,stop.Token);Match(j,settings());
   // Saved as sending before any post, so a crash leaves a record that becomes unknown on the next
   // load.
   j.status="sending";if(j.startedAt=="")j.startedAt=clock().ToString("o");j.error="";Save();
   for(int part=j.nextPart;part<j.parts.Length;part++) {
    // Built from the first 20 id characters plus the part index as two hex digits, so part 1 ends
    // in "_01". It stays the same across retries of that part.
    var nonce=j.id.Substring(0,20)+"_"+part.ToString("x2");
    // The product image goes only with the first part.
    var productSnapshot=part==0 ? StoredImage(j) : null;
    // Marks the window in which a message may exist without any reply having arrived.
    submitting=true;
    DiscordSent sent;
    if(productSnapshot!=null)sent=await DiscordBotApi.PostImage(s,j.parts[part],nonce,productSnapshot,stop.Token);
    else sent=await post(s,j.parts[part],nonce,stop.Token);
    submitting=false;
    // The id and the unverified status are saved before the read-back, so a crash here leads to
    // review, not a resend.
    j.messageIds.Add(sent.id);j.status="unverified";Save();
    bool verified;
    if(productSnapshot!=null) {
     verified=await DiscordBotApi.ReadBackImage(s,sent.id,j.parts[part],nonce,productSnapshot,stop.Token);
    } else {
     verified=await read(s,sent.id,j.parts[part],nonce,stop.Token);
    }
    if(!verified) {
     throw new Exception("저장된 메시지 또는 첨부 이미지가 원문과 달라요.");
    }
    // nextPart advances only after verification, so a later send resumes at the next part.
    j.nextPart=part+1;j.status="sending";Save();
   }
   j.status="sent";j.sentAt=clock().ToString("o");j.retryAt="";Save();Notice="발송과 실제 메시지 확인을 완료했어요: "+j.label;
  } catch(Exception ex){
   // Every error disarms sending. Only the rate-limit branch may re-arm it.
   Armed=false;
   var api=ex as DiscordApiException;
   // The order matters. A saved message id takes priority, then an unclear submit, and only then a
   // retry.
   if(j.status=="unverified") {j.error="전송된 메시지의 읽기 확인이 필요해요. 자동 재전송하지 않습니다.";Notice=j.error;}
   else if(submitting && (api==null || !api.definitive)) {j.status="unknown";j.error="전송 결과가 불확실해요. 디스코드에서 확인하세요. 자동 재전송하지 않습니다.";Notice=j.error;}
   else if(api!=null && api.retryAfter>0 && ++j.attempts<=3 && !disposed) {
    // The cooldown delays every job. Sending re-arms only if it was armed at the start and no
    // Pause or Suspend happened since.
    j.status="queued";cooldown=clock().AddSeconds(api.retryAfter);j.retryAt=cooldown.ToString("o");j.error=api.Message;Armed=preserve && serial==pauseSerial;Notice=api.Message;
   }
   else {j.status="failed";j.error=ex is OperationCanceledException?"종료로 중단됐어요.":ex.Message;Notice=j.error;}
   // These statuses need a person to check them before automatic sending resumes.
   if(j.status=="unknown" || j.status=="unverified" || j.status=="failed")SafetyStopped=true;
   // Keeps the persisted start state in step with Armed.
   autoStart=Armed;
   // A save failure is shown but not rethrown. Save has already disarmed everything.
   try{Save();}catch{Notice="발송 기록 저장에 실패해 중지했어요. 디스코드 확인 후 다시 실행하세요.";}
  }
  }finally{
   Sending=false;
   // If Dispose ran during the send, the lock is released here.
   if(disposed && lease!=null){lease.Dispose();lease=null;}
  }
 }
 /// <summary>
 /// Cancels any network call in progress. If a send is running, the lock is left for Deliver's
 /// finally block.
 /// </summary>
 public void Dispose(){if(disposed)return;disposed=true;Armed=false;stop.Cancel();if(!Sending && lease!=null){lease.Dispose();lease=null;}}
}
}
