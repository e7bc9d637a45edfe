/*
 * Declares the account states and the contract for the service that generates and edits post text.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ThreadsWriter {
 public enum AccountKind { Missing, SignedOut, ChatGPT, ApiKey, Error }
 /// <summary>
 /// Result of an account check. Only a ChatGPT login is ready to write; an API key login is not.
 /// Executable stays "" when no AI command-line tool was found.
 /// </summary>
 public sealed class AccountStatus {
  public AccountKind Kind { get; set; }
  public string Message { get; set; } = "";
  public string Executable { get; set; } = "";
  public bool Ready => Kind == AccountKind.ChatGPT;
 }
 /// <summary>Exit code and captured standard output and error of one finished command.</summary>
 public sealed class CommandResult {
  public int ExitCode { get; set; }
  public string Output { get; set; } = "";
  public string Error { get; set; } = "";
 }

 public interface IWritingService {
  /// <summary>
  /// Candidates returns several alternatives for one draft, while Edit returns a single string.
  /// </summary>
  Task<WritingCandidate[]> Candidates(Draft draft,CancellationToken ct);
  Task<string> Edit(EditRequest request,CancellationToken ct);
 }
}
