/*
 * Routes actions from the embedded web panel to the Telegram and Discord dispatchers, runs their
 * background ticks, and registers hashtag deals with a product image. Each action handler clears
 * its UI error, picks a branch by action string, and always republishes panel state in finally.
 * Any failure is shown in the status bar and posted back to the panel as an error message. Deal
 * registration checks for a duplicate first, fills in a missing image, then hands off to
 * RegisterHashtagDeal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace ThreadsWriter {
 public partial class MainForm : Form {
  /// <summary>
  /// Clearing telegramUiError first means a successful action shows no stale error. The finally
  /// runs PublishTelegram(true) after success, after the early return from a declined test, and
  /// after a caught exception.
  /// </summary>
  async Task HandleTelegramAction(string action,Dictionary<string,object> m){
   telegramUiError="";
   try{
    if(action=="telegramOpen"){EnsureTelegram();telegramPanelOpen=true;PublishTelegram(true);}
    else if(action=="telegramClose")telegramPanelOpen=false;
    else if(action=="telegramSettings")BeginInvoke((Action)OpenTelegramSettings);
    else if(action=="telegramAdd"){EnsureTelegram().Add(Current(),DiscordText.Kst(WebText(m,"at")),WebText(m,"mode")=="interval",WebNumber(m,"minutes"));status.Text="텔레그램 예약을 저장하고 자동 발송을 시작했어요.";}
    else if(action=="telegramStart"){EnsureTelegram().Start();status.Text="텔레그램 자동 발송을 시작했어요.";}
    else if(action=="telegramPause"){EnsureTelegram().Pause();status.Text="텔레그램 자동 발송을 중지했어요.";}
    else if(action=="telegramCancel")EnsureTelegram().Cancel(WebText(m,"id"));
    else if(action=="telegramReschedule")EnsureTelegram().Reschedule(WebText(m,"id"),DiscordText.Kst(WebText(m,"at")));
    else if(action=="telegramSelect"){var job=EnsureTelegram().Snapshot(WebText(m,"id"));WebPost(new {kind="telegramPreview",id=job.id,parts=job.parts});}
    else if(action=="telegramTest"){
     // Settings are loaded and validated before asking for confirmation, so invalid settings throw
     // into the catch and no dialog appears.
     var settings=TelegramSettingsStore.Load();TelegramSettingsStore.Validate(settings,true);
     // When confirmTelegramTest is set it replaces the message box, and its result alone decides
     // whether the test is sent.
     var ok=confirmTelegramTest==null?System.Windows.Forms.MessageBox.Show("@"+settings.botName+" 봇으로 ‘"+settings.chatName+"’에 테스트 메시지 1개를 보낼까요?\n대화방 ID: "+settings.chatId,"텔레그램 테스트 발송",System.Windows.Forms.MessageBoxButtons.YesNo,System.Windows.Forms.MessageBoxIcon.Question)==System.Windows.Forms.DialogResult.Yes:confirmTelegramTest();
     // Returning on a declined test still runs the finally, so the panel is republished without an
     // error.
     if(!ok)return;await EnsureTelegram().Test();
    }else throw new Exception("지원하지 않는 텔레그램 동작이에요.");
   }catch(Exception ex){telegramUiError=ex.Message;status.Text=ex.Message;WebPost(new {kind="telegramError",message=ex.Message});}finally{PublishTelegram(true);}
  }
  /// <summary>
  /// This method is async void, so nothing can propagate to the caller and every failure is handled
  /// here. A failed tick pauses the engine, and a failing Pause is swallowed so the status text is
  /// still set.
  /// </summary>
  async void TickTelegramSafelyAsync(){
   if(telegram==null)return;
   try{await telegram.Tick();}catch{try{telegram.Pause();}catch{} status.Text="텔레그램 발송 기록을 확인하지 못해 중지했어요.";}
   finally{if(!IsDisposed)PublishTelegram(false);}
  }
  /// <summary>
  /// Cancellation, a duplicate, or a failed duplicate lookup return early; otherwise the method
  /// ends in RegisterHashtagDeal with whatever image and warning remain.
  /// </summary>
  public async Task<HashtagAutoResult> RegisterHashtagDealAsync(Draft draft,ProductImage image,string key,string imageWarning,CancellationToken ct){
   if(ct.IsCancellationRequested)return new HashtagAutoResult{error="등록을 중단했어요."} ;
   // The duplicate check runs before any download, so an already scheduled deal returns the
   // existing job id and time without fetching an image.
   try{var match=EnsureBlogDiscord().FindAutomatic(draft,HashtagAutoKey(draft,key));if(match!=null)return new HashtagAutoResult{duplicate=true,jobId=match.id,scheduledAt=match.scheduledAt} ;}catch(Exception ex){return new HashtagAutoResult{error=ex.Message};}
   // The download runs only when no image was passed, no warning exists yet, and the draft has a
   // URL. For example, a null image, an empty warning and a set imageUrl trigger the download; a
   // null result then sets the warning.
   if(image==null&&imageWarning==""&&!string.IsNullOrWhiteSpace(draft.imageUrl)){
    try{image=await downloadImage(draft.imageUrl,ct);ct.ThrowIfCancellationRequested();if(image==null)imageWarning="상품 이미지를 확인하지 못했어요.";}
    catch(OperationCanceledException){return new HashtagAutoResult{error="등록을 중단했어요."} ;}
    catch(Exception ex){imageWarning=ex.Message;}
   }
   if(ct.IsCancellationRequested)return new HashtagAutoResult{error="등록을 중단했어요."} ;
   // This covers a draft with no image URL, where neither the caller nor the download supplied an
   // image or a warning.
   if(image==null&&imageWarning=="")imageWarning="상품 이미지 주소가 없어요.";
   return RegisterHashtagDeal(draft,image,key,imageWarning);
  }
  public async void TickDiscordForegroundSafely(){
   // The method returns only when both engines are absent; a single null engine is skipped inside
   // TickDiscordSafely.
   if(discord==null&&discordBlog==null)return;
   // TickDiscordSafely catches its own failures, so a failing main channel pauses only itself and
   // the blog engine still ticks afterward.
   try{await TickDiscordSafely(discord);await TickDiscordSafely(discordBlog);}
   catch{try{discord.Pause();}catch{} status.Text="디스코드 발송 기록을 확인하지 못해 중지했어요.";}
   finally{if(!IsDisposed)PublishDiscord(false);}
  }
  async Task TickDiscordSafely(DiscordDispatcher engine){
   if(engine==null)return;
   try{await engine.Tick();}catch(Exception ex){try{engine.Pause();}catch{} discordUiError=ex.Message;status.Text=ex.Message;}
  }
  async Task HandleDiscordAction(string action,Dictionary<string,object> m){
   discordUiError="";
   try{
    // Any profile value other than "blog" selects "main".
    if(action=="discordOpen"){discordProfile=WebText(m,"profile")=="blog"?"blog":"main";discordLastState="";ActiveDiscord();discordPanelOpen=true;PublishDiscord(true);}
    else if(action=="discordClose")discordPanelOpen=false;
    else if(action=="discordSettings")BeginInvoke((Action)OpenDiscordSettings);
    else if(action=="discordPlanSave")ActiveDiscord().SetPlan(WebNumber(m,"minutes"),WebText(m,"at"));
    else if(action=="discordAdd"){var engine=ActiveDiscord();engine.SetPlan(WebNumber(m,"minutes"),WebText(m,"at"));engine.Add(Current(),DiscordText.Kst(WebText(m,"at")),WebText(m,"mode")=="interval",WebNumber(m,"minutes"),null,"");status.Text="디스코드 예약을 저장하고 자동 발송을 시작했어요.";}
    else if(action=="discordStart"){ActiveDiscord().Start();status.Text="디스코드 자동 발송을 시작했어요.";}
    else if(action=="discordPause"){ActiveDiscord().Pause();status.Text="디스코드 자동 발송을 중지했어요. 현재 전송 중인 글은 완료 후 멈춥니다.";}
    else if(action=="discordCancel")ActiveDiscord().Cancel(WebText(m,"id"));
    else if(action=="discordReschedule")ActiveDiscord().Reschedule(WebText(m,"id"),DiscordText.Kst(WebText(m,"at")));
    else if(action=="discordSelect"){var job=ActiveDiscord().Snapshot(WebText(m,"id"));WebPost(new {kind="discordPreview",id=job.id,parts=job.parts});}
    else if(action=="discordMessage"){
     var job=ActiveDiscord().Snapshot(WebText(m,"id"));
     // Only the first message id is used, and it must pass DiscordSettingsStore.Id before a link
     // is built.
     if(job.messageIds.Count==0||!DiscordSettingsStore.Id(job.messageIds[0]))throw new Exception("확인된 메시지 주소가 없어요.");
     // UseShellExecute lets Process.Start open the channel link with the system's default handler.
     var info=new ProcessStartInfo("https://discord.com/channels/"+job.guildId+"/"+job.channelId+"/"+job.messageIds[0]);info.UseShellExecute=true;Process.Start(info);
    }
    else if(action=="discordTest"){
     // For the blog profile, the test only checks the connection and reports the channel through
     // discordUiError; no message is sent.
     if(discordProfile=="blog"){var checkedSettings=await DiscordBotApi.Check(BlogDiscordSettings(),CancellationToken.None);discordUiError="연결 확인: #"+checkedSettings.channelName+" · "+checkedSettings.channelId;}
     else{
      var settings=ActiveDiscordSettings();DiscordSettingsStore.Validate(settings,true);
      var ok=confirmDiscordTest==null?System.Windows.Forms.MessageBox.Show(settings.botName+" 봇으로 #"+settings.channelName+" 채널에 테스트 메시지 1개를 보낼까요?\n서버: "+settings.guildId+"\n채널: "+settings.channelId,"디스코드 테스트 발송",System.Windows.Forms.MessageBoxButtons.YesNo,System.Windows.Forms.MessageBoxIcon.Question)==System.Windows.Forms.DialogResult.Yes:confirmDiscordTest();
      if(!ok)return;await ActiveDiscord().Test();
     }
    }else throw new Exception("지원하지 않는 디스코드 동작이에요.");
   }catch(Exception ex){discordUiError=ex.Message;status.Text=ex.Message;WebPost(new {kind="discordError",message=ex.Message});}finally{PublishDiscord(true);}
  }
 }
}
