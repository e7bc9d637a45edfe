/*
 * Job folders under UpdateDownload.JobsRoot and the start of UpdaterHelper. A job is a direct child
 * of JobsRoot named by 32 hex digits (Guid "N"). The helper is started as
 * UpdaterHelper.exe "<job>" [arguments] and signals that it has taken the job by writing its own
 * process id into job\helper-ready.txt. The app writes its own id into job\parent.pid first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ThreadsWriter.Updates {
 public static class UpdateJob {
  public static string ClientLogPath { get { return Path.Combine(UpdateDownload.JobsRoot,"update-client.log"); } }
  /// <summary>Returns the full job path, or throws unless it is an existing job folder without links.</summary>
  public static string Check(string job) {
   string full=Path.GetFullPath(job).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
   if(!string.Equals(Path.GetDirectoryName(full),Path.GetFullPath(UpdateDownload.JobsRoot).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)
    ||!Regex.IsMatch(Path.GetFileName(full),"^[0-9a-fA-F]{32}$")||!Directory.Exists(full))throw new Exception("업데이트 작업 폴더가 올바르지 않아요.");
   UpdateCore.NoLinks(full);return full;
  }
  /// <summary>The draft saved before the hand-off, or "" when there is none.</summary>
  public static string Recovery(string job) { string p=Path.Combine(Check(job),"recovery-draft.json");return File.Exists(p)?p:""; }
  /// <summary>
  /// Starts the helper for job and waits at most timeout ms for its ready signal. A helper that
  /// exits first, or is not ready in time (then it is killed), throws.
  /// </summary>
  public static async Task<Process> StartHelper(string exe,string job,string arguments,int timeout) {
   job=Check(job);UpdateCore.NoLinks(exe);string ready=Path.Combine(job,"helper-ready.txt");File.Delete(ready);
   UpdateCore.Write(Path.Combine(job,"parent.pid"),Process.GetCurrentProcess().Id.ToString());
   Process p=Process.Start(new ProcessStartInfo(exe,"\""+job+"\""+(string.IsNullOrEmpty(arguments)?"":" "+arguments)){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(exe)});
   try {
    for(var until=DateTime.UtcNow.AddMilliseconds(timeout);!IsReady(p,job);await Task.Delay(100)) {
     if(p.HasExited)throw new Exception("업데이트 도우미가 시작하자마자 종료됐어요 (코드 "+p.ExitCode+").");
     if(DateTime.UtcNow>until){try{p.Kill();}catch{}throw new TimeoutException("업데이트 도우미가 제한 시간 안에 준비되지 않았어요.");}
    }
    return p;
   } catch { p.Dispose();throw; }
  }
  /// <summary>Throws unless this helper is still running and the ready signal in job names it.</summary>
  public static Task WaitReady(Process p,string job) {
   return Task.Run(()=>{if(!IsReady(p,Check(job)))throw new Exception("업데이트 도우미가 준비 상태가 아니에요.");});
  }
  static bool IsReady(Process p,string job) {
   string ready=Path.Combine(job,"helper-ready.txt");
   try{return !p.HasExited&&File.Exists(ready)&&File.ReadAllText(ready).Trim()==p.Id.ToString();}catch(IOException){return false;}
  }
 }
}
