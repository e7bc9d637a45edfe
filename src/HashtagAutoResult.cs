/*
 * Turns the outcome of a hashtag-channel auto-queue into a status sentence with a leading space,
 * ready to append.
 */
using System;
using System.Net.Http;
using System.Web.Script.Serialization;

namespace ThreadsWriter
{
    public sealed class HashtagAutoResult
    {
        public bool queued, duplicate; public string jobId = "", scheduledAt = "", error = "", imageWarning = "";
        public string Note()
        {
            // queued takes precedence over duplicate. scheduledAt must parse and is shown at a
            // fixed +9 hour offset, so 15:30 UTC prints as 00:30 the next day.
            if (queued) return " 해시태그 채널 자동 등록: " + DateTimeOffset.Parse(scheduledAt).ToOffset(TimeSpan.FromHours(9)).ToString("yyyy-MM-dd HH:mm") + " KST." + (imageWarning == "" ? "" : " 이미지 없이 등록했어요: " + imageWarning);
            if (duplicate) return " 해시태그 채널에는 이미 등록된 글이에요. 기존 예약을 유지했어요.";
            return " 해시태그 채널 자동 등록 실패: " + error + " 본문과 다른 채널의 예약은 유지했어요.";
        }
    }
}
