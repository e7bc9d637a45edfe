/*
 * Schedules a blog post by running the Aside browser CLI's repl command and trading JSON files
 * with a script that runs inside it. Workspace asks Aside for its working directory and only
 * accepts one under the user's .aside folder. Reserve makes a folder for each run there, copies in
 * naver-browser.js and input.json, then polls while the script runs, relaying progress and
 * granting one commit request. result.json gives the outcome and is kept as a receipt. If tab
 * cleanup isn't confirmed, the tab named in owned-tab.json is closed in a separate run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ThreadsWriter.Updates;
namespace ThreadsWriter {
public sealed class NaverGateway{
public Action<string,string> Progress;
public static string AsidePath{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Aside","CLI","current","aside.exe");}}
/// <summary>
/// Every repl call passes through here, so a missing aside.exe always raises
/// NaverLoginRequiredException before any process starts.
/// </summary>
static ProcessStartInfo Info(string code){
if(!File.Exists(AsidePath))throw new NaverLoginRequiredException("네이버 예약에는 Aside 브라우저가 필요해요. Aside 설치와 네이버 로그인을 확인해 주세요.");
return new ProcessStartInfo(AsidePath,"repl "+Logic.Quote(code)){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
}
static async Task<string> Workspace(CancellationToken ct){
// The path is printed as base64 behind a marker so that non-ASCII characters and other console
// output can't corrupt it.
var p=Process.Start(Info("console.log('TW_NAVER_PWD:'+Buffer.from(pwd,'utf8').toString('base64'))"));
try{
var output=p.StandardOutput.ReadToEndAsync();var error=p.StandardError.ReadToEndAsync();
var finished=await Task.Run(()=>p.WaitForExit(25000));
if(!finished){p.Kill();throw new Exception("Aside 연결 확인 시간이 초과됐어요.");}
var stdout=await output;await error;ct.ThrowIfCancellationRequested();
var m=Regex.Match(stdout,"TW_NAVER_PWD:([A-Za-z0-9+/=]+)");
if(p.ExitCode!=0||!m.Success)throw new NaverLoginRequiredException("Aside 브라우저에 연결하지 못했어요. Aside 실행 상태를 확인하세요.");
var path=Path.GetFullPath(Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value))).TrimEnd('\\');
var allowed=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".aside")+Path.DirectorySeparatorChar;
// Trimming the trailing backslash and requiring the separator after ".aside" means only existing
// subfolders pass: ".aside" itself and a sibling such as ".aside2" are both rejected.
if(!path.StartsWith(allowed,StringComparison.OrdinalIgnoreCase)||!Directory.Exists(path))throw new Exception("Aside 작업 경로를 확인하지 못했어요.");
UpdateCore.NoLinks(path);return path;
}finally{if(p!=null)p.Dispose();}
}
public static void OpenLogin(string blogId){
var id=NaverText.BlogId("https://blog.naver.com/"+blogId);
if(!File.Exists(AsidePath))throw new Exception("Aside 브라우저를 먼저 설치해 주세요.");
using(Process.Start(new ProcessStartInfo(AsidePath,Logic.Quote("https://blog.naver.com/"+id+"/postwrite")){UseShellExecute=false,CreateNoWindow=true})){}
}
/// <summary>
/// Returns the result only when result.json reports kind "scheduled" with cleanup verified.
/// beforeCommit runs at most once, just before the ack that lets the script commit.
/// </summary>
public async Task<NaverReservationResult> Reserve(NaverJob job,Action beforeCommit,CancellationToken ct){
var work=await Workspace(ct);
var folder=Path.Combine(work,"work","threads-writer-naver",job.id+"-"+Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(folder);UpdateCore.NoLinks(folder);
var script=Path.Combine(folder,"naver-browser.js");var input=Path.Combine(folder,"input.json");var result=Path.Combine(folder,"result.json");var ack=Path.Combine(folder,"commit-ack.json");var cancel=Path.Combine(folder,"cancel.json");
File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"web","naver-browser.js"),script);
File.WriteAllText(input,DiscordFiles.Json.Serialize(job),new UTF8Encoding(false));
// Forward slashes and JSON-serialized strings keep the Windows paths valid as JavaScript string
// literals.
var main="var twNaverFolder="+Logic.Json.Serialize(folder.Replace('\\','/'))+"; await eval(await fs.readFile("+Logic.Json.Serialize(script.Replace('\\','/'))+",'utf8'));";
NaverBrowserResponse response=null;
try{
using(var p=Process.Start(Info(main))){
try{
var output=p.StandardOutput.ReadToEndAsync();var error=p.StandardError.ReadToEndAsync();
// The wait runs on a worker thread so the loop can check cancellation and the exchange files every
// 100 ms, up to 270 seconds.
var finishedTask=Task.Run(()=>p.WaitForExit(270000));var commit=false;string stage="";
while(!finishedTask.IsCompleted){
ct.ThrowIfCancellationRequested();await Task.WhenAny(finishedTask,Task.Delay(100));
var progress=Path.Combine(folder,"progress.json");
// Progress for another job id is ignored, and a failed read or parse (a half-written file, a
// missing key) is skipped and retried on the next tick.
if(Progress!=null&&File.Exists(progress)){try{var reported=Logic.Json.Deserialize<System.Collections.Generic.Dictionary<string,string>>(File.ReadAllText(progress,Encoding.UTF8));if(reported["jobId"]==job.id&&reported.TryGetValue("stage",out var st)&&st!=stage){stage=st;Progress(job.id,st);}}catch{}}
if(!commit&&File.Exists(Path.Combine(folder,"commit-request.json"))){ct.ThrowIfCancellationRequested();beforeCommit();File.WriteAllText(ack,Logic.Json.Serialize(new{jobId=job.id,allow=true}),new UTF8Encoding(false));commit=true;}
}
bool finished=await finishedTask;
if(!finished){try{File.WriteAllText(cancel,"{}");}catch{}p.Kill();throw new Exception("네이버 예약 화면 응답 시간이 초과됐어요.");}
await output;await error;
if(!File.Exists(result))throw new Exception("네이버 예약 확인 결과가 없어요. 실제 예약 목록을 확인하세요.");
response=DiscordFiles.Json.Deserialize<NaverBrowserResponse>(File.ReadAllText(result,Encoding.UTF8));
// Cleanup is checked before kind, so a scheduled or login_required result is still refused while
// cleanup is unconfirmed.
if(response==null||!response.cleanupVerified)throw new Exception("네이버 처리 탭 정리를 확인하지 못했어요. 실제 예약 상태를 먼저 확인하세요.");
if(response.kind=="login_required")throw new NaverLoginRequiredException(response.message);
if(response.kind!="scheduled")throw new Exception(response.message==""?"네이버 예약 저장을 확인하지 못했어요.":response.message);
return response.result;
}catch{try{File.WriteAllText(cancel,"{}");if(!p.HasExited)p.Kill();}catch{}throw;}
}
}finally{
// This runs on both success and failure, storing any result.json as the receipt for the job id.
var receipt=Path.Combine(DiscordSettingsStore.Root,"naver-receipts",job.id+".json");
if(File.Exists(result)){try{DiscordFiles.Atomic(receipt,File.ReadAllBytes(result));}catch{}}
var owned=Path.Combine(folder,"owned-tab.json");
if(response==null||!response.cleanupVerified){
// The tab id must be 32 hex characters before it goes into the script. Failures here are swallowed
// so the original result or exception stands.
if(File.Exists(owned)){try{var id=Logic.Json.Deserialize<string>(File.ReadAllText(owned));if(Regex.IsMatch(id??"","^[A-Fa-f0-9]{32}$")){using(var p=Process.Start(Info("var t=await listBrowserTabs();"+"if(t.some(x=>x.targetId==="+Logic.Json.Serialize(id)+")){var p=await attachBrowserTab("+Logic.Json.Serialize(id)+");await closeTab(p);}"+"console.log('NAVER_OWNED_TABS:'+((await listBrowserTabs()).filter(x=>x.targetId==="+Logic.Json.Serialize(id)+").length));"))){var output=p.StandardOutput.ReadToEndAsync();var error=p.StandardError.ReadToEndAsync();if(!p.WaitForExit(20000))p.Kill();await output;await error;}}}catch{}}
}}
}
}}
