/*
 * Field bags read and written with UpdateCore.Json: the signed manifest, the request the app hands
 * to UpdaterHelper (job\request.json) and the receipt the helper leaves behind (job\result.json).
 */
using System.Collections.Generic;

namespace ThreadsWriter.Updates {
 public sealed class UpdateManifest {
  public string version="",notes="",url="";
  /// <summary>Exact size of the package zip at url.</summary>
  public long bytes;
  /// <summary>Hex SHA-256 of the package zip.</summary>
  public string sha256="";
  /// <summary>Every file of the package: relative path with '/' separators → hex SHA-256.</summary>
  public Dictionary<string,string> files;
 }
 public sealed class UpdateRequest {
  public string installDir="",oldExeHash="",parentStarted="";
  public int parentPid;
 }
 public sealed class UpdateReceipt {
  /// <summary>"applied" on success; anything else is a failure explained by message.</summary>
  public string status="",version="",message="";
 }
}
