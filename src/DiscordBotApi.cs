/*
 * Sends bot requests to the Discord REST API over HTTP and turns the JSON replies into
 * dictionaries, rate-limit waits and typed errors. Every public call goes through Request, which
 * checks the settings, builds one client per call and maps status codes to exceptions. Check
 * confirms the token's account and the channel, and returns settings with the bot id filled in.
 * Post and PostImage send a message with a nonce. ReadBack and ReadBackImage then fetch that
 * message by id and compare it field by field. The comparison relies on the botId that Check
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static ThreadsWriter.Logic;
 
namespace ThreadsWriter {
  public static class DiscordBotApi {
    /// <summary>
    /// When set, each request gets its handler from this factory. Otherwise a plain handler with
    /// automatic redirects turned off is used.
    /// </summary>
    static Func<HttpMessageHandler> handlerFactory = OutsideHosts.Factory();
    /// <summary>
    /// Returns an empty string for a null map, a missing key or a null value, so callers compare
    /// strings without null checks.
    /// </summary>
    static string Value(Dictionary<string,object> m,string key){object v;return m!=null&&m.TryGetValue(key,out v)?Convert.ToString(v,CultureInfo.InvariantCulture)??"":"";}
    /// <summary>
    /// Any parse failure becomes a DiscordApiException with the flag false and a wait of zero, so a
    /// garbled reply is never retried as a rate limit.
    /// </summary>
    static Dictionary<string,object> Object(string raw){try{return Json.Deserialize<Dictionary<string,object>>(raw);}catch{throw new DiscordApiException("디스코드 응답을 읽지 못했어요. 전송 기록을 확인해 주세요.",false,0);}}
    /// <summary>
    /// Uses GET when body is null and POST otherwise. A new client is created and disposed on every
    /// call, so no connection state is kept between calls.
    /// </summary>
    static async Task<Dictionary<string,object>> Request(DiscordBotSettings s,string path,object body,CancellationToken ct,ProductImage image=null){
      DiscordSettingsStore.Validate(s,false);
      HttpClient client;
      if(handlerFactory!=null)client=new HttpClient(handlerFactory());
      else {HttpClientHandler handler=new HttpClientHandler();handler.AllowAutoRedirect=false;client=new HttpClient(handler);}
      using(client){using(var request=new HttpRequestMessage(body==null?HttpMethod.Get:HttpMethod.Post,"https://discord.com/api/v10"+path)){
        client.Timeout=TimeSpan.FromSeconds(25);request.Headers.TryAddWithoutValidation("Authorization","Bot "+s.token);
        request.Headers.TryAddWithoutValidation("User-Agent","ThreadsWriter (local Windows app, 1.62)");
        if(body!=null){
          if(image==null)request.Content=new StringContent(Json.Serialize(body),Encoding.UTF8,"application/json");
          else{
            // The JSON body goes in the payload_json part. The image goes in files[0], which
            // matches the attachment id 0 that PostImage declares.
            var form=new MultipartFormDataContent();form.Add(new StringContent(Json.Serialize(body),Encoding.UTF8,"application/json"),"payload_json");
            var content=new ByteArrayContent(image.Bytes);content.Headers.ContentType=new MediaTypeHeaderValue("application/octet-stream");
            form.Add(content,"files[0]","product"+image.Extension);request.Content=form;
          }
        }
        using(var response=await client.SendAsync(request,ct)){
          string raw=await response.Content.ReadAsStringAsync();int code=(int)response.StatusCode;
          // Wait starts at 1. If the body can't be read, Object throws before the parse and wait
          // stays 1. A missing retry_after makes TryParse set wait to 0. The Retry-After header
          // can only raise the wait. The result is then clamped to between 1 and 3600. Example: a
          // body value of 0.4 and a header of "2" give 2.
          if(code==429){double wait=1;try{double.TryParse(Value(Object(raw),"retry_after"),NumberStyles.Float,CultureInfo.InvariantCulture,out wait);}catch{}
            IEnumerable<string> values;double fallback;if(response.Headers.TryGetValues("Retry-After",out values)&&double.TryParse(values.FirstOrDefault(),NumberStyles.Float,CultureInfo.InvariantCulture,out fallback))wait=Math.Max(wait,fallback);
            throw new DiscordApiException("디스코드 요청 제한으로 잠시 대기해요.",true,Math.Max(1,Math.Min(3600,wait)));}
          // The second argument is true only for statuses 400 to 499. Redirects and server errors
          // pass false.
          if(!response.IsSuccessStatusCode)throw new DiscordApiException(code==401?"봇 토큰이 만료됐거나 올바르지 않아요. 연결 설정을 확인하세요.":code==403?"이 채널에 대한 봇 권한이 부족해요. 채널 보기·메시지 보내기·파일 첨부·메시지 기록 보기를 확인하세요.":code==404?"봇이 서버 또는 채널에 접근하지 못했어요. ID와 서버 초대를 확인하세요.":"디스코드 요청 실패 (HTTP "+code+").",code>=400&&code<500,0);
          return Object(raw);
        }
      }}
    }
    /// <summary>
    /// The settings passed in are not changed. The account must report bot as a real boolean true
    /// and have a valid id. If botId is already set, it must match that id.
    /// </summary>
    public static async Task<DiscordBotSettings> Check(DiscordBotSettings s,CancellationToken ct){
      DiscordSettingsStore.Validate(s,false);var user=await Request(s,"/users/@me",null,ct);object flag;
      if(!user.TryGetValue("bot",out flag)||!(flag is bool)||!(bool)flag||!DiscordSettingsStore.Id(Value(user,"id")))throw new Exception("봇 계정의 토큰인지 확인해 주세요.");
      if(s.botId!=""&&s.botId!=Value(user,"id"))throw new Exception("설정한 봇과 다른 계정이에요. 연결 설정을 다시 저장하세요.");
      var channel=await Request(s,"/channels/"+s.channelId,null,ct);
      // The channel must echo the configured id, belong to the configured guild and be of type "0"
      // or "5".
      if(Value(channel,"id")!=s.channelId||Value(channel,"guild_id")!=s.guildId||!new[]{"0","5"}.Contains(Value(channel,"type")))throw new Exception("지정 서버에 속한 일반 텍스트·공지 채널인지 확인해 주세요.");
      // Builds a fresh settings object, so only the fields listed here carry over. checkedAt is
      // stored as a round-trip UTC string.
      return new DiscordBotSettings{token=s.token,guildId=s.guildId,channelId=s.channelId,botId=Value(user,"id"),botName=Value(user,"username"),channelName=Value(channel,"name"),checkedAt=DateTimeOffset.UtcNow.ToString("o")};
    }
    static DiscordSent Read(Dictionary<string,object> data){
      object author,a;
      // When author is missing or isn't an object, Value receives null and authorId ends up empty.
      var sent=new DiscordSent{id=Value(data,"id"),channelId=Value(data,"channel_id"),authorId=Value(data.TryGetValue("author",out author)?author as Dictionary<string,object>:null,"id"),content=Value(data,"content"),nonce=Value(data,"nonce")};
      // Image details are read only when there is exactly one attachment. If the size doesn't
      // parse, imageSize stays 0.
      if(data.TryGetValue("attachments",out a)){var list=a as System.Collections.IList;var first=list!=null&&list.Count==1?list[0] as Dictionary<string,object>:null;if(first!=null){sent.imageName=Value(first,"filename");long.TryParse(Value(first,"size"),out sent.imageSize);}}
      return sent;
    }
    public static async Task<DiscordSent> Post(DiscordBotSettings s,string text,string nonce,CancellationToken ct){
      // Text must be 1 to 2000 characters long. The nonce must be 1 to 25 characters, each a
      // lowercase hex digit or an underscore.
      if(text.Length<1||text.Length>2000||!Regex.IsMatch(nonce??"","^[a-f0-9_]{1,25}$"))throw new Exception("전송할 글과 중복 방지 ID를 확인해 주세요.");
      var data=await Request(s,"/channels/"+s.channelId+"/messages",new{content=text,nonce=nonce,enforce_nonce=true,allowed_mentions=new{parse=new string[0],replied_user=false},flags=4},ct);var sent=Read(data);
      // The author is compared with s.botId. If the settings lack the botId from Check, a message
      // that was already sent is rejected here and marked false.
      if(!DiscordSettingsStore.Id(sent.id)||sent.channelId!=s.channelId||sent.authorId!=s.botId)throw new DiscordApiException("메시지 전송 응답이 대상 채널·봇과 일치하지 않아요. 자동 재전송하지 않습니다.",false,0);
      return sent;
    }
    public static async Task<bool> ReadBack(DiscordBotSettings s,string id,string text,string nonce,CancellationToken ct){
      if(!DiscordSettingsStore.Id(id))throw new Exception("확인할 메시지 ID가 없어요.");
      var message=Read(await Request(s,"/channels/"+s.channelId+"/messages/"+id,null,ct));
      // An empty nonce in the fetched message is accepted. Any other nonce must match the one that
      // was sent.
      return message.id==id&&message.channelId==s.channelId&&message.authorId==s.botId&&message.content==text&&(message.nonce==""||message.nonce==nonce);
    }
    public static async Task<DiscordSent> PostImage(DiscordBotSettings s,string text,string nonce,ProductImage image,CancellationToken ct){
      if(text.Length<1||text.Length>2000||!Regex.IsMatch(nonce??"","^[a-f0-9_]{1,25}$")||image==null)throw new Exception("전송할 글과 상품 이미지를 확인해 주세요.");
      // The attachment entry's id 0 and filename pair it with the files[0] part built in Request.
      var data=await Request(s,"/channels/"+s.channelId+"/messages",new{content=text,nonce=nonce,enforce_nonce=true,allowed_mentions=new{parse=new string[0],replied_user=false},flags=4,attachments=new object[]{new{id=0,filename="product"+image.Extension}}},ct,image);
      var sent=Read(data);if(!DiscordSettingsStore.Id(sent.id)||sent.channelId!=s.channelId||sent.authorId!=s.botId)throw new DiscordApiException("이미지 전송 응답의 채널·봇이 일치하지 않아요. 자동 재전송하지 않습니다.",false,0);return sent;
    }
    public static async Task<bool> ReadBackImage(DiscordBotSettings s,string id,string text,string nonce,ProductImage image,CancellationToken ct){
      if(!DiscordSettingsStore.Id(id))throw new Exception("확인할 메시지 ID가 없어요.");
      var message=Read(await Request(s,"/channels/"+s.channelId+"/messages/"+id,null,ct));
      // Beyond the text checks, the single attachment must have the expected file name and exactly
      // the image's byte length.
      return message.id==id&&message.channelId==s.channelId&&message.authorId==s.botId&&message.content==text&&(message.nonce==""||message.nonce==nonce)&&message.imageName=="product"+image.Extension&&message.imageSize==image.Bytes.Length;
    }
  }
}
