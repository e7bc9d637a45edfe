/*
 * Exception type carrying only a message, named for a required blog login.
 */
using System;
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace ThreadsWriter {
  public sealed class NaverLoginRequiredException:Exception {public NaverLoginRequiredException(string message):base(message){}}
}
