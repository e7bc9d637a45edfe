/*
 * Keeps a bot token and target chat encrypted for the current Windows user and calls the Telegram
 * Bot API with JSON POST requests. Every call goes through one request helper that allows only
 * fixed methods, unwraps the ok/result envelope and turns failures into exceptions saying whether
 * the answer was understood and how long to wait. Check resolves the chat and the bot's rights
 * into bound settings, the form Save and Send require. FindChats lists chats from recent updates.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Net.Http; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using System.Web.Script.Serialization;
namespace ThreadsWriter {
 public sealed class TelegramSettings{public string token="";public string chatId="";public string botId="";public string botName="";public string chatName="";public string chatType="";}
 public static class TelegramSettingsStore{
  static readonly byte[] entropy=Encoding.UTF8.GetBytes("ThreadsWriter/Telegram/v1"); static string overridePath=null;public static string FilePath{get{return overridePath??Path.Combine(DiscordSettingsStore.Root,"telegram-bot.bin");}}
  /// <summary>
  /// Needs an optional minus and 1 to 19 digits that fit a long and are not zero, so "-1001234"
  /// passes while "0" and a 20-digit value fail.
  /// </summary>
  public static bool NumericId(string s){long n;return Regex.IsMatch(s??"",@"^-?[0-9]{1,19}$")&&long.TryParse(s,NumberStyles.Integer,CultureInfo.InvariantCulture,out n)&&n!=0;}
  public static bool ChatTarget(string s){return NumericId(s)||Regex.IsMatch(s??"",@"^@[A-Za-z][A-Za-z0-9_]{4,31}$");}
  /// <summary>
  /// Unbound settings may name the chat by @ name, which is enough to call the API; bound settings
  /// need numeric bot and chat ids, which only Check produces. Every failure, null included, throws
  /// the same message.
  /// </summary>
  public static void Validate(TelegramSettings s, bool bound=false){if(s==null||!Regex.IsMatch(s.token??"",@"^[0-9]{5,16}:[A-Za-z0-9_-]{20,128}$")||!ChatTarget(s.chatId)||(bound&&(!NumericId(s.botId)||!NumericId(s.chatId))))throw new Exception("텔레그램 봇 토큰과 대화방 ID 또는 공개 채널 이름을 확인해 주세요.");}
  /// <summary>
  /// A missing file yields empty settings, but a file that cannot be decrypted or fails bound
  /// validation throws; the plaintext is cleared either way.
  /// </summary>
  public static TelegramSettings Load(){if(!File.Exists(FilePath))return new TelegramSettings();byte[] plain=System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(FilePath),entropy,System.Security.Cryptography.DataProtectionScope.CurrentUser);try{var s=Logic.Json.Deserialize<TelegramSettings>(Encoding.UTF8.GetString(plain));Validate(s,true);return s;}finally{Array.Clear(plain,0,plain.Length);}}
  /// <summary>
  /// Validation runs first, so unbound settings never reach disk; the plaintext buffer is cleared
  /// even if encryption or the write fails.
  /// </summary>
  public static void Save(TelegramSettings s){Validate(s,true);byte[] payload=Encoding.UTF8.GetBytes(Logic.Json.Serialize(s));try{byte[] encrypted=System.Security.Cryptography.ProtectedData.Protect(payload,entropy,System.Security.Cryptography.DataProtectionScope.CurrentUser);DiscordFiles.Atomic(FilePath,encrypted);}finally{Array.Clear(payload,0,payload.Length);}}
 }
 /// <summary>
 /// definitive is true only for a parsed ok:false reply whose 4xx status matches its error_code;
 /// retryAfter is nonzero only for such 429 replies.
 /// </summary>
 public sealed class TelegramApiException:Exception{public readonly bool definitive;public readonly int retryAfter;public TelegramApiException(string message,bool known,int retry=0):base(message){definitive=known;retryAfter=retry;}}
 /// <summary>
 /// An empty name falls back to the type, e.g. "group · -100123 (group)".
 /// </summary>
 public sealed class TelegramChatChoice{public string id="";public string name="";public string type="";public override string ToString(){return (name==""?type:name)+" · "+id+" ("+type+")";}}
 public static class TelegramApi{
  static Func<HttpMessageHandler> handlerFactory = OutsideHosts.Factory();
  /// <summary>
  /// Null dictionary, missing key or null value all give "", so callers compare with "".
  /// </summary>
  static string Val(Dictionary<string,object> d,string key){object v;return d!=null&&d.TryGetValue(key,out v)?Convert.ToString(v,CultureInfo.InvariantCulture)??"":"";}
  static Dictionary<string,object> Obj(object value){return value as Dictionary<string,object>;}
  static bool IsTrue(Dictionary<string,object> d,string key){object v;return d!=null&&d.TryGetValue(key,out v)&&v is bool&&(bool)v;}
  static async Task<object> Request(TelegramSettings s,string method,object body,CancellationToken ct){
   TelegramSettingsStore.Validate(s,false); if(Array.IndexOf(new[]{"getMe","getChat","getChatMember","getWebhookInfo","getUpdates","sendMessage"},method)<0)throw new Exception("지원하지 않는 텔레그램 요청이에요.");
   // The catches let API errors through, rethrow cancellation only when the caller's token fired,
   // report other cancellations as a timeout, and report anything else as a connection failure,
   // all non-definitive.
   try{
    HttpClient http=handlerFactory!=null?new HttpClient(handlerFactory()):new HttpClient(new HttpClientHandler{AllowAutoRedirect=false});
    using(http){http.Timeout=TimeSpan.FromSeconds(25);
     using(var request=new HttpRequestMessage(HttpMethod.Post,"https://api.telegram.org/bot"+s.token+"/"+method)){
      request.Content=new StringContent(Logic.Json.Serialize(body??new{}),Encoding.UTF8,"application/json");
      using(HttpResponseMessage response=await http.SendAsync(request,ct)){
       // A body that isn't JSON leaves envelope null rather than throwing, so the failure path
       // then rests on the status code alone.
       int statusCode=(int)response.StatusCode; Dictionary<string,object> envelope=null; try{envelope=Logic.Json.Deserialize<Dictionary<string,object>>(await response.Content.ReadAsStringAsync());}catch{}
       // A success envelope without result is still treated as a failure.
       if(response.IsSuccessStatusCode&&envelope!=null&&IsTrue(envelope,"ok")){object result;if(envelope.TryGetValue("result",out result))return result;throw new TelegramApiException("텔레그램 응답을 확인하지 못했어요.",false,0);}
       // error_code from the body wins over the HTTP status; retry_after comes from the nested
       // parameters object and stays 0 if absent.
       int code,retry;int.TryParse(Val(envelope,"error_code"),out code);if(code==0)code=statusCode;int.TryParse(Val(Obj(envelope!=null&&envelope.ContainsKey("parameters")?envelope["parameters"]:null),"retry_after"),out retry);
       // A 400 status with error_code 400 and ok:false counts as known; a 502 from a proxy, or a
       // mismatched error_code, does not.
       bool knownFailure=envelope!=null&&envelope.ContainsKey("ok")&&envelope["ok"] is bool&&!(bool)envelope["ok"]&&statusCode==code&&statusCode>=400&&statusCode<500;
       string message=code==401?"봇 토큰이 올바른지 확인하세요.":code==403?"봇이 차단됐거나 메시지 발송 권한이 없어요. 대화방 참가와 권한을 확인하세요.":code==400?"대화방 ID 또는 봇 참가 상태를 확인하세요.":code==429?"텔레그램 요청 제한으로 잠시 대기해요.":"텔레그램 요청을 완료하지 못했어요 (HTTP "+statusCode+").";
       // The wait is clamped to 1..3600 seconds, so retry_after 0 becomes 1 and 7200 becomes 3600.
       throw new TelegramApiException(message,knownFailure,code==429&&knownFailure?Math.Max(1,Math.Min(retry,3600)):0);
      }
     }
    }
   }catch(TelegramApiException){throw;}catch(OperationCanceledException){if(ct.IsCancellationRequested)throw;throw new TelegramApiException("텔레그램 연결 시간이 초과됐어요.",false,0);}catch(Exception){throw new TelegramApiException("텔레그램에 연결하지 못했어요. 인터넷과 연결 설정을 확인하세요.",false,0);}
  }
  public static async Task<TelegramSettings> Check(TelegramSettings s,CancellationToken ct){
   TelegramSettingsStore.Validate(s,false); var me=Obj(await Request(s,"getMe",new{},ct));if(!IsTrue(me,"is_bot")||!TelegramSettingsStore.NumericId(Val(me,"id")))throw new Exception("텔레그램 봇 토큰을 확인해 주세요.");
   // getChat turns an @ name into the numeric id used for the member lookup and returned.
   var chat=Obj(await Request(s,"getChat",new{chat_id=s.chatId},ct));var chatId=Val(chat,"id");var chatType=Val(chat,"type");string botId=Val(me,"id");
   if(!TelegramSettingsStore.NumericId(chatId)||Array.IndexOf(new[]{"private","group","supergroup","channel"},chatType)<0)throw new Exception("지원하는 개인 대화·그룹·채널인지 확인하세요.");
   // Private chats skip these checks. Channels need creator or an administrator with
   // can_post_messages; restricted group members need can_send_messages; plain members need the
   // group's default permissions to allow sending when the chat lists them.
   if(chatType!="private"){var member=Obj(await Request(s,"getChatMember",new{chat_id=chatId,user_id=botId},ct));string status=Val(member,"status");if(Array.IndexOf(new[]{"creator","administrator","member","restricted"},status)<0)throw new Exception("봇을 해당 대화방에 추가해 주세요.");if(chatType=="channel"&&status!="creator"&&!(status=="administrator"&&IsTrue(member,"can_post_messages")))throw new Exception("채널에서 봇을 관리자로 추가하고 메시지 게시 권한을 주세요.");if(chatType!="channel"&&status=="restricted"&&!IsTrue(member,"can_send_messages"))throw new Exception("그룹에서 봇의 메시지 발송 권한을 확인하세요.");if(chatType!="channel"&&status=="member"&&chat.ContainsKey("permissions")&&!IsTrue(Obj(chat["permissions"]),"can_send_messages"))throw new Exception("그룹의 메시지 발송 권한을 확인하세요.");}
   // Groups and channels use title, private chats first_name.
   return new TelegramSettings{token=s.token,chatId=chatId,botId=botId,botName=Val(me,"username"),chatName=Val(chat,"title")!=""?Val(chat,"title"):Val(chat,"first_name"),chatType=chatType};
  }
  public static async Task<TelegramChatChoice[]> FindChats(string token,CancellationToken ct){
   // chatId "1" only satisfies Validate; these calls address no chat.
   var s=new TelegramSettings{token=token,chatId="1"};TelegramSettingsStore.Validate(s,false);
   // Updates are read only when getWebhookInfo reports an empty url; a missing url or a set
   // webhook asks for manual entry. Up to 100 updates are fetched without waiting.
   var webhook=Obj(await Request(s,"getWebhookInfo",new{},ct));if(webhook==null||!webhook.ContainsKey("url"))throw new Exception("기존 봇 연결 상태를 확인하지 못했어요. ID 또는 공개 @채널 이름을 직접 입력하세요.");if(Val(webhook,"url")!="")throw new Exception("이 봇은 다른 웹훅에 연결돼 있어 대화방을 자동으로 찾을 수 없어요. ID 또는 공개 @채널 이름을 직접 입력하세요.");var updates=await Request(s,"getUpdates",new{limit=100,timeout=0},ct) as System.Collections.IList;if(updates==null)throw new Exception("대화방 목록을 읽지 못했어요.");var chats=new Dictionary<string,TelegramChatChoice>();
   // Keyed by id, so a chat seen in several updates appears once with data from the last one;
   // non-numeric ids and other chat types are skipped.
   foreach(var item in updates){var u=Obj(item);if(u==null)continue;foreach(var key in new[]{"message","channel_post","my_chat_member"}){object raw;if(!u.TryGetValue(key,out raw))continue;var envelope=Obj(raw);var c=Obj(envelope!=null&&envelope.ContainsKey("chat")?envelope["chat"]:null);var id=Val(c,"id");var type=Val(c,"type");if(!TelegramSettingsStore.NumericId(id)||Array.IndexOf(new[]{"private","group","supergroup","channel"},type)<0)continue;var name=Val(c,"title");if(name=="")name=Val(c,"first_name");chats[id]=new TelegramChatChoice{id=id,name=name,type=type};}}
   return System.Linq.Enumerable.ToArray(chats.Values);
  }
  /// <summary>
  /// Text must be 1 to 4096 characters; link previews are disabled in the request.
  /// </summary>
  public static async Task<string> Send(TelegramSettings s,string text,CancellationToken ct){TelegramSettingsStore.Validate(s,true);if(string.IsNullOrEmpty(text)||text.Length>4096)throw new Exception("텔레그램 메시지 길이를 확인하세요.");
   var response=await Request(s,"sendMessage",new{chat_id=s.chatId,text=text,link_preview_options=new{is_disabled=true}},ct);var msg=Obj(response);var chat=Obj(msg!=null&&msg.ContainsKey("chat")?msg["chat"]:null);string messageId=Val(msg,"message_id");long number;
   // The reply must echo the same chat id, a positive message_id and exactly the sent text;
   // otherwise a non-definitive error is raised even though the request succeeded.
   if(Val(chat,"id")!=s.chatId||!long.TryParse(messageId,out number)||number<=0||Val(msg,"text")!=text)throw new TelegramApiException("텔레그램 전송 응답이 원문 또는 대화방과 다릅니다. 직접 확인해 주세요.",false,0);return messageId;
  }
 }
 /// <summary>
 /// status starts as "queued", counters at 0, and parts and messageIds empty rather than null.
 /// </summary>
 public sealed class TelegramJob{public string id="",hash="",label="",chatId="",botId="",scheduledAt="",createdAt="",startedAt="",sentAt="",status="queued",error="",retryAt="";public int nextPart,attempts;public string[] parts=new string[0];public List<string> messageIds=new List<string>();}
 public sealed class TelegramQueueState{public int version=1;public string chatId="",botId="";public bool autoStart;public List<TelegramJob> jobs=new List<TelegramJob>();}
}
