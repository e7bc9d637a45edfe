/*
 * The update helper of ThreadsWriter. The program (MainForm.InstallUpdateAsync through
 * UpdateJob.StartHelper) copies it out of the verified package into <job>\helper and starts it as
 * UpdaterHelper.exe "<job>". The job folder holds update.json (the signed envelope), package\ (the
 * files, already checked against the signed manifest) and request.json {installDir, oldExeHash,
 * parentPid, parentStarted}. The helper
 *  1. writes its process id to job\helper-ready.txt once it has read the job (UpdateJob.WaitReady);
 *  2. waits for the program to exit (after 30 s it asks it once more with ThreadsWriter.exe
 *     --update-exit "<job>", which reaches the running window), and stops without a trace if
 *     job\cancel-handoff.json appears;
 *  3. checks that installDir\ThreadsWriter.exe is still the one the request hashed, moves each file
 *     it replaces into job\backup\ and copies the package's files in;
 *  4. runs ThreadsWriter.exe --update-health-check job\health.txt, which must exit 0 after writing
 *     "READY <version>"; on any failure the replaced files are put back;
 *  5. writes job\result.json {status ("applied" or "failed"), version, message} and starts
 *     ThreadsWriter.exe --update-result "<job>", which shows it (MainForm.ShowUpdateResult).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ThreadsWriter.UpdaterHelper {
 sealed class Request { public string installDir="",oldExeHash="",parentStarted="";public int parentPid; }
 sealed class Manifest { public string version="";public Dictionary<string,string> files; }
 static class Program {
  static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
  static int Main(string[] args) {
   if(args.Length!=1)return 2;
   string job=Path.GetFullPath(args[0]);Request r;Manifest m;
   try {
    r=Json.Deserialize<Request>(File.ReadAllText(Path.Combine(job,"request.json")));
    var envelope=Json.Deserialize<Dictionary<string,string>>(File.ReadAllText(Path.Combine(job,"update.json")));
    m=Json.Deserialize<Manifest>(Encoding.UTF8.GetString(Convert.FromBase64String(envelope["manifest"])));
    if(r.installDir==""||m.files==null)return 2;
    File.WriteAllText(Path.Combine(job,"helper-ready.txt"),Process.GetCurrentProcess().Id.ToString());
   } catch { return 2; }
   string exe=Path.Combine(r.installDir,"ThreadsWriter.exe"),status="failed",message="";
   try {
    if(!WaitForParent(r,job,exe))return 3;
    if(Hash(exe)!=r.oldExeHash)throw new Exception("설치 폴더의 글공방이 업데이트를 요청한 프로그램과 달라 바꾸지 않았어요.");
    Apply(r.installDir,job,m);status="applied";
   } catch(Exception e) { message=e.Message; }
   File.WriteAllText(Path.Combine(job,"result.json"),Json.Serialize(new{status,version=m.version,message}),new UTF8Encoding(false));
   Start(exe,"--update-result \""+job+"\"",r.installDir).Dispose();
   return status=="applied"?0:1;
  }
  /// <summary>
  /// True once the program that asked for the update has exited (a process under its id that
  /// started more than a second apart is not it: Mono reads one start time a few ms differently
  /// in each process); false when the program cancelled the hand-off.
  /// </summary>
  static bool WaitForParent(Request r,string job,string exe) {
   string cancel=Path.Combine(job,"cancel-handoff.json");Process p=null;bool asked=false;DateTime started;
   try{p=Process.GetProcessById(r.parentPid);if(!DateTime.TryParse(r.parentStarted,null,DateTimeStyles.RoundtripKind,out started)||Math.Abs((p.StartTime.ToUniversalTime()-started).TotalSeconds)>1)p=null;}catch(ArgumentException){}catch(InvalidOperationException){}
   for(DateTime start=DateTime.UtcNow;p!=null&&!p.WaitForExit(200);) {
    if(File.Exists(cancel))return false;
    if(!asked&&DateTime.UtcNow>start.AddSeconds(30)){asked=true;Start(exe,"--update-exit \""+job+"\"",r.installDir).Dispose();}
    if(DateTime.UtcNow>start.AddMinutes(10))throw new Exception("글공방이 10분 안에 종료되지 않아 업데이트하지 않았어요.");
   }
   return !File.Exists(cancel);
  }
  /// <summary>Copies the package over the install folder and runs the new version's health check; any failure restores the old files.</summary>
  static void Apply(string install,string job,Manifest m) {
   var moved=new List<string>();var added=new List<string>();string backup=Path.Combine(job,"backup"),health=Path.Combine(job,"health.txt");
   try {
    foreach(string f in m.files.Keys) {
     string dst=Path.Combine(install,f);Directory.CreateDirectory(Path.GetDirectoryName(dst));
     if(File.Exists(dst)){Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(backup,f)));File.Move(dst,Path.Combine(backup,f));moved.Add(f);}else added.Add(f);
     File.Copy(Path.Combine(job,"package",f),dst);
    }
    File.Delete(health);
    using(Process p=Start(Path.Combine(install,"ThreadsWriter.exe"),"--update-health-check \""+health+"\"",install)) {
     if(!p.WaitForExit(120000)){try{p.Kill();}catch{}throw new Exception("새 버전 점검이 2분 안에 끝나지 않았어요.");}
     if(p.ExitCode!=0||!File.Exists(health)||File.ReadAllText(health)!="READY "+m.version)throw new Exception("새 버전 "+m.version+"이 실행 점검을 통과하지 못했어요.");
    }
   } catch(Exception e) {
    foreach(string f in added)File.Delete(Path.Combine(install,f));
    foreach(string f in moved){string dst=Path.Combine(install,f);if(File.Exists(dst))File.Delete(dst);File.Move(Path.Combine(backup,f),dst);}
    throw new Exception(e.Message+" 이전 버전으로 되돌렸어요.",e);
   }
  }
  static Process Start(string exe,string arguments,string folder) {
   return Process.Start(new ProcessStartInfo(exe,arguments){UseShellExecute=false,WorkingDirectory=folder});
  }
  static string Hash(string file) {
   using(var s=File.OpenRead(file))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant();
  }
 }
}
