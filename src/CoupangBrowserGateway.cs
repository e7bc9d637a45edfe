/*
 * Saves and loads a checked affiliate account, and drives the separate Aside browser through its
 * "repl" command to run a copied script that issues or checks an affiliate link. Run first asks
 * Aside for its working directory and accepts it only if it sits under the user's .aside folder.
 * It then makes a fresh per-run folder holding the script, input.json and later result.json. The
 * result is turned into exceptions for restricted or error outcomes, and otherwise checked by
 * CoupangBrowserPolicy.Check. On exit the result is copied to a receipts folder, and unless
 * cleanup was verified, the tab recorded in owned-tab.json is closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ThreadsWriter {
public static class CoupangBrowserStore {
    static string overridePath;
    public static string FilePath { get { return overridePath ?? Path.Combine(DiscordSettingsStore.Root, "coupang-browser-account.json"); } }
    /// <summary>
    /// A missing file yields an empty string, but an unreadable file or an account failing
    /// IsAccount throws, and the file is left as it is.
    /// </summary>
    public static string Load() {
        if (!File.Exists(FilePath)) return "";
        var data = Logic.Json.Deserialize<Dictionary<string,string>>(File.ReadAllText(FilePath, Encoding.UTF8));
        string account;
        if (data == null || !data.TryGetValue("account", out account) || !CoupangBrowserPolicy.IsAccount(account)) throw new Exception("저장한 쿠팡 브라우저 계정을 읽지 못했어요. 기존 파일은 보존됩니다.");
        return account;
    }
    public static void Save(string account) {
        if (!CoupangBrowserPolicy.IsAccount(account)) throw new Exception("파트너스 ID를 확인해 주세요.");
        // The account is written with a UTC ISO 8601 "checkedAt" stamp; an invalid account throws
        // before anything is written.
        DiscordFiles.Atomic(FilePath, Encoding.UTF8.GetBytes(Logic.Json.Serialize(new Dictionary<string,object>{{"account",account},{"checkedAt",DateTimeOffset.UtcNow.ToString("o")}})));
    }
}

public sealed class CoupangBrowserGateway {
    /// <summary>
    /// Runs Aside with "repl" and the quoted script, capturing both output streams as UTF-8 so the
    /// marker lines can be parsed.
    /// </summary>
    static ProcessStartInfo Info(string code) {
        if (!File.Exists(NaverGateway.AsidePath)) throw new Exception("Aside 브라우저가 필요해요. Aside 설치 후 쿠팡파트너스에 로그인해 주세요.");
        return new ProcessStartInfo(NaverGateway.AsidePath, "repl " + Logic.Quote(code)){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
    }
    static async Task<string> Workspace(CancellationToken ct){
        // The directory is printed base64-encoded after a fixed marker, so it survives the console
        // encoding and can be found among other output.
        using(var p=Process.Start(Info("console.log('TW_COUPANG_PWD:'+Buffer.from(pwd,'utf8').toString('base64'))"))){
            // Both streams are drained before waiting, so a full pipe cannot stall the child past
            // the 25 second limit.
            var o=p.StandardOutput.ReadToEndAsync();var e=p.StandardError.ReadToEndAsync();
            if(!await Task.Run(()=>p.WaitForExit(25000))){p.Kill();throw new Exception("Aside 연결 시간이 초과됐어요.");}
            string outText=await o;await e;ct.ThrowIfCancellationRequested();
            var match=Regex.Match(outText,"TW_COUPANG_PWD:([A-Za-z0-9+/=]+)");
            if(p.ExitCode!=0||!match.Success)throw new Exception("Aside에 연결하지 못했어요. Aside 실행과 로그인 상태를 확인해 주세요.");
            string dir=Path.GetFullPath(Encoding.UTF8.GetString(Convert.FromBase64String(match.Groups[1].Value)));
            string allowed=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".aside")+Path.DirectorySeparatorChar;
            // The trailing separator on the allowed prefix stops a sibling folder such as
            // ".aside2" from passing the prefix test.
            if(!dir.StartsWith(allowed,StringComparison.OrdinalIgnoreCase)||!Directory.Exists(dir))throw new Exception("Aside 작업 경로를 확인하지 못했어요.");
            Updates.UpdateCore.NoLinks(dir);return dir;
        }
    }
    /// <summary>
    /// With accountOnly, the product URL is not normalized and the expected account is not checked
    /// up front.
    /// </summary>
    public async Task<CoupangBrowserResult> Run(string original,string expected,bool accountOnly,CancellationToken ct){
        if(!accountOnly){original=CoupangBrowserPolicy.ProductUrl(original);if(!CoupangBrowserPolicy.IsAccount(expected))throw new Exception("먼저 Aside 계정을 연결 확인해 주세요.");}
        // The "N" GUID format gives 32 hex digits, so each run gets its own folder and the receipt
        // name derived from it is unique.
        string work=await Workspace(ct), folder=Path.Combine(work,"work","threads-writer-coupang",Guid.NewGuid().ToString("N")), script, input, result;
        Directory.CreateDirectory(folder);Updates.UpdateCore.NoLinks(folder);
        script=Path.Combine(folder,"coupang-browser.js");result=Path.Combine(folder,"result.json");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"web","coupang-browser.js"),script);
        // The input is written without a BOM.
        input=Path.Combine(folder,"input.json");File.WriteAllText(input,Logic.Json.Serialize(new CoupangBrowserRequest{originalUrl=original??"",expectedAccount=expected??"",accountOnly=accountOnly}),new UTF8Encoding(false));
        CoupangBrowserResult parsed=null;
        try{
            // Paths are switched to forward slashes and JSON-serialized, so they reach the script
            // as valid JavaScript string literals.
            using(var p=Process.Start(Info("var twCoupangFolder="+Logic.Json.Serialize(folder.Replace('\\','/'))+";await eval(await fs.readFile("+Logic.Json.Serialize(script.Replace('\\','/'))+",'utf8'));"))){
                try{
                    var o=p.StandardOutput.ReadToEndAsync();var e=p.StandardError.ReadToEndAsync();
                    var worker=Task.Run(()=>p.WaitForExit(180000));
                    // WaitForExit cannot observe the token, so cancellation is polled every 100 ms
                    // while the 180 second wait runs in the background.
                    while(!worker.IsCompleted){ct.ThrowIfCancellationRequested();await Task.WhenAny(worker,Task.Delay(100));}
                    if(!await worker){p.Kill();throw new Exception("쿠팡 링크 발급 확인 시간이 초과됐어요. 자동 재발급하지 않았어요.");}
                    await o;await e;ct.ThrowIfCancellationRequested();
                    if(!File.Exists(result))throw new Exception("실제 링크 발급 결과를 확인하지 못했어요. 기존 글은 유지했어요.");
                    parsed=Logic.Json.Deserialize<CoupangBrowserResult>(File.ReadAllText(result,Encoding.UTF8));
                    // A restricted result becomes the specific exception only when cleanup and the
                    // account were both verified and the account matches; otherwise it falls
                    // through to the general checks.
                    if(parsed!=null&&parsed.kind=="restricted"&&parsed.cleanupVerified&&parsed.accountVerified&&parsed.account==expected)throw new CoupangProductRestrictedException(parsed.message);
                    if(parsed==null||parsed.kind=="error")throw new Exception(parsed==null?"브라우저 결과가 비어 있어요.":parsed.message);
                    CoupangBrowserPolicy.Check(parsed,expected,original,accountOnly);return parsed;
                }catch{
                    // Any failure, including cancellation, writes cancel.json for the script and
                    // kills the process; errors here are swallowed so the original exception is
                    // rethrown.
                    try{File.WriteAllText(Path.Combine(folder,"cancel.json"),"{}");if(!p.HasExited)p.Kill();}catch{}
                    throw;
                }
            }
        }finally{
            // The raw result is kept as a receipt named after the run folder, even when the run
            // failed; copy errors are ignored.
            if(File.Exists(result)){try{DiscordFiles.Atomic(Path.Combine(DiscordSettingsStore.Root,"coupang-browser-receipts",Path.GetFileName(folder)+".json"),File.ReadAllBytes(result));}catch{}}
            if(parsed==null||!parsed.cleanupVerified){
                var marker=Path.Combine(folder,"owned-tab.json");
                // Only an id of exactly 32 hex digits is put into the script, which closes the tab
                // if it is still listed and reports whether it is gone; the wait is capped at 20
                // seconds and the output is ignored.
                if(File.Exists(marker))try{var id=Logic.Json.Deserialize<string>(File.ReadAllText(marker));if(Regex.IsMatch(id??"","^[a-fA-F0-9]{32}$")){using(var p=Process.Start(Info("var id="+Logic.Json.Serialize(id)+";if((await listBrowserTabs()).some(t=>t.targetId===id)){var p=await attachBrowserTab(id);await closeTab(p);}console.log('COUPANG_TAB_CLOSED:'+!(await listBrowserTabs()).some(t=>t.targetId===id));"))){var o=p.StandardOutput.ReadToEndAsync();var e=p.StandardError.ReadToEndAsync();if(!p.WaitForExit(20000))p.Kill();o.GetAwaiter().GetResult();e.GetAwaiter().GetResult();}}}catch{}
            }
        }
    }
}
}
