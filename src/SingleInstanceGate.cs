/*
 * Keeps one running copy per scope and user. The constructor tries to take a named mutex, and only
 * the copy that gets it may Listen on the matching named pipe. Later launches call Signal to
 * forward their arguments over that pipe. Each message is a four-byte length followed by the JSON
 * of a string array in UTF-8. Dispose stops the listener and releases the mutex.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ThreadsWriter {
 public sealed class SingleInstanceGate : IDisposable {
  private readonly Mutex mutex;
  private readonly string pipeName;
  private readonly CancellationTokenSource stop = new CancellationTokenSource();
  private readonly object sync = new object();
  private NamedPipeServerStream pending;
  private bool disposed;
  public bool IsOwner {get;private set;}
  /// <summary>
  /// The mutex and the pipe share one name built from the scope and the current user's SID, so
  /// different users and scopes never meet. The Local\ prefix confines the mutex to the current
  /// session, and the regex keeps the scope to letters, digits and hyphens.
  /// </summary>
  public SingleInstanceGate(string scope="main"){if(!Regex.IsMatch(scope,"^[a-zA-Z0-9-]{1,80}$"))throw new ArgumentException("Invalid instance scope");string sid=Unix?Environment.UserName:WindowsIdentity.GetCurrent().User.Value;pipeName="Privilia-"+scope+"-"+sid;bool owner;mutex=new Mutex(true,"Local\\"+pipeName,out owner);IsOwner=owner&&!(Unix&&Answers());}
  /// <summary>
  /// Any failure returns false rather than throwing. That includes a body over 8192 bytes and no
  /// listener answering within 5000 ms. A null args is sent as an empty array.
  /// </summary>
  public bool Signal(string[] args){try{byte[] bytes=Encoding.UTF8.GetBytes(Logic.Json.Serialize(args??new string[0]));if(bytes.Length>8192)return false;using(var client=probe??new NamedPipeClientStream(".",pipeName,PipeDirection.Out)){if(probe==null)client.Connect(5000);byte[] n=BitConverter.GetBytes(bytes.Length);client.Write(n,0,n.Length);client.Write(bytes,0,bytes.Length);client.Flush();}return true;}catch{return false;}}
  /// <summary>
  /// Each pass builds a pipe that only the current user can open, with inherited rules removed. The
  /// pass stores it in pending so that Dispose can break a wait that is blocked. A read that takes
  /// longer than 5000 ms is dropped, and its fault is observed. Arrays of more than 8 values are
  /// ignored. Other errors retry after 150 ms, and activate runs on a pool thread.
  /// </summary>
  public void Listen(Action<string[]> activate){if(!IsOwner)throw new InvalidOperationException("Only the primary instance can listen");Task.Run(async()=>{while(!stop.IsCancellationRequested){bool retry=false;try{using(var server=Server()){lock(sync){if(disposed)return;pending=server;}await server.WaitForConnectionAsync(stop.Token).ConfigureAwait(false);var read=ReadPacket(server,stop.Token);if(await Task.WhenAny(read,Task.Delay(5000,stop.Token)).ConfigureAwait(false)!=read){read.ContinueWith(t=>{var ignored=t.Exception;},TaskContinuationOptions.OnlyOnFaulted);continue;}string text=await read.ConfigureAwait(false);var values=Logic.Json.Deserialize<string[]>(text);if(values!=null&&values.Length<=8&&!stop.IsCancellationRequested)activate(values);}}catch(OperationCanceledException){break;}catch(ObjectDisposedException){if(disposed)break;}catch{retry=true;}finally{lock(sync)pending=null;}if(retry&&!stop.IsCancellationRequested)await Task.Delay(150).ConfigureAwait(false);}});}
  /// <summary>
  /// Under Mono on Unix a named mutex is not shared between processes and there are no pipe ACLs or
  /// Windows SIDs: the user name keys the pipe, a listening pipe marks the owner (the connection
  /// that found it carries Signal's packet), and the pipe is made without an ACL.
  /// </summary>
  private static readonly bool Unix=Environment.OSVersion.Platform==PlatformID.Unix;
  private NamedPipeClientStream probe;
  private bool Answers(){var client=new NamedPipeClientStream(".",pipeName,PipeDirection.Out);try{client.Connect(300);probe=client;return true;}catch{client.Dispose();return false;}}
  private NamedPipeServerStream Server(){if(Unix)return new NamedPipeServerStream(pipeName,PipeDirection.In,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,8192,8192);var security=new PipeSecurity();security.SetAccessRuleProtection(true,false);security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,PipeAccessRights.FullControl,AccessControlType.Allow));return new NamedPipeServerStream(pipeName,PipeDirection.In,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,8192,8192,security);}
  /// <summary>
  /// The length is checked before allocating, so a bad header can't ask for a huge buffer.
  /// </summary>
  private static async Task<string> ReadPacket(Stream stream,CancellationToken ct){byte[] head=new byte[4];await ReadExact(stream,head,ct).ConfigureAwait(false);int length=BitConverter.ToInt32(head,0);if(length<2||length>8192)throw new InvalidDataException("Invalid activation packet");byte[] body=new byte[length];await ReadExact(stream,body,ct).ConfigureAwait(false);return Encoding.UTF8.GetString(body);}
  /// <summary>
  /// This loops because ReadAsync may return fewer bytes than asked for. A zero read means the
  /// client closed early.
  /// </summary>
  private static async Task ReadExact(Stream stream,byte[] bytes,CancellationToken ct){int offset=0;while(offset<bytes.Length){int n=await stream.ReadAsync(bytes,offset,bytes.Length-offset,ct).ConfigureAwait(false);if(n==0)throw new EndOfStreamException();offset+=n;}}
  /// <summary>
  /// A second call does nothing. ReleaseMutex runs only when this copy owns the mutex.
  /// </summary>
  public void Dispose(){lock(sync){if(disposed)return;disposed=true;stop.Cancel();if(pending!=null)pending.Dispose();}if(IsOwner)mutex.ReleaseMutex();mutex.Dispose();}
 }
}
