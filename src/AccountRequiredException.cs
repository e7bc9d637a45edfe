/*
 * Exception type carrying only a message, thrown when the AI account is not ready to write.
 */
using System;

namespace ThreadsWriter {
  public sealed class AccountRequiredException:Exception {public AccountRequiredException(string message):base(message){}}
}
