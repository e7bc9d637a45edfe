/*
 * Routes messages from the embedded WebView2 page to the form's handlers. Each message first
 * raises webAck from its seq value, then is chosen by kind: ready republishes the page state,
 * field and richBody update the editor, and action runs a named command. The webCommand flag and
 * the work object together act as a busy gate, so only one command runs at a time. Pause and close
 * actions for the discord, telegram and naver panels skip this gate, so they still work while
 * another command runs. Exceptions from handlers leave this method after the finally block has
 * cleared the flag.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ThreadsWriter {
  public partial class MainForm : Form {
    async Task OnWebMessage(Dictionary<string,object> m) {
        if(m==null)return;
        // TryParse leaves seqNumber at 0 when seq is missing or not a number, and Math.Max keeps
        // webAck from going backwards. For example, with webAck at 7 and seq 5, webAck stays 7.
        long seqNumber; long.TryParse(WebText(m,"seq"),out seqNumber); webAck=Math.Max(webAck,seqNumber);
        string kind=WebText(m,"kind");
        if(kind=="ready"){PublishWebState(true);return;}
        if(kind=="field"){SetWebField(WebText(m,"field"),WebText(m,"value"));return;}
        // Rich body updates are dropped while a command or work is running, so the page cannot
        // change the body during one. The document goes through RichBody.Check before its text is
        // used. Newlines become CRLF, the rich document is kept in bodyStyle for preview, and the
        // draft is marked dirty.
        if(kind=="richBody"){if(work!=null||webCommand)return;RichDocument rich=RichBody.Check(Logic.Json.Deserialize<RichDocument>(WebText(m,"document")));body.Text=RichBody.Text(rich).Replace("\n","\r\n");bodyStyle=rich;dirty=true;return;}
        if(kind!="action")return;
        string action=WebText(m,"action");
        // Cancel is checked before any busy test, so it can reach work that is already running.
        if(action=="cancel"){if(work!=null)work.Cancel();return;}
        if(action.StartsWith("discord",StringComparison.Ordinal)){
          // Pause and close pass straight through. Other discord actions are dropped while busy or
          // while either the Discord or Telegram settings are open, and they run with webCommand
          // set. The finally block clears it even when the handler throws.
          if(action=="discordPause"||action=="discordClose"){await HandleDiscordAction(action,m);return;}
          if(webCommand||work!=null||discordSettingsOpen||telegramSettingsOpen)return;
          webCommand=true;try{await HandleDiscordAction(action,m);}finally{webCommand=false;}return;
        }
        if(action.StartsWith("telegram",StringComparison.Ordinal)){
          if(action=="telegramPause"||action=="telegramClose"){await HandleTelegramAction(action,m);return;}
          if(webCommand||work!=null||telegramSettingsOpen||discordSettingsOpen)return;
          webCommand=true;try{await HandleTelegramAction(action,m);}finally{webCommand=false;}return;
        }
        if(action.StartsWith("naver",StringComparison.Ordinal)){
          if(action=="naverPause"||action=="naverClose"){await HandleNaverMessage(action,m);return;}
          // Unlike the discord and telegram branches, naver actions only check webCommand and
          // work, not the settings-open flags.
          if(webCommand||work!=null)return;
          webCommand=true;try{await HandleNaverMessage(action,m);}finally{webCommand=false;}return;
        }
        // This is the gate for all other actions. They are silently dropped, with no error, while
        // a command or work runs or while any listed settings or browser window is open.
        // webCommand is cleared in the finally at the end of the switch.
        if(webCommand||work!=null||tossApiSettingsOpen||coupangSettingsOpen||discordSettingsOpen||telegramSettingsOpen||fallcentBrowserOpen)return;webCommand=true;
        try{switch(action){
          case "coupangBrowserCreate": await CreateCoupangDeal(WebText(m,"originalUrl")); break;
          case "coupangBrowserOpen": OpenCoupangBrowser(); break;
          case "coupangBrowserCheck": await BeginCoupangBrowserFlowAsync(); break;
          case "coupangBrowserClose": coupangBrowserPanelOpen=false; break;
          // Copies only after a link has been issued. The stored link is passed through Logic.Link
          // and its AbsoluteUri is copied.
          case "coupangBrowserCopy": if(!string.IsNullOrEmpty(coupangBrowserLastLink)){Clipboard.SetText(Logic.Link(coupangBrowserLastLink).AbsoluteUri);status.Text="발급한 본인 쿠팡 링크를 복사했어요.";} break;
          case "plannerGenerate": await GeneratePlan(WebText(m,"input")); break;
          case "plannerLookup": await LoadPlannerProduct(WebText(m,"link")); break;
          case "plannerCopy": PlannerCopy(WebText(m,"document"),WebNumber(m,"index")); break;
          case "plannerSave": PlannerSave(WebText(m,"document")); break;
          case "plannerOpen": PlannerOpen(); break;
          case "generate": await Generate(); break;
          case "candidates": await GenerateCandidates(); break;
          case "compare": PickCandidate(); break;
          case "chooseCandidate":
            int candidateIndex=WebNumber(m,"index");
            // An out-of-range index is ignored silently here, while site and partnerSite throw for
            // the same case.
            if(candidateIndex<0||candidateIndex>=candidateChoices.Length)break;
            ApplyCandidate(candidateChoices[candidateIndex]);
            WebPost(new {kind="closeCandidates"});
            break;
          // BeginInvoke queues the window to open after this handler returns, by which time the
          // finally block has already cleared webCommand.
          case "fallcentOpen": BeginInvoke(new Action(OpenFallcentBrowser)); break;
          case "hotdealOpen": BeginInvoke(new Action(OpenHotdealBrowser)); break;
          case "coupangApiSettings": BeginInvoke(new Action(ConfigureCoupangApi)); break;
          case "tossPopular": await FetchTossPopular(WebText(m,"cursor")); break;
          case "tossCategories": await FetchTossCategories(); break;
          case "tossCategory": await FetchCategoryPopular(WebText(m,"category"),WebText(m,"cursor")); break;
          case "tossRankingSite": BeginInvoke(new Action(OpenTossRankingBrowser)); break;
          case "tossIssue": await RegisterTossItem(WebText(m,"itemId"),WebText(m,"name")); break;
          case "tossCopy": UseTossItem(WebText(m,"itemId"),true); break;
          case "tossImport": UseTossItem(WebText(m,"itemId"),false); break;
          case "tossDeal": await FillSelectedProductAsync(WebText(m,"itemId")); break;
          case "lookup": await LookupProduct(); break;
          case "tossApiSettings": BeginInvoke(new Action(ConfigureTossApi)); break;
          case "tags": await GenerateHashtags(); break;
          case "copyDealNotice": CopyDealNotice(false); break;
          case "copyDealFooter": CopyDealNotice(true); break;
          case "edit":
            SelectFromWeb(m);
            string operation=WebText(m,"operation");
            // Only these five operations are allowed. Any other value throws before EditWriting
            // runs.
            if(!new[]{"rewrite","natural","shorter","breaks","lessProduct"}.Contains(operation))throw new ArgumentException("지원하지 않는 수정이에요.");
            await EditWriting(operation); break;
          case "undo": UndoWriting(); break;
          case "bold": case "italic":
            // The target is forced to body whatever the page sent, so the selection MarkBody wraps
            // always comes from the body.
            m["target"]="body";SelectFromWeb(m);
            MarkBody(action=="bold"?"**":"*"); break;
          // Uses the rich document's HTML when one exists; otherwise it renders the plain body
          // text.
          case "preview": WebPost(new{kind="preview",html=bodyStyle==null?BodyFormatting.HtmlFragment(body.Text):RichBody.Html(RichBody.Marks(bodyStyle))}); break;
          case "copy": {
            string field=WebText(m,"field");
            var box=WebBox(field);if(box==null||!new[]{"body","title","linkReply","conversationReply","hashtags"}.Contains(field))throw new ArgumentException("복사 대상을 확인해 주세요.");
            // For the body, deal posts use DealFooter's main text instead of the box, and the
            // result is flattened by BodyFormatting.Plain. The length limit is Logic.BodyLimit for
            // body, 100 for title and 500 for the other fields.
            Copy(field=="body"?BodyFormatting.Plain(DealPost.Applies(Current())?DealFooter.MainText(Current()):box.Text):box.Text,field=="body"?Logic.BodyLimit(Current()):field=="title"?100:500);break;}
          case "copyAll": CopyAll(); break;
          case "copyNaver": case "copyFormatted": CopyFormattedBody(false); break;
          case "copyHtml": CopyFormattedBody(true); break;
          case "save": SaveDraft(); break;
          case "open": OpenDraft(); break;
          case "folder": {
            // The folder is created first so that explorer always opens a folder that exists.
            // CreateDirectory does nothing when the folder is already there.
            string folder=Path.Combine(Logic.DataDir,"drafts");Directory.CreateDirectory(folder);
            var folderInfo=new ProcessStartInfo("explorer.exe",Logic.Quote(folder));folderInfo.UseShellExecute=true;
            Process.Start(folderInfo); break;}
          case "imageSave": await SaveProductImage(); break;
          case "imageOpen": openImage(Logic.ImageStartInfo(imageAddress.Text).FileName);status.Text="상품 이미지 주소를 브라우저에서 열었어요.";break;
          case "account": await CheckAccount(); break;
          case "login": ShowAccountSetup(true); break;
          case "install": ShowAccountSetup(false); break;
          case "site":
            int linkIndex=WebNumber(m,"index");
            // The index is checked against siteLinkButtons, whose Tag values hold the addresses
            // that saveSites assigns.
            if(linkIndex<0||linkIndex>=siteLinkButtons.Length)throw new ArgumentException("주소를 확인해 주세요.");
            var startInfo=new ProcessStartInfo(Convert.ToString(siteLinkButtons[linkIndex].Tag));
            startInfo.UseShellExecute=true;
            Process.Start(startInfo);
            break;
          case "partnerSite":
            int partnerIndex=WebNumber(m,"index");
            // Only 0 and 1 are valid. 0 opens the Coupang Partners page and 1 opens the Toss
            // share-link page.
            if(partnerIndex<0||partnerIndex>1)throw new ArgumentException("바로가기를 확인해 주세요.");
            string partnerUrl=partnerIndex==0?"https://partners.coupang.com/#affiliate/ws":"https://sharelink.toss.im/home";
            var partnerStart=new ProcessStartInfo(partnerUrl);
            partnerStart.UseShellExecute=true;
            Process.Start(partnerStart);
            status.Text=(partnerIndex==0?"쿠팡파트너스":"토스쇼핑 쉐어링크")+"를 기본 브라우저에서 열었어요.";break;
          case "appUpdate": BeginInvoke(new Action(OpenAppUpdate)); break;
          case "aiSettings":
            WebPost(new{kind="aiSettings",settings=AiRuntime.Current,last=AiRuntime.Last,models=AiRuntime.Models,efforts=AiRuntime.Efforts,loadIssue=AiRuntime.LoadIssue});break;
          case "saveAiSettings":
            var aiSettings=new AiSettings();
            aiSettings.model=WebText(m,"model");aiSettings.effort=WebText(m,"effort");AiRuntime.Save(aiSettings);
            // The status message reads back AiRuntime.Current, so it shows what Save actually
            // applied rather than the raw values from the page.
            status.Text="AI 설정을 저장했어요. 다음 작업부터 "+AiRuntime.Current.model+" / "+AiRuntime.Current.effort+"를 사용해요.";
            WebPost(new{kind="closeAiSettings"});break;
          case "siteSettings": WebPost(new{kind="siteSettings",settings=siteLinkSettings});break;
          case "saveSites":
            var wanted=new SiteLinkSettings();
            wanted.NaverUrl=WebText(m,"naver");wanted.TistoryUrl=WebText(m,"tistory");wanted.ThreadsUrl=WebText(m,"threads");
            // Only the validated copy is saved and used. Buttons 0, 1 and 2 take the naver,
            // tistory and threads addresses in that order.
            var validated=SiteLinkSettingsStore.Validate(wanted);
            SiteLinkSettingsStore.Save(validated);
            siteLinkSettings=validated;
            siteLinkButtons[0].Tag=validated.NaverUrl;siteLinkButtons[1].Tag=validated.TistoryUrl;siteLinkButtons[2].Tag=validated.ThreadsUrl;
            status.Text="바로가기 주소를 저장했어요.";
            WebPost(new{kind="closeSites"}); break;
          // Unknown actions throw after webCommand was set, and the finally block still clears it
          // so later commands are not blocked.
          default: throw new ArgumentException("지원하지 않는 동작이에요.");
        }}finally{webCommand=false;}
    }
  }
}
