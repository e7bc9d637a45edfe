/*
 * Downloads the update description and package over HTTPS from one fixed host, then stages the
 * package in a new folder. ReadEnvelope fetches the description through Get with a 262144-byte
 * cap. Prepare checks that description with UpdateCore.Verify and creates a job folder under
 * JobsRoot. It then downloads the package through Get, capped at the size the description
 * declares, saves both files and unpacks the package on a worker thread. Progress arrives both as
 * raw byte counts and as step updates on a 0–80 scale.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ThreadsWriter.Updates {
    public static class UpdateDownload {
        public const string CurrentVersion="1.76";
        public static string ManifestUrl { get { return "https://app-updates.example/update.json"; } }
        public static string JobsRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ThreadsWriter","updates"); } }
        public static async Task<byte[]> Get(string url,long max,CancellationToken ct,Action<long> progress=null) {
            // Any address that is not https on the fixed host's default port, or that carries user
            // info, throws before a request is sent.
            Uri u;if(!Uri.TryCreate(url,UriKind.Absolute,out u)||u.Scheme!="https"||u.UserInfo!=""||!u.IsDefaultPort||u.GetLeftPart(UriPartial.Authority)!="https://app-updates.example")throw new Exception("허용된 업데이트 주소가 아니에요.");
            using(CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(ct)) {
                // The linked source cancels on either the caller's token or the 90-second limit;
                // the catch below rethrows caller cancellation as is and turns anything else into
                // a TimeoutException.
                timeout.CancelAfter(TimeSpan.FromSeconds(90));
                try {
                    // Redirects are off, so a response cannot move the request to a host the
                    // address check never saw.
                    using(var handler=new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,AutomaticDecompression=DecompressionMethods.GZip|DecompressionMethods.Deflate})
                    using(HttpClient c=new HttpClient(OutsideHosts.Wrap(handler))) {
                        c.Timeout=TimeSpan.FromSeconds(90);c.DefaultRequestHeaders.UserAgent.ParseAdd("GeulgongbangUpdater/"+CurrentVersion);
                        c.DefaultRequestHeaders.CacheControl=new System.Net.Http.Headers.CacheControlHeaderValue{NoCache=true};
                        using(HttpResponseMessage r=await c.GetAsync(u,HttpCompletionOption.ResponseHeadersRead,timeout.Token)) {
                            if(!r.IsSuccessStatusCode)throw new Exception("업데이트 서버에 연결할 수 없어요 (HTTP "+(int)r.StatusCode+"). 잠시 후 다시 확인해 주세요.");
                            // A declared length over max fails before any body is read; a response
                            // without a length is caught only by the counted check in the loop.
                            long? length=r.Content.Headers.ContentLength;if(length>max&&length.HasValue)throw new Exception("업데이트 응답 크기가 제한을 넘었어요.");
                            using(Stream s=await r.Content.ReadAsStreamAsync())using(MemoryStream m=new MemoryStream()) {
                                byte[] buffer=new byte[81920];int n;
                                // The count covers decompressed bytes, so the cap holds even if
                                // the declared length was for compressed data.
                                while((n=await s.ReadAsync(buffer,0,buffer.Length,timeout.Token))>0){if(m.Length+n>max)throw new Exception("업데이트 다운로드 크기가 제한을 넘었어요.");m.Write(buffer,0,n);if(progress!=null)progress(m.Length);}
                                return m.ToArray();
                            }
                        }
                    }
                } catch(OperationCanceledException) { ct.ThrowIfCancellationRequested();throw new TimeoutException("업데이트 다운로드가 90초 안에 완료되지 않았어요. 연결을 확인한 뒤 다시 적용해 주세요."); }
            }
        }
        public static async Task<string> ReadEnvelope(CancellationToken ct) { return Encoding.UTF8.GetString(await Get(ManifestUrl,262144,ct)); }
        public static async Task<string> Prepare(string envelope,CancellationToken ct,Action<long> progress=null,Action<string,int,string> step=null) {
            // The "N" Guid gives each attempt its own folder.
            UpdateManifest m=UpdateCore.Verify(envelope,null);string job=Path.Combine(JobsRoot,Guid.NewGuid().ToString("N"));UpdateCore.NoLinks(job);Directory.CreateDirectory(job);
            // Any failure below deletes the whole job folder, ignores delete errors and rethrows
            // the original exception.
            try {
                // With m.bytes 1,000,000 and n 500,000, v is 32; a step fires only when v changes,
                // and Math.Max avoids dividing by zero when bytes is 0.
                if(step!=null)step("업데이트 다운로드 중",1,"0 / "+m.bytes+" 바이트");int last=-1;var progressStep=new Action<long>(n=>{if(progress!=null)progress(n);int v=(int)(n*65L/Math.Max(1L,m.bytes));if(v!=last){last=v;if(step!=null)step("업데이트 다운로드 중",v,n+" / "+m.bytes+" 바이트");}});byte[] package=await Get(m.url,m.bytes,ct,progressStep);ct.ThrowIfCancellationRequested();
                if(step!=null)step("다운로드 완료 · 파일 검증 중",70,"서명·전체 파일 해시를 확인해요.");
                File.WriteAllBytes(Path.Combine(job,"package.zip"),package);UpdateCore.Write(Path.Combine(job,"update.json"),envelope);
                // The token is checked again after the await, because Task.Run only uses it to
                // skip a worker that has not yet started.
                Action worker=()=>UpdateCore.Extract(Path.Combine(job,"package.zip"),Path.Combine(job,"package"),m);await Task.Run(worker,ct);ct.ThrowIfCancellationRequested();
                if(step!=null)step("모든 파일 검증 완료",80,"업데이트 도우미를 준비해요.");return job;
            } catch { try{if(Directory.Exists(job))Directory.Delete(job,true);}catch{}throw; }
        }
    }
}
