/*
 * Sends crash records kept as JSON files in the shared Sentry crashes folder to Sentry, then
 * deletes them. ProcessSentryCrashLogs returns early when the folder is missing or holds no .json
 * files. Otherwise it starts the SDK with no flags, adds the global scope, and turns each file
 * into an Exception through ParseExceptionFile before capturing it as an event. Every file reached
 * in the loop is deleted, whether it was sent, skipped or failed. Errors from the whole pass are
 * swallowed.
 */
using System;
using System.IO;
using log4net;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.SharedFramework;
using Sentry;
using IxneVia.Client.Launcher;

namespace IxneVia.Client.CrashHandler
{
  public sealed class SentryCrashReporter
  {
    public static void ProcessSentryCrashLogs(ILog logger)
    {
      try
      {
        logger?.Info("reporting native crash to sentry");
        var sentryCrashFolder = HelperCommonConfiguration.SentryCrashesFolder;
        if (!Directory.Exists(sentryCrashFolder))
          return;

        var crashedFilesList = Directory.GetFiles(sentryCrashFolder, "*.json");

        //no crashes to report
        if (crashedFilesList != null && crashedFilesList.Length == 0)
          return;

        // Null args means no flags: the SDK starts with the built-in endpoint; if init fails the
        // records stay for the next run.
        var sentrySdk = SentryUtiliy.CreateSentrySDK(null);
        if (sentrySdk == null)
          return;
        using (var sentryClient = new SentryUtiliy.SentryWrapper(sentrySdk))
        {
          
          sentryClient.AddGlobalScope();
          logger?.Info($"reporting {crashedFilesList?.Length} crashes to sentry");
          // The folder is listed again instead of reusing crashedFilesList, so files that arrived
          // after the first check are sent too, and the logged count can differ from the number
          // sent.
          Directory.GetFiles(sentryCrashFolder, "*.json")
            .ForEach(x =>
            {
              try
              {
                var crashException = ParseExceptionFile(logger, x);
                if (crashException == null)
                  return;
                var sentryEvent = new SentryEvent(crashException);
                // Stores the stack trace read from the file under the "stackTrace" extra, next to
                // the exception itself.
                sentryEvent.SetExtra("stackTrace", crashException.StackTrace);
                // Goes through the static SentrySdk that CreateSentrySDK initialized; the wrapper
                // only keeps the handle that shuts it down on dispose.
                SentrySdk.CaptureEvent(sentryEvent);
              }
              catch (Exception e)
              {
                logger?.Error("fail to report " + x, e);
              }
              finally
              {
                // Runs in finally, so an unparseable or failed record is removed as well and is
                // not retried on the next run.
                FilesHelper.SafeDeleteFile(x, false);
              }
            });
        }

        logger?.Info("reporting native crash to sentry complete");
      }
      catch {}  //suppress any error here, we don't want to fail the user app because of that.
    }

    /// <summary>
    /// Logs a warning and returns null when the file can't be read or its JSON can't be
    /// deserialized into an Exception; the caller then skips the file but still deletes it.
    /// </summary>
    private static Exception ParseExceptionFile(ILog logger, string filePath)
    {
      try
      {
        return CommonUtils.Utils.JsonUtils.Deserialize<Exception>(File.ReadAllText(filePath), false, false);
      }
      catch (Exception e)
      {
        logger?.Warn("Fail to parse exception file " + filePath, e);
        return null;
      }
    }
  }
}
