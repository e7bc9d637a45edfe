/*
 * Checks and file operations shared by the updater and every store of the program. The signed
 * envelope is {"manifest":"<base64 of the manifest JSON in UTF-8>","signature":"<base64 RSA
 * PKCS#1 v1.5 signature, SHA-256, over those exact bytes>"}, verified against UpdateTrust.PublicKey
 * unless another XML key is given. Files are written through a temporary file beside the target
 * and then moved over it, so readers see either the old or the new content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ThreadsWriter.Updates {
 public static class UpdateCore {
  public static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
  /// <summary>
  /// Returns the manifest only when the signature matches and version, url (on UpdateTrust.Origin),
  /// bytes and sha256 are usable; anything else throws.
  /// </summary>
  public static UpdateManifest Verify(string envelope,string key) {
   byte[] data,signature;
   try{var e=Json.Deserialize<Dictionary<string,string>>(envelope);data=Convert.FromBase64String(e["manifest"]);signature=Convert.FromBase64String(e["signature"]);}
   catch(Exception ex){throw new Exception("업데이트 정보 형식이 올바르지 않아요.",ex);}
   using(RSA rsa=RSA.Create()) {
    rsa.FromXmlString(key??UpdateTrust.PublicKey);
    if(!rsa.VerifyData(data,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new Exception("업데이트 배포자 서명이 올바르지 않아요.");
   }
   var m=Json.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(data));VersionOf(m.version);Uri u;
   if(!Uri.TryCreate(m.url,UriKind.Absolute,out u)||u.GetLeftPart(UriPartial.Authority)!=UpdateTrust.Origin||u.UserInfo!=""||m.bytes<=0||m.sha256==null||m.sha256.Length!=64||m.files==null||m.files.Count==0)
    throw new Exception("업데이트 정보의 내용이 올바르지 않아요.");
   return m;
  }
  /// <summary>Throws on anything System.Version cannot read ("1.76" → 1.76).</summary>
  public static Version VersionOf(string s) { return Version.Parse(s); }
  /// <summary>
  /// Throws if the path or any existing folder above it is a reparse point (symlink, junction).
  /// Parts that do not exist yet are skipped.
  /// </summary>
  public static void NoLinks(string path) {
   for(string p=Path.GetFullPath(path);p!=null;p=Path.GetDirectoryName(p)) {
    FileAttributes a;
    try{a=File.GetAttributes(p);}catch(FileNotFoundException){continue;}catch(DirectoryNotFoundException){continue;}
    if((a&FileAttributes.ReparsePoint)!=0)throw new IOException("링크가 포함된 경로는 사용할 수 없어요: "+p);
   }
  }
  /// <summary>Atomic UTF-8 (no BOM) write.</summary>
  public static void Write(string path,string text) { DiscordFiles.Atomic(path,new UTF8Encoding(false).GetBytes(text)); }
  /// <summary>Puts the finished temporary file in place of dst in one step; tmp is gone afterwards.</summary>
  public static void InstallFile(string tmp,string dst) {
   if(File.Exists(dst))File.Replace(tmp,dst,null,true);else File.Move(tmp,dst);
  }
  /// <summary>Lower-case hex SHA-256 of the file's bytes.</summary>
  public static string Hash(string file) {
   using(var s=File.OpenRead(file))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant();
  }
  /// <summary>
  /// Unpacks the zip (its hash must be m.sha256) into the new folder dir; an entry that would land
  /// outside dir throws. The result must then match m.files exactly.
  /// </summary>
  public static void Extract(string zip,string dir,UpdateManifest m) {
   if(!Hash(zip).Equals(m.sha256,StringComparison.OrdinalIgnoreCase))throw new Exception("업데이트 패키지 해시가 서명된 값과 달라요.");
   string root=Path.GetFullPath(dir);NoLinks(root);if(Directory.Exists(root))throw new IOException("패키지 폴더가 이미 있어요.");Directory.CreateDirectory(root);
   using(ZipArchive a=ZipFile.OpenRead(zip))foreach(ZipArchiveEntry e in a.Entries) {
    string target=Path.GetFullPath(Path.Combine(root,e.FullName.Replace('\\','/')));
    if(!target.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("패키지에 허용되지 않은 경로가 있어요: "+e.FullName);
    if(e.Name==""){Directory.CreateDirectory(target);continue;}
    Directory.CreateDirectory(Path.GetDirectoryName(target));e.ExtractToFile(target,false);
   }
   VerifyFiles(root,m);
  }
  /// <summary>The folder must hold exactly the files of m.files, each with its listed hash.</summary>
  public static void VerifyFiles(string dir,UpdateManifest m) {
   string root=Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);NoLinks(root);
   var found=Directory.GetFiles(root,"*",SearchOption.AllDirectories).ToDictionary(f=>f.Substring(root.Length+1).Replace('\\','/'),StringComparer.OrdinalIgnoreCase);
   if(found.Count!=m.files.Count||m.files.Any(x=>!found.TryGetValue(x.Key.Replace('\\','/'),out string f)||!Hash(f).Equals(x.Value,StringComparison.OrdinalIgnoreCase)))
    throw new Exception("업데이트 파일이 서명된 목록과 일치하지 않아요.");
  }
 }
}
