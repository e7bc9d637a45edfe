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

 public interface IWritingService {
  /// <summary>
  /// Candidates returns several alternatives for one draft, while Edit returns a single string.
  /// </summary>
  Task<WritingCandidate[]> Candidates(Draft draft,CancellationToken ct);
  Task<string> Edit(EditRequest request,CancellationToken ct);
 }
}
