/*
 * Locates a codex.exe, runs it with redirected streams under a time limit, and turns its sign-in
 * report into an AccountStatus. FindCodex gathers the environment override, the saved path and the
 * user folders, and hands them to FindIn. FindIn tries explicit paths first, then candidate
 * folders, then a recursive search. CheckAsync runs "login status" through RunAsync and
 * ParseStatus. LoginAsync checks, runs "login" for up to 300 seconds, then checks again.
 * Logic.DataDir holds the saved path and is the working directory of every child process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ThreadsWriter
{
    public static class CodexSetup
    {
        public const string InstallCommand = "irm https://chatgpt.com/codex/install.ps1 | iex";
        public const string InstallGuide = "https://learn.chatgpt.com/docs/codex/cli";
        public const string AuthGuide = "https://learn.chatgpt.com/docs/auth";
        /// <summary>
        /// Holds one full path, written by SaveLocation and read back by FindCodex.
        /// </summary>
        static string SavedLocation { get { return Path.Combine(Logic.DataDir, "codex-location.txt"); } }
        /// <summary>
        /// An unset variable or any exception gives an empty string, so callers can concatenate
        /// results without null checks.
        /// </summary>
        static string Env(string name, EnvironmentVariableTarget target)
        { try { return Environment.GetEnvironmentVariable(name, target) ?? ""; } catch { return ""; } }
        /// <summary>
        /// Accepts only a rooted path to an existing file named codex.exe, in any letter case,
        /// after surrounding spaces and quotes are trimmed. For example, a quoted C:\x\codex.exe
        /// padded with spaces becomes C:\x\codex.exe. Null, relative or malformed input returns
        /// null.
        /// </summary>
        static string ExistingExe(string path)
        {
            try
            {
                path = (path ?? "").Trim().Trim('"');
                return Path.IsPathRooted(path) && Path.GetFileName(path).Equals("codex.exe", StringComparison.OrdinalIgnoreCase) && File.Exists(path) ? Path.GetFullPath(path) : null;
            }
            catch { return null; }
        }
        /// <summary>
        /// Search order is the configured path, then the saved path, then a codex.exe placed
        /// directly in the candidate folders, and last a recursive search of package folders. The
        /// first hit wins.
        /// </summary>
        public static string FindIn(string configured, string saved, string searchPath, string local, string roaming, string profile, string installDir)
        {
            string found = ExistingExe(configured) ?? ExistingExe(saved);
            if (found != null) return found;
            var dirs = new List<string>();
            foreach (string item in (searchPath ?? "").Split(';'))
            {
                string dir = item.Trim().Trim('"');
                // Relative PATH entries such as "." and the empty pieces that empty scopes leave
                // are dropped.
                if (Path.IsPathRooted(dir)) dirs.Add(dir);
            }
            if (!String.IsNullOrEmpty(installDir)) dirs.Add(installDir);
            if (!String.IsNullOrEmpty(local)) { dirs.Add(Path.Combine(local, "Programs", "OpenAI", "Codex", "bin")); dirs.Add(Path.Combine(local, "OpenAI", "Codex", "bin")); }
            if (!String.IsNullOrEmpty(profile)) dirs.Add(Path.Combine(profile, ".local", "bin"));
            // Duplicates from joining three PATH scopes are checked once. The try around each
            // folder lets a malformed entry be skipped without ending the search.
            foreach (string dir in dirs.Distinct(StringComparer.OrdinalIgnoreCase))
                try { found = ExistingExe(Path.Combine(dir, "codex.exe")); if (found != null) return found; } catch {}
            var caches = new List<string>();
            if (!String.IsNullOrEmpty(local)) { caches.Add(Path.Combine(local, "Programs", "OpenAI", "Codex", "bin")); caches.Add(Path.Combine(local, "OpenAI", "Codex", "bin")); }
            if (!String.IsNullOrEmpty(roaming)) caches.Add(Path.Combine(roaming, "npm", "node_modules", "@openai", "codex"));
            // Every candidate folder also gets a node_modules package path. The duplicates this
            // adds are removed by the Distinct below.
            foreach (string dir in dirs) try { caches.Add(Path.Combine(dir, "node_modules", "@openai", "codex")); } catch {}
            foreach (string dir in caches.Distinct(StringComparer.OrdinalIgnoreCase)) try
            {
                if (!Directory.Exists(dir)) continue;
                // When several copies exist, the one with the newest last-write time is taken.
                found = Directory.GetFiles(dir, "codex.exe", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
                if (found != null) return Path.GetFullPath(found);
            }
            catch {}
            return null;
        }
        public static string FindCodex()
        {
            string saved = "";
            try { if (File.Exists(SavedLocation)) saved = File.ReadAllText(SavedLocation, Encoding.UTF8); } catch {}
            // PATH joins the process, user and machine scopes in that order, so a process entry is
            // searched first.
            return FindIn(Env("THREADS_WRITER_CODEX", EnvironmentVariableTarget.Process), saved,
                Env("PATH", EnvironmentVariableTarget.Process) + ";" + Env("PATH", EnvironmentVariableTarget.User) + ";" + Env("PATH", EnvironmentVariableTarget.Machine),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Env("CODEX_INSTALL_DIR", EnvironmentVariableTarget.Process));
        }
        public static void SaveLocation(string file)
        { string safe = ExistingExe(file); if (safe == null) throw new Exception("실제 codex.exe 파일을 선택해 주세요."); Directory.CreateDirectory(Logic.DataDir); File.WriteAllText(SavedLocation, safe, new UTF8Encoding(false)); }
        public static ProcessStartInfo StartInfo(string executable, string arguments)
        { var info = new ProcessStartInfo(executable, arguments) { UseShellExecute=false, CreateNoWindow=true, RedirectStandardInput=true, RedirectStandardOutput=true, RedirectStandardError=true, StandardOutputEncoding=Encoding.UTF8, StandardErrorEncoding=Encoding.UTF8, WorkingDirectory=Logic.DataDir }; info.EnvironmentVariables.Remove("OPENAI_API_KEY"); info.EnvironmentVariables.Remove("CODEX_API_KEY"); return info; }
        public static async Task<CommandResult> RunAsync(string executable, string arguments, CancellationToken ct, int seconds)
        {
            ct.ThrowIfCancellationRequested(); Directory.CreateDirectory(Logic.DataDir); using (var process = new Process { StartInfo = StartInfo(executable, arguments) })
            {
            // Both output reads start before waiting, so a child that fills a pipe is not blocked.
            // Closing standard input means any prompt sees end of input at once.
            process.Start(); Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync(); process.StandardInput.Close();
            // Polls every 100 ms until exit, the deadline or cancellation. A timeout or
            // cancellation is stored, not thrown, so cleanup runs first.
            Exception failure = null; try { DateTime stop = DateTime.UtcNow.AddSeconds(seconds); while (!process.HasExited) { ct.ThrowIfCancellationRequested(); if (DateTime.UtcNow >= stop) throw new TimeoutException("로그인 대기 시간이 끝났어요. ChatGPT 로그인 버튼으로 다시 시도해 주세요."); await Task.Delay(100, ct); } ct.ThrowIfCancellationRequested(); }
            catch (Exception exception) { failure = exception; }
            finally { if (!process.HasExited) { try { process.Kill(); } catch {} if (!process.WaitForExit(5000)) throw new Exception("로그인 프로세스가 종료되지 않았어요. 프로그램을 닫기 전에 작업 관리자에서 확인해 주세요."); } }
            // Output is collected even after a kill. A stored failure is rethrown with its
            // original stack trace.
            string stdout = await output, stderr = await error; if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw(); return new CommandResult { ExitCode = process.ExitCode, Output = stdout, Error = stderr };
            }
        }
        public static AccountStatus ParseStatus(string executable, CommandResult result)
        {
            // Both streams are searched, so a report on either one counts.
            string text = result.Output + "\n" + result.Error;
            // The ChatGPT and API key results need exit code 0 and a line starting with the
            // phrase. "Not logged in" must be a whole line but is accepted with any exit code. Any
            // other output maps to Error.
            if (result.ExitCode == 0 && Regex.IsMatch(text, @"^\s*Logged in using ChatGPT(?:\s|$)", RegexOptions.IgnoreCase | RegexOptions.Multiline)) return new AccountStatus { Kind=AccountKind.ChatGPT, Executable=executable, Message="ChatGPT(Codex CLI) 연동 완료 · 글을 생성할 수 있어요" };
            if (result.ExitCode == 0 && Regex.IsMatch(text, @"^\s*Logged in using (?:an? )?API key", RegexOptions.IgnoreCase | RegexOptions.Multiline)) return new AccountStatus { Kind=AccountKind.ApiKey, Executable=executable, Message="API 키로 연결되어 있어요. 아래 ChatGPT 로그인 버튼으로 계정을 연결해 주세요." };
            if (Regex.IsMatch(text, @"^\s*Not logged in\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline)) return new AccountStatus { Kind=AccountKind.SignedOut, Executable=executable, Message="ChatGPT 로그인이 필요해요. 아래 로그인 버튼을 눌러 주세요." };
            return new AccountStatus { Kind=AccountKind.Error, Executable=executable, Message="계정 상태를 확인하지 못했어요. 인터넷 연결과 Codex 실행 상태를 확인한 뒤 다시 확인해 주세요." };
        }
        public static async Task<AccountStatus> CheckAsync(CancellationToken ct)
        {
            string executable = FindCodex(); if (executable == null) return new AccountStatus { Kind=AccountKind.Missing, Message="Codex가 아직 없어요. 1번 설치 안내를 따라 설치한 뒤 설치·계정 다시 확인을 눌러 주세요." };
            // Cancellation propagates. Any other failure, including the 20-second timeout, becomes
            // an Error status.
            try { CommandResult result = await RunAsync(executable, "login status", ct, 20); return ParseStatus(executable, result); }
            catch (OperationCanceledException) { throw; }
            catch { return new AccountStatus { Kind=AccountKind.Error, Executable=executable, Message="Codex 계정 상태 확인에 실패했어요. 설치 위치와 인터넷 연결을 확인해 주세요." }; }
        }
        public static async Task<AccountStatus> LoginAsync(CancellationToken ct)
        {
            // Only ApiKey, SignedOut and Error results go on to the browser sign-in.
            AccountStatus current = await CheckAsync(ct); if (current.Ready || current.Kind == AccountKind.Missing) return current;
            // Unlike in CheckAsync, a timeout from this 300-second run reaches the caller as an
            // exception.
            CommandResult result = await RunAsync(current.Executable, "login", ct, 300); if (result.ExitCode != 0) return new AccountStatus { Kind=AccountKind.Error, Executable=current.Executable, Message="로그인을 완료하지 못했어요. 브라우저 인증을 마친 뒤 다시 시도해 주세요." };
            // The message is overwritten unless the recheck is ready or ApiKey, so ApiKey keeps
            // its own prompt.
            AccountStatus recheck = await CheckAsync(ct); if (!recheck.Ready && recheck.Kind != AccountKind.ApiKey) recheck.Message = "로그인 후 연결 확인이 끝나지 않았어요. 설치·계정 다시 확인을 눌러 주세요."; return recheck;
        }
        public static void OpenGuide(string url)
        { if (url != InstallGuide && url != AuthGuide) throw new Exception("지원하지 않는 안내 주소예요."); Process.Start(new ProcessStartInfo(url) { UseShellExecute=true }); }
        public static void OpenPowerShell()
        { Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"), "-NoLogo -NoProfile") { UseShellExecute=true, WindowStyle=ProcessWindowStyle.Normal }); }
    }
}
