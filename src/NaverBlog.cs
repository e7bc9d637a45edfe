/*
 * Turns a draft into a blog publication with plain text, HTML and a rich document, appending the
 * disclosure, the link and hashtags when the body lacks them. It also derives the blog id from a
 * home address and parses and plans reservation times at +09:00. After saving, it checks the
 * reservation read back against the queued job. NaverJob and NaverQueueState hold the queue's
 * fields: compose output is kept in publication, and read-back results in evidence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ThreadsWriter {
  public sealed class NaverPublication { public string title="",body="",html=""; public RichDocument document; }
  public sealed class NaverJob {
    /// <summary>
    /// A new job starts queued and public, with the link included.
    /// </summary>
    public string id="",hash="",blogId="",scheduledFor="",createdAt="",status="queued",stage="",error="",verifiedAt="",reservationLabel="",visibility="public";
    public bool commitAttempted,inspectOnly,includeLink=true;
    public Draft draft; public NaverPublication publication;public NaverReservationResult evidence;
  }
  public sealed class NaverReservationResult {
    public bool listVerified,contentVerified;
    public string blogId="",title="",body="",scheduledFor="",reservationLabel="",sourceUrl="",visibility="",category="";
  }
  public sealed class NaverQueueState {
    public int version=1,intervalMinutes=NaverText.IntervalMinutes;
    public bool autoStart,safetyStopped;
    public string firstAt="",blogId="";public List<NaverJob> jobs=new List<NaverJob>();
  }
  /// <summary>
  /// The Naver settings of an install. Nothing in this program writes them, so Load gives the defaults.
  /// </summary>
  public sealed class NaverSettings { public string fallcent=""; }
  public sealed class NaverSettingsStore {
    public static string FilePath { get { return System.IO.Path.Combine(DiscordSettingsStore.Root,"naver-settings.json"); } }
    public NaverSettings Load() { return System.IO.File.Exists(FilePath)?Logic.Json.Deserialize<NaverSettings>(System.IO.File.ReadAllText(FilePath)):new NaverSettings(); }
    /// <summary>
    /// True when the settings carry the source of this install and version for the Fallcent batch.
    /// </summary>
    public bool IsTrustedFallcent(NaverSettings s) { return s.fallcent==DiscordSettingsStore.SourceFor(System.Windows.Forms.Application.ExecutablePath,new[]{"fallcent",System.Windows.Forms.Application.ProductVersion}); }
  }
  public static class NaverText {
    public const int IntervalMinutes=60;
    public static string BlogId(string address) {
      // Only https on the two listed hosts is accepted, with the default port and no user info.
      Uri u;if(!Uri.TryCreate(address,UriKind.Absolute,out u)||u.Scheme!="https"||u.UserInfo!=""||!u.IsDefaultPort||
        !new[]{"blog.naver.com","m.blog.naver.com"}.Contains(u.Host.ToLowerInvariant()))
        throw new Exception("MY CHANNELS에 네이버 블로그 주소를 설정해 주세요.");
      // The path must be one segment of 1 to 40 letters, digits, underscores or hyphens. A
      // trailing slash is trimmed, so /sample_blog/ gives sample_blog, while a two-segment path
      // fails because '/' is outside the set.
      string id=u.AbsolutePath.Trim('/');
      if(!Regex.IsMatch(id,"^[A-Za-z0-9_-]{1,40}$")||id.EndsWith(".naver",StringComparison.OrdinalIgnoreCase))
        throw new Exception("네이버 블로그 홈 주소를 사용해 주세요. 예: https://blog.naver.com/sample_blog");
      return id;
    }
    public static DateTimeOffset Parse(string at) {
      DateTime value;
      // The text must match yyyy-MM-ddTHH:mm exactly and fall on a 10-minute mark: 14:30 passes
      // and 14:35 fails. The result is fixed at +09:00 whatever the machine's time zone.
      if(!DateTime.TryParseExact(at,"yyyy-MM-ddTHH:mm",System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.None,out value)||value.Minute%10!=0)
        throw new Exception("네이버 예약은 한국시간 10분 단위로 입력해 주세요.");
      return new DateTimeOffset(DateTime.SpecifyKind(value,DateTimeKind.Unspecified),TimeSpan.FromHours(9));
    }
    public static DateTimeOffset First(DateTimeOffset now) {
      // Adds 15 minutes, drops to the hour, then adds an hour: 13:40 gives 14:00 and 13:50 gives
      // 15:00. The first slot is always a whole hour more than 15 minutes ahead.
      var kst=now.ToOffset(TimeSpan.FromHours(9));var soon=kst.AddMinutes(15);
      return new DateTimeOffset(soon.Year,soon.Month,soon.Day,soon.Hour,0,0,TimeSpan.FromHours(9)).AddHours(1);
    }
    /// <summary>
    /// Null becomes empty, line endings become \n, no-break spaces become spaces, and zero-width
    /// spaces are removed before trimming. Read-back text therefore compares equal to composed
    /// text.
    /// </summary>
    public static string Normal(string text) { return (text??"").Replace("\r\n","\n").Replace('\r','\n').Replace('\u00A0',' ').Replace("\u200B","").Trim(); }
    public static NaverPublication Compose(Draft source,bool includeLink) {
      if(source==null)throw new Exception("예약할 글이 없어요.");
      Draft draft=WritingService.Clone(source);
      string title=(draft.title??"").Trim();
      if(title==""&&DealPost.Applies(draft))title=(draft.product??"").Trim();
      if(title.Length<1||title.Length>100||title.IndexOfAny(new[]{'\r','\n'})>=0)
        throw new Exception("블로그 제목을 1~100자로 입력해 주세요. 장문 또는 간단 상품 게시글에서 제목을 만들 수 있어요.");
      string body=Normal(draft.body);
      if(body.Length<1||body.Length>20000)throw new Exception("본문을 1~20,000자로 입력해 주세요.");
      string footer=DealPost.FooterHashtags(body);
      // The trailing hashtag footer is cut at its last occurrence, so tags appear only through the
      // hashtag step below.
      if(footer!=""){int hashAt=body.LastIndexOf(footer,StringComparison.Ordinal);body=body.Substring(0,hashAt).TrimEnd();}
      RichDocument document=RichBody.Remap(draft.bodyStyle,body)??RichBody.Plain(body);
      var paragraphs=new List<RichParagraph>(document.paragraphs);
      var appended=new List<string>();
      if(includeLink&&!Logic.IsEmpathy(draft)&&!string.IsNullOrWhiteSpace(draft.link)) {
        string actual=Logic.Link(draft.link).AbsoluteUri;string disclosure=Logic.DisclosureFor(actual);
        // The disclosure and the link are each added only if the body does not already contain
        // them.
        if(!body.Contains(disclosure))appended.Add(disclosure);if(!body.Contains(actual))appended.Add(actual);
      }
      if(!string.IsNullOrWhiteSpace(draft.hashtags)) {
        // Collects #-tokens up to whitespace or the next #, drops repeats and keeps at most 30:
        // '#a #b#a' yields '#a #b'.
        string visible=string.Join(" ",System.Text.RegularExpressions.Regex.Matches(draft.hashtags,@"#[^\s#]+").Cast<Match>()
          .Select(m=>m.Value).Distinct().Take(30));
        // The empty entry becomes a blank paragraph between the link block and the hashtags.
        if(visible!=""){if(appended.Count>0)appended.Add("");appended.Add(visible);}
      }
      if(appended.Count>0) {
        // A blank paragraph separates the appended block from the body.
        paragraphs.Add(new RichParagraph{runs=new[]{new RichRun{text=""}}});
        paragraphs.AddRange(appended.Select(s=>new RichParagraph{runs=new[]{new RichRun{text=s}}}));
      }
      document=new RichDocument{paragraphs=paragraphs.ToArray()};RichBody.Check(document);
      return new NaverPublication{title=title,body=RichBody.Text(document),html=RichBody.Html(document),document=document};
    }
    public static void ValidateEvidence(NaverJob job,NaverReservationResult r) {
      // Every check must pass: both flags set, the same blog id and visibility, equal normalized
      // title and body, and a non-empty label. Times are compared as instants, so a +09:00 time
      // and the same moment in UTC match.
      if(r==null||!r.listVerified||!r.contentVerified||r.blogId!=job.blogId||r.visibility!=job.visibility||
        Normal(r.title)!=Normal(job.publication.title)||Normal(r.body)!=Normal(job.publication.body)||
        DateTimeOffset.Parse(r.scheduledFor,System.Globalization.CultureInfo.InvariantCulture)!=
          DateTimeOffset.Parse(job.scheduledFor,System.Globalization.CultureInfo.InvariantCulture)||
        string.IsNullOrWhiteSpace(r.reservationLabel))
        throw new Exception("네이버에 저장된 시간·제목·본문·공개 범위를 모두 읽어 확인하지 못했어요. 네이버 예약 목록에서 확인해 주세요.");
      // The confirmation page address must be https on blog.naver.com itself.
      Uri source; if(!Uri.TryCreate(r.sourceUrl,UriKind.Absolute,out source)||source.Scheme!="https"||source.Host!="blog.naver.com")
        throw new Exception("예약 확인 화면 주소가 올바르지 않아요.");
    }
  }
}
