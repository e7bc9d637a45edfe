/*
 * Provides the program entry point, which reads the command-line arguments and either runs one
 * headless check mode or starts the normal single-instance window. Each check mode does one job:
 * update health check, self-test, product lookup, generation variants, quality gate or integration
 * draft. It writes a result or error file next to the executable and returns an exit code: 0 for
 * success, 1 for failure, and 2 for a lookup that fell back. The two modes that need a window,
 * --ui-test and --render-preview, run only after visual styles are enabled. Any other launch goes
 * through SingleInstanceGate, which hands its arguments to a window that is already running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
namespace ThreadsWriter{
 public partial class MainForm:Form{}
 /// <summary>
 /// Modes are tested in order and the first match returns, so only one runs per launch. The health
 /// check accepts a target only inside JobsRoot followed by a separator and named health.txt, so a
 /// sibling folder such as JobsRoot + "x" is rejected. In the filters, !A||B&amp;&amp;C groups as
 /// !A||(B&amp;&amp;C), so --blog-polite-only keeps just blog/polite drafts. The variant result
 /// JSON is rewritten after each draft, so it keeps the drafts that passed if a later one throws. A
 /// failed lookup writes fallback JSON and returns 2 rather than 1.
 /// </summary>
 public static class Program{[STAThread]public static int Main(string[]args){if(args.Length==2&&args[0]=="--update-health-check"){try{string target=System.IO.Path.GetFullPath(args[1]);var jobs=ThreadsWriter.Updates.UpdateDownload.JobsRoot;if(!target.StartsWith(jobs+System.IO.Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||System.IO.Path.GetFileName(target)!="health.txt")return 1;ThreadsWriter.Updates.UpdateCore.NoLinks(target);string root=AppDomain.CurrentDomain.BaseDirectory;if(!File.Exists(Path.Combine(root,"web","index.html"))||!File.Exists(Path.Combine(root,"UpdaterHelper.exe")))return 1;typeof(Microsoft.Web.WebView2.Core.CoreWebView2Environment).Assembly.GetName();File.WriteAllText(target,"READY 1.76",new UTF8Encoding(false));return 0;}catch{return 1;}}if(args.Contains("--self-test")){try{Tests.Run();File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"self-test-result.txt"),"PASS",Encoding.UTF8);return 0;}catch(Exception e){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"self-test-result.txt"),e.ToString());return 1;}} if(args.Contains("--lookup-toss-test")){try{ProductInfo r=Logic.FetchWithBrowser("https://toss.shopping/_m/vaHT0clm",CancellationToken.None).GetAwaiter().GetResult();if(!r.Name.Contains("김자반")||r.Name.Contains("토스쇼핑")||!r.ImageUrl.StartsWith("https://shopping.toss.im/"))throw new Exception("Wrong Toss product title/image");File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"toss-lookup-result.json"),Logic.Json.Serialize(r),Encoding.UTF8);return 0;}catch(Exception e){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"toss-lookup-error.txt"),e.ToString());return 1;}} if(args.Contains("--variant-test")){try{var drafts=new[]{new Draft{link="https://link.coupang.com/a/h2OGbVUEP6",product="유용몰 서랍 칸막이 파티션 길이조절, 12개, 화이트",format="short",tone="casual"},new Draft{link="https://toss.shopping/_m/vaHT0clm",product="광천김 고소한 아몬드를 넣은 김자반, 40g, 10봉",format="short",tone="polite"},new Draft{link="https://toss.shopping/_m/vaHT0clm",product="광천김 고소한 아몬드를 넣은 김자반, 40g, 10봉",format="blog",tone="casual"},new Draft{link="https://link.coupang.com/a/h2OGbVUEP6",product="유용몰 서랍 칸막이 파티션 길이조절, 12개, 화이트",format="blog",tone="polite"}};var outJson=new List<object>();foreach(var x in drafts.Where(x=>!args.Contains("--blog-polite-only")||x.format=="blog"&&x.tone=="polite")){var g=Logic.Generate(x,CancellationToken.None).GetAwaiter().GetResult();x.title=g["title"];x.body=g["body"];x.conversationReply=g["conversationReply"];x.linkReply=Logic.Reply(x);string msg=Logic.Validate(x);if(msg!="")throw new Exception(msg);if(!x.body.Contains("?")||!x.conversationReply.Contains("?"))throw new Exception("Missing question mark");var file=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"variant-"+x.format+"-"+x.tone+".json");Logic.Save(file,x);outJson.Add(new{format=x.format,tone=x.tone,title=x.title,bodyLength=x.body.Length,paragraphs=Regex.Split(x.body,@"\n\s*\n").Length,questionMarks=x.body.Count(c=>c=='?'),file=Path.GetFileName(file)});File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"variant-test-result.json"),Logic.Json.Serialize(outJson),Encoding.UTF8);}return 0;}catch(Exception e){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"variant-test-error.txt"),e.ToString());return 1;}} if(args.Contains("--quality-test")){try{var cases=new[]{new Draft{link="https://link.coupang.com/a/test",product="다우니 퍼퓸 쥬얼 에메랄드 브리즈 향기부스터 480g, 2개",category="자취생 필수 꿀템"},new Draft{link="https://link.coupang.com/a/test",product="유용몰 서랍 칸막이 파티션 길이조절, 12개, 화이트",category="자취생 필수 꿀템"}};var outJson=new List<object>();foreach(var d in cases.Where(x=>!args.Contains("--blog-polite-only")||x.format=="blog"&&x.tone=="polite")){var g=Logic.Generate(d,CancellationToken.None).GetAwaiter().GetResult();if(Logic.ContentQuality(d,g)!="")throw new Exception("Quality gate failed");if(d.product.StartsWith("다우니")){if(g["body"].Contains("다우니")||!g["body"].Contains("세탁조")||!g["body"].Contains("먼저"))throw new Exception("Downy regression failed");}outJson.Add(new{productContext=d.product,body=g["body"],conversationReply=g["conversationReply"],practicalAction=g["practicalAction"],tipBasis=Logic.TipBasis(d),bodyLength=g["body"].Length});}File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"quality-test-result.json"),Logic.Json.Serialize(outJson),Encoding.UTF8);return 0;}catch(Exception e){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"quality-test-error.txt"),e.ToString());return 1;}} if(args.Contains("--integration-test")){try{var d=new Draft{link="https://link.coupang.com/a/h2OGbVUEP6",product="유용몰 서랍 칸막이 파티션 길이조절, 12개, 화이트",facts="상품명에 길이조절·12개·화이트가 표시됨. 실제 사용 경험은 없음.",category=Logic.Categories[1]};var g=Logic.Generate(d,CancellationToken.None).GetAwaiter().GetResult();d.body=g["body"].Trim();d.conversationReply=g["conversationReply"].Trim();d.linkReply=Logic.Reply(d);Logic.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"integration-draft.json"),d);return 0;}catch(Exception e){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"integration-error.txt"),e.ToString());return 1;}} if(args.Contains("--lookup-test")){try{var r=Logic.FetchWithBrowser("https://link.coupang.com/a/h2OGbVUEP6",CancellationToken.None).GetAwaiter().GetResult();File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"lookup-result.json"),Logic.Json.Serialize(r));return 0;}catch(Exception e){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"lookup-result.json"),Logic.Json.Serialize(new{automaticLookup=false,fallback="상품명 직접 입력",reason=e.Message}));return 2;}}
  // EnableVisualStyles must run before any form is created. --ui-test saves the clipboard text
  // first and restores it in finally, because Diagnostics uses the clipboard; an empty or non-text
  // clipboard is not restored. The regex limits the variant files to the four short/blog ×
  // casual/polite names. --render-preview shows the form off the taskbar and runs DoEvents and
  // PerformLayout so it has laid out before DrawToBitmap captures it at the form's size.
  Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false); if(args.Contains("--ui-test")){string oldClip=Clipboard.ContainsText()?Clipboard.GetText():null;try{using(var form=new MainForm()){form.Diagnostics(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"integration-draft.json"));foreach(var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory,"variant-*-*.json").Where(f=>Regex.IsMatch(Path.GetFileName(f),@"^variant-(short|blog)-(casual|polite)\.json$")))form.Diagnostics(file);}File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ui-test-result.txt"),"PASS: legacy and variant form load, edit, clipboard, save/reload, format/tone and length counters");return 0;}catch(Exception e){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ui-test-result.txt"),e.ToString());return 1;}finally{if(oldClip!=null)Clipboard.SetText(oldClip);}} if(args.Contains("--render-preview")){using(var f=new MainForm()){f.LoadFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"preview-draft-v1.2.json"))?"preview-draft-v1.2.json":"variant-blog-polite.json"),false);f.ShowInTaskbar=false;f.Show();Application.DoEvents();f.PerformLayout();using(var b=new Bitmap(f.Width,f.Height))
{f.DrawToBitmap(b,new Rectangle(Point.Empty,f.Size));b.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"preview-v1.2.png"),System.Drawing.Imaging.ImageFormat.Png);}f.Hide();}return 0;}
  // The gate is disposed when Run returns, so the window holds it for as long as it is open.
  using(var gate=new SingleInstanceGate("main")){
  // Only the first running instance is the owner.
  if(!gate.IsOwner){
      // A second launch passes its arguments to the running window. The warning appears only if
      // that fails, and the launch exits with 0 either way.
      if(!gate.Signal(args)) MessageBox.Show("글공방이 이미 실행 중이에요. 작업 표시줄 또는 트레이에서 기존 창을 열어 주세요.","글공방");
      return 0;}
  var main=new MainForm();main.EnableWebStudio(true,true,true);
  // Reading Handle creates the window handle now, which BeginInvoke needs; otherwise a forwarded
  // launch that arrives before Run would fail.
  var realHandle=main.Handle;
  // The callback may run on another thread, so it moves to the UI thread with BeginInvoke. The
  // IsDisposed check and the catch cover a window that is closing or already gone.
  gate.Listen(values=>{if(main.IsDisposed)return;try{main.BeginInvoke(new Action(()=>main.ActivateExisting(values)));}catch(InvalidOperationException){}});
  // The update result is shown only after the window first appears, through the Shown event.
  if(args.Length==2&&args[0]=="--update-result")main.Shown+=(s,e)=>main.ShowUpdateResult(args[1]);
  // If the file fails to load, a message is shown and the window still starts empty instead of
  // exiting.
  if(args.Length==2&&args[0]=="--open"){try{main.LoadFile(args[1],false);}catch(Exception ex){MessageBox.Show(ex.Message,"불러오기");}}
  // Run blocks until the main window closes.
  Application.Run(main);return 0;}
}}}
