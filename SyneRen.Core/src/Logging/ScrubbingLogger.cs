using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace SyneRen.Core.Logging;

/// <summary>
/// ILogger decorator that scrubs sensitive tokens from log messages before passing
/// them to the inner logger.
///
/// Scrubbed tokens:
///   1. JWT service tokens    : eyJ...
///   2. Bearer tokens         : Bearer &lt;anything to end of token&gt;
///   3. OTP / 6-digit codes   : six consecutive ASCII digits
///   4. Email addresses       : local@domain.tld
///
/// The inner logger receives only the scrubbed string.
/// </summary>
public sealed class ScrubbingLogger : ILogger
{
    private readonly ILogger _inner;
    private readonly string _categoryName;

    public ScrubbingLogger(ILogger inner, string categoryName)
    {
        _inner = inner;
        _categoryName = categoryName;
    }

    // ── Compiled regex patterns (top-level, 500 ms timeout each) ─────────────

    // JWT: Three Base64url segments separated by dots beginning with eyJ
    private static readonly Regex JwtPattern = new Regex(
        @"eyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]*",
        RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(500));

    // Bearer tokens
    private static readonly Regex BearerPattern = new Regex(
        @"Bearer\s+\S+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(500));

    // Email addresses
    private static readonly Regex EmailPattern = new Regex(
        @"[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}",
        RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(500));

    // 6-digit OTP / numeric codes — digit lookarounds keep sub-strings inside longer
    // numbers from being matched.
    private static readonly Regex OtpPattern = new Regex(
        @"(?<![0-9])\d{6}(?![0-9])",
        RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(500));

    // ── ILogger implementation ────────────────────────────────────────────────

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        => _inner.BeginScope(state);

    public bool IsEnabled(LogLevel logLevel) => _inner.IsEnabled(logLevel);

    public void Log<TState>(
        LogLevel        logLevel,
        EventId         eventId,
        TState          state,
        Exception?      exception,
        Func<TState, Exception?, string> formatter)
    {
        // Checked before calling the formatter so disabled levels cost no formatting or regex
        // work.
        if (!_inner.IsEnabled(logLevel))
            return;

        // Invoke the formatter to get the raw message, then scrub it
        string rawMessage = formatter(state, exception);
        // The scrubbed string replaces the structured state, so inner sinks lose the named
        // template properties.
        string safeMessage = Scrub(rawMessage);

        // Forward to the inner logger with the scrubbed text as the state and a
        // formatter that returns it unchanged.
        _inner.Log(
            logLevel,
            eventId,
            safeMessage,
            exception is null ? null : ScrubException(exception),
            (s, _) => s);
    }

    // ── Scrubbing logic ───────────────────────────────────────────────────────

    public static string Scrub(string message)
    {
        // JWTs are replaced first, so a "Bearer eyJ..." header becomes "Bearer [JWT_REDACTED]",
        // which the Bearer pattern then matches again.
        message = JwtPattern.Replace(message,    "[JWT_REDACTED]");
        // Takes every non-whitespace character after "Bearer", including trailing punctuation such
        // as a comma.
        message = BearerPattern.Replace(message, "Bearer [TOKEN_REDACTED]");
        // Runs before the six-digit rule so digits inside an address are removed along with it.
        message = EmailPattern.Replace(message,  "[EMAIL_REDACTED]");
        // Matches any standalone run of exactly six digits, such as "123456" in "code 123456", but
        // leaves "1234567" intact.
        message = OtpPattern.Replace(message,    "[OTP_REDACTED]");
        return message;
    }

    /// <summary>
    /// If the exception message, or that of an inner exception, contains tokens, create a scrubbed
    /// copy. This is a best-effort step — stack traces are not rewritten.
    /// </summary>
    private static Exception ScrubException(Exception ex)
    {
        // The message and the inner exceptions are scrubbed; the stack trace is passed on
        // unchanged.
        string scrubbedMsg = Scrub(ex.Message);
        var scrubbedInner = ex.InnerException is null ? null : ScrubException(ex.InnerException);
        // An unchanged message and inner chain keep the original exception so its type stays
        // visible to sinks.
        if (scrubbedMsg == ex.Message && scrubbedInner == ex.InnerException)
            return ex;

        // Wrap in a sentinel exception so the inner logger receives the clean message.
        return new ScrubbedException(scrubbedMsg, scrubbedInner, ex.StackTrace);
    }

    /// <summary>Thin wrapper that carries the scrubbed message.</summary>
    private sealed class ScrubbedException : Exception
    {
        private readonly string? _stackTrace;

        /// <summary>
        /// Only the scrubbed inner chain is kept, never the original, so a sink that prints inner
        /// exceptions shows no raw message; the original's stack trace is carried over.
        /// </summary>
        public ScrubbedException(string message, Exception? inner, string? stackTrace)
            : base(message, inner) => _stackTrace = stackTrace;

        public override string? StackTrace => _stackTrace;
    }
}

/// <summary>
/// ILoggerProvider facade that wraps an existing provider and returns
/// <see cref="ScrubbingLogger"/> instances so no log level bypasses scrubbing.
/// </summary>
public sealed class ScrubbingLoggerProvider : ILoggerProvider
{
    private readonly ILoggerProvider _inner;

    /// <summary>
    /// This provider owns the inner provider and disposes it when it is disposed.
    /// </summary>
    public ScrubbingLoggerProvider(ILoggerProvider inner) => _inner = inner;

    public ILogger CreateLogger(string categoryName)
        => new ScrubbingLogger(_inner.CreateLogger(categoryName), categoryName);

    /// <summary>
    /// The inner provider is disposed together with this one.
    /// </summary>
    public void Dispose() => _inner.Dispose();
}
