/*
 * Turns a product picture address into checked image bytes and writes them to disk. CheckedUrl
 * gates the first address and every redirect target. DownloadAsync fetches under one time and size
 * budget and hands the bytes to Inspect, which finds the format and size. FileName proposes a
 * Windows-legal name, and SaveAsync writes through a temporary file. ImageSaveLocation keeps the
 * last save folder for the next dialog.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ThreadsWriter {
  /// <summary>
  /// Inspect's result: Extension is .png, .jpg, .gif, .webp or .bmp, Width and Height have passed
  /// Dimensions, and Source is the address after redirects.
  /// </summary>
  public sealed class ProductImage { public byte[] Bytes; public int Width; public int Height; public string Extension=""; public string Source=""; }

  public static class ImageSaveLocation {
    /// <summary>
    /// Null means the default path under local application data is used.
    /// </summary>
    static string overrideFile;
    public static string SettingsFile {
      get {
        return overrideFile ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ThreadsWriter", "image-save-folder.txt");
      }
      set { overrideFile = value; }
    }
    public static string InitialDirectory() {
      try {
        // Files over 16 KB are ignored, and a relative path or a vanished folder falls through to
        // the desktop.
        if (File.Exists(SettingsFile) && new FileInfo(SettingsFile).Length <= 16384) {
          string text = File.ReadAllText(SettingsFile, Encoding.UTF8).Trim();
          if (Path.IsPathRooted(text) && Directory.Exists(text)) return Path.GetFullPath(text);
        }
      } catch (IOException) {} catch (UnauthorizedAccessException) {} catch (ArgumentException) {} catch (System.Security.SecurityException) {}
      // Also reached after any swallowed read, permission or path error.
      return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    }
    /// <summary>
    /// Returns true only when the saved file exists and its folder was written. The text goes to a
    /// uniquely named temporary file and is then swapped in, so a failed write keeps the previous
    /// folder.
    /// </summary>
    public static bool RememberSuccessfulSave(string file) {
      string temp=null;
      try {
        string full=Path.GetFullPath(file);
        if (!File.Exists(full)) return false;
        string folder=Path.GetDirectoryName(full), settings=Path.GetFullPath(SettingsFile);
        Directory.CreateDirectory(Path.GetDirectoryName(settings));
        temp=settings+"."+Guid.NewGuid().ToString("N")+".tmp";
        File.WriteAllText(temp, folder, new UTF8Encoding(false));
        // File.Replace needs an existing target, so the first save moves instead.
        if (File.Exists(settings)) File.Replace(temp, settings, null);
        else File.Move(temp, settings);
        return true;
      } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; } catch (ArgumentException) { return false; } catch (System.Security.SecurityException) { return false; }
      finally { try { if (temp!=null && File.Exists(temp)) File.Delete(temp); } catch {} }
    }
  }

  public static class ProductImages {
    /// <summary>
    /// 20 × 1024 × 1024 bytes, enforced on the declared length, the streamed body and Inspect.
    /// </summary>
    public const int MaxBytes=20971520;
    public static string CheckedUrl(string value) {
      // An empty result from Logic.ImageUrl means the address was not accepted, and the download
      // stops with a user-facing message.
      string url=Logic.ImageUrl(value);
      if (url=="") throw new Exception("확인된 상품 이미지 주소가 없어요. 상품정보를 먼저 불러와 주세요.");
      return url;
    }
    /// <summary>
    /// Compares against each character's low byte, and returns false instead of reading past a
    /// short array.
    /// </summary>
    static bool At(byte[] data, int offset, string marker) {
      if (data.Length < offset+marker.Length) return false;
      for (int i=0;i<marker.Length;i++) if (data[offset+i] != (byte)marker[i]) return false;
      return true;
    }
    /// <summary>
    /// Little-endian: bytes 10 00 00 00 give 16.
    /// </summary>
    static uint UInt32(byte[] b, int offset) { return b[offset] | ((uint)b[offset+1]<<8) | ((uint)b[offset+2]<<16) | ((uint)b[offset+3]<<24); }
    /// <summary>
    /// Either side may be at most 30000 and the area at most 80,000,000 pixels. For example, 10000
    /// by 9000 gives 90,000,000 and is refused although both sides are in range.
    /// </summary>
    static void Dimensions(int width, int height) {
      if (width<=0 || height<=0 || width>30000 || height>30000 || (long)width*height>80000000L) throw new Exception("이미지 크기를 확인할 수 없거나 너무 커서 저장하지 않았어요.");
    }
    public static ProductImage Inspect(byte[] bytes, string source) {
      // Sixteen bytes cover the fixed offsets tested below. The WebP branches that read further
      // check the length themselves.
      if (bytes==null || bytes.Length<16 || bytes.Length>MaxBytes) throw new Exception("이미지 파일이 비어 있거나 20MB 제한을 넘었어요.");
      ProductImage image=new ProductImage{Bytes=bytes, Source=source};
      if (bytes[0]==0x89 && At(bytes,1,"PNG\r\n\x1a\n")) image.Extension=".png";
      else if (bytes[0]==0xff && bytes[1]==0xd8 && bytes[2]==0xff) image.Extension=".jpg";
      else if (At(bytes,0,"GIF87a") || At(bytes,0,"GIF89a")) image.Extension=".gif";
      else if (At(bytes,0,"RIFF") && At(bytes,8,"WEBP")) {
        // The size at offset 4 plus 8 must equal the whole length, so a truncated body fails here.
        // The sum is 64-bit and cannot wrap.
        if (UInt32(bytes,4)+8UL != (uint)bytes.Length) throw new Exception("WebP 이미지 파일이 완전하지 않아 저장하지 않았어요.");
        image.Extension=".webp";
        // WebP is not decoded, and its size comes from header fields. In this form each side is
        // stored minus one in 24 bits, so FF 00 00 gives 256. The next two forms pack 14-bit
        // fields.
        if (At(bytes,12,"VP8X") && bytes.Length>=30) { image.Width=1+bytes[24]+(bytes[25]<<8)+(bytes[26]<<16); image.Height=1+bytes[27]+(bytes[28]<<8)+(bytes[29]<<16); }
        else if (At(bytes,12,"VP8L") && bytes.Length>=25 && bytes[20]==0x2f) { image.Width=1+bytes[21]+((bytes[22]&0x3f)<<8); image.Height=1+(bytes[22]>>6)+(bytes[23]<<2)+((bytes[24]&0x0f)<<10); }
        else if (At(bytes,12,"VP8 ") && bytes.Length>=30 && bytes[23]==0x9d && bytes[24]==1 && bytes[25]==0x2a) { image.Width=(bytes[26]|(bytes[27]<<8))&16383; image.Height=(bytes[28]|(bytes[29]<<8))&16383; }
        else throw new Exception("WebP 이미지 형식을 확인하지 못해 저장하지 않았어요.");
        // WebP returns here and skips the System.Drawing decode below.
        Dimensions(image.Width,image.Height); return image;
      }
      else if (bytes[0]==0x42 && bytes[1]==0x4d) image.Extension=".bmp";
      else throw new Exception("PNG·JPG·GIF·WebP·BMP 이미지가 아닌 응답이라 저장하지 않았어요.");
      // Other formats get their size from a real, validating decode, and FromStream reports
      // unreadable data as ArgumentException.
      try {
        using (MemoryStream stream=new MemoryStream(bytes))
        using (Image decoded=Image.FromStream(stream,false,true)) { Dimensions(decoded.Width,decoded.Height); image.Width=decoded.Width; image.Height=decoded.Height; }
      } catch (ArgumentException) { throw new Exception("이미지가 손상되었거나 이미지 파일이 아니어서 저장하지 않았어요."); }
      return image;
    }
    public static async Task<ProductImage> DownloadAsync(string value, CancellationToken ct) {
      // Automatic redirects are off so that CheckedUrl can check each hop.
      using (HttpClientHandler handler=new HttpClientHandler()) { handler.AllowAutoRedirect=false; handler.UseCookies=false; handler.AutomaticDecompression=DecompressionMethods.GZip|DecompressionMethods.Deflate; return await DownloadAsync(value, OutsideHosts.Wrap(handler), ct); }
    }
    public static async Task<ProductImage> DownloadAsync(string value, HttpMessageHandler handler, CancellationToken ct) {
      string current=CheckedUrl(value);
      // disposeHandler is false, so the client does not dispose the caller's handler.
      using (CancellationTokenSource linked=CancellationTokenSource.CreateLinkedTokenSource(ct)) using (HttpClient client=new HttpClient(handler, false)) {
        // One 30-second budget spans all hops and the body. HttpClient's own timeout is disabled,
        // leaving only the linked token.
        linked.CancelAfter(TimeSpan.FromSeconds(30)); client.Timeout=Timeout.InfiniteTimeSpan;
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 ThreadsWriter/1.6");
        client.DefaultRequestHeaders.Accept.ParseAdd("image/png,image/jpeg,image/webp,image/gif,image/bmp");
        try {
          // Five requests in total, so at most four redirects can still lead to an image.
          for (int redirects=0; redirects<5; redirects++) {
            current=CheckedUrl(current);
            using (HttpResponseMessage response=await client.GetAsync(current, HttpCompletionOption.ResponseHeadersRead, linked.Token)) {
              if ((int)response.StatusCode>=300 && (int)response.StatusCode<400) {
                if (response.Headers.Location==null) throw new Exception("이미지 이동 주소를 확인하지 못했어요.");
                current=CheckedUrl(new Uri(new Uri(current), response.Headers.Location).AbsoluteUri); continue;
              }
              if (!response.IsSuccessStatusCode) throw new Exception("이미지를 내려받지 못했어요 (HTTP "+(int)response.StatusCode+"). 이미지 열기로 주소를 확인해 주세요.");
              long? declared=response.Content.Headers.ContentLength; if (declared>MaxBytes && declared!=null) throw new Exception("이미지가 20MB 제한을 넘어 저장하지 않았어요.");
              string type=response.Content.Headers.ContentType==null ? "" : response.Content.Headers.ContentType.MediaType;
              // A missing type or application/octet-stream passes, and Inspect's byte checks then
              // decide.
              if (type!="" && !type.StartsWith("image/",StringComparison.OrdinalIgnoreCase) && type!="application/octet-stream") throw new Exception("이미지 대신 다른 페이지가 반환되어 저장하지 않았어요.");
              using (Stream input=await response.Content.ReadAsStreamAsync())
              using (MemoryStream output=new MemoryStream()) {
                byte[] buffer=new byte[8192]; int read;
                while ((read=await input.ReadAsync(buffer,0,buffer.Length,linked.Token))>0) {
                  // The check runs before writing, so the buffer never exceeds MaxBytes even when
                  // the declared length was absent.
                  if (output.Length+read>MaxBytes) throw new Exception("이미지가 20MB 제한을 넘어 저장하지 않았어요.");
                  output.Write(buffer,0,read);
                }
                linked.Token.ThrowIfCancellationRequested();
                return Inspect(output.ToArray(), current);
              }
            }
          }
          throw new Exception("이미지 주소 이동이 너무 많아 저장하지 않았어요.");
        } catch (OperationCanceledException) {
          if (ct.IsCancellationRequested) throw;
          throw new Exception("이미지 내려받기가 30초 안에 끝나지 않았어요. 다시 시도해 주세요.");
        }
      }
    }
    public static string FileName(string product, string extension) {
      // Control characters and characters forbidden in Windows file names become underscores, and
      // edge spaces and dots are trimmed.
      string name=Regex.Replace(product ?? "", "[\\x00-\\x1f\\\\/:*?\\\"<>|]", "_").Trim(' ','.');
      // The text is trimmed again because the cut can expose a trailing space or dot.
      if (name.Length>70) name=name.Substring(0,70).Trim(' ','.');
      if (name=="") name="상품";
      // Device names get a prefix, so CON becomes _CON_이미지 plus the extension.
      if (Regex.IsMatch(name,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)",RegexOptions.IgnoreCase)) name="_"+name;
      return name+"_이미지"+extension;
    }
    public static async Task SaveAsync(ProductImage image, string path, CancellationToken ct) {
      string extension=Path.GetExtension(path);
      // The extension must match the detected format, and .jpeg is also allowed for JPEG.
      if (!extension.Equals(image.Extension,StringComparison.OrdinalIgnoreCase) && !(image.Extension==".jpg" && extension.Equals(".jpeg",StringComparison.OrdinalIgnoreCase))) throw new Exception("확인된 이미지 형식인 " + image.Extension + " 확장자로 저장해 주세요.");
      // CreateNew fails rather than overwrite if the .part name already exists.
      string full=Path.GetFullPath(path), temp=full+"."+Guid.NewGuid().ToString("N")+".part";
      try {
        using (FileStream stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,8192,true)) {
          await stream.WriteAsync(image.Bytes,0,image.Bytes.Length,ct); await stream.FlushAsync(ct);
        }
        // A cancel here leaves the existing file untouched. The finally block removes the .part
        // file on every path.
        ct.ThrowIfCancellationRequested();
        if (File.Exists(full)) File.Replace(temp,full,null); else File.Move(temp,full);
      } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
  }
}
