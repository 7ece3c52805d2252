/*
 * Starts the Sentry SDK from command-line style flags and wraps the handle it returns, so callers
 * can add a global scope, capture exceptions and shut the SDK down by disposing. CreateSentrySDK
 * returns null when the disable flag is given or Init throws. The DSN comes from a
 * --sentry-url=value argument, or from the built-in endpoint when there is none. Before each event
 * goes out, BeforeSend fills in user details from the current session and refreshes a temp copy of
 * the log, the file that AddGlobalScope attaches. Most errors are caught and ignored.
 */
using System;
using System.IO;
using System.Linq;
using IxneVia.Client.CommonUtils;
using Sentry;
using Sentry.Extensibility;
using Sentry.Protocol;
using IxneVia.Client.CommonUtils.SharedFramework;
using IxneVia.Client.CommonUtils.Logging;

namespace IxneVia.Client.Launcher
{
  class SentryUtiliy
  {
    #region consts

    const string kDisableSentryFlag = "--disable-sentry-report";
    const string kEnableSentryDebugFlag = "--enable-sentry-debug";
    const string kSentryUrlFlag = "--sentry-url";
    const string kSentryEndPoint = "https://SENTRY_PUBLIC_KEY_PLACEHOLDER@client-errors.example/1";

    #endregion
    /// <summary>
    /// The disable flag wins over the debug flag. Disposing the returned wrapper closes the SDK,
    /// and ShutdownTimeout limits that flush to ten seconds.
    /// </summary>
    internal static SentryWrapper CreateSentrySDK(string[] args)
    {
      bool debug = HasFlag(args, kEnableSentryDebugFlag);
      if (HasFlag(args, kDisableSentryFlag))
        return null;

      try
      {
        return new SentryWrapper(SentrySdk.Init(o => {
          o.Dsn = GetFlagValue(args, kSentryUrlFlag, kSentryEndPoint);
          o.Debug = debug;
          // A rate of 1.0 samples every transaction.
          o.TracesSampleRate = 1.0;
          o.DiagnosticLogger = debug ? new SentryLogger() : null;
          o.Release = "0.304.0.11";
          o.ShutdownTimeout = TimeSpan.FromSeconds(10);
          o.AutoSessionTracking = false;
          o.BeforeSend = sentryEvent =>
          {
            try
            {
              // Keeps a user already set on the event and only creates one with MuidHelper.MUID as
              // Id. Username and Channel are overwritten on every event: with no current session
              // they become null and "".
              sentryEvent.User = sentryEvent.User ?? new User { Id = MuidHelper.MUID };
              
              sentryEvent.User.Username = ClientIxneviaInfo.CurrentSession?.LastKnownUsername;
              sentryEvent.User.Other["Channel"] = ((IxneviaInfoBase)ClientIxneviaInfo.CurrentSession)?.Channel ?? "";
              // Refreshes the temp copy, so the file attached by path in AddGlobalScope holds the
              // current log when this event is sent.
              CopyLogFile();
            }
            catch { }
            // Returned even when enrichment throws, so a failed session lookup or log copy does
            // not drop the event.
            return sentryEvent;
          };
        }));
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Holds the handle from SentrySdk.Init. Its methods call the static SentrySdk and do nothing
    /// when it was built with a null handle.
    /// </summary>
    internal class SentryWrapper : IDisposable
    {
      private readonly IDisposable _sentryObj;

      public SentryWrapper(IDisposable sentryObj)
      {
        _sentryObj = sentryObj;
      }

      public void AddGlobalScope()
      {
        if (_sentryObj == null)
          return;
        try
        {
          SentrySdk.ConfigureScope(
            (Scope scope) =>
            {
              try
              {
                // Sets only the Id here; BeforeSend adds Username and Channel on each event.
                scope.User = new User { Id = MuidHelper.MUID };

                // Attached only once logging is ready, because TempLogFile is built from
                // LogHelper.LogFileLocation.
                if (LogHelper.LoggerReady)
                  scope.AddAttachment(TempLogFile);
              }
              catch { }
            });
        }
        catch { }
      }

      public void Dispose()
      {
        _sentryObj?.Dispose();
      }

      public void CaptureException(Exception ex)
      {
        if (_sentryObj == null)
          return;
        try
        {
          SentrySdk.CaptureException(ex);
        }
        catch { }
      }
    }

    #region utils

    /// <summary>
    /// Maps the live log into the temp folder under the same file name, so `logs\client.log`
    /// becomes `&lt;TempFolder&gt;\client.log`.
    /// </summary>
    static string TempLogFile => Path.Combine(HelperCommonConfiguration.TempFolder, Path.GetFileName(LogHelper.LogFileLocation));

    static void CopyLogFile()
    {
      try
      {
        // Overwrites the copy left by an earlier event or run; an empty file stands in only when
        // the copy fails.
        File.Copy(LogHelper.LogFileLocation, TempLogFile, true);
      }
      catch { File.WriteAllText(TempLogFile, ""); }
    }

    static bool HasFlag(string[] args, string flag)
    {
      if (args == null)
        return false;
      // Needs the whole argument to match, ignoring case, so `--DISABLE-SENTRY-REPORT` counts but
      // `--disable-sentry-report=1` does not.
      return args.FirstOrDefault(x => x.Equals(flag, StringComparison.InvariantCultureIgnoreCase)) != null;
    }

    static string GetFlagValue(string[] args, string flag, string defaultValue = null)
    {
      try
      {
        if (args == null)
          return defaultValue;
        string[] flagValue = args.FirstOrDefault(x => x.Contains(flag))?.Split('=');
        if (flagValue == null || flagValue.Length < 2)
          return defaultValue;
        return flagValue[1];
      }
      catch
      {
        return defaultValue;
      }
    }
    #endregion

    /// <summary>
    /// Passes Sentry's diagnostic messages to the app logger "[Sentry]". IsEnabled accepts every
    /// level, so nothing is filtered here, and messages that arrive before that logger exists are
    /// dropped.
    /// </summary>
    private class SentryLogger : IDiagnosticLogger
    {
      private ILogger _logger;
      private bool _init;

      public bool IsEnabled(SentryLevel level)
      {
        return true;
      }

      public void Log(SentryLevel logLevel, string message, Exception exception = null, params object[] args)
      {
        InitLogger();
        switch (logLevel)
        {
          case SentryLevel.Debug:
          case SentryLevel.Info:
            _logger?.LogInfo(message, args);
            if (exception != null)
              _logger?.LogInfoEx("exception",exception);
            break;
          case SentryLevel.Warning:
            _logger?.LogWarning(message, args);
            if (exception != null)
              _logger?.LogWarningEx("exception", exception);
            break;
          case SentryLevel.Error:
            _logger?.LogError(message, args);
            if (exception != null)
              _logger?.LogErrorEx("exception", exception);
            break;
          case SentryLevel.Fatal:
            _logger?.LogCritical(message, args);
            if (exception != null)
              _logger?.LogCriticalEx("exception", exception);
            break;
        }
      }

      /// <summary>
      /// Retries on each Log call until LogHelper reports ready, then tries GetLogger once. _init
      /// is set even if that call throws, which leaves _logger null for good.
      /// </summary>
      private void InitLogger()
      {
        if (_init)
          return;
        if (!LogHelper.LoggerReady)
          return;
        try
        {
          _logger = LogHelper.GetLogger("[Sentry]");
        }
        catch { }
        finally { _init = true; }
      }
    }
  }
}
