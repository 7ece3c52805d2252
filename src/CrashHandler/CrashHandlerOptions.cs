/*
 * Holds the crash handler's command-line switches, each optional and bound through CommandLine's
 * Option attributes.
 */
using System;
using CommandLine;

namespace IxneVia.Client.CrashHandler
{
  class CrashHandlerOptions
  {
    private string _userData;

    [Option('g', "gen", Required = false, HelpText = "generate an exception send.", Default = false)]
    public bool GenerateException { get; set; }

    [Option('p', "process", Required = false, HelpText = "process name of generated exception.")]
    public string ProcessName { get; set; }

    [Option('s', "username", Required = false, HelpText = "username for generated exception.")]
    public string Username { get; set; }

    [Option('d', "user-data", Required = false, HelpText = "user data folder.")]
    public string UserData
    {
      get { return _userData; }
      // Drops a single trailing double quote, so `C:\data"` becomes `C:\data`, while `x""` becomes
      // `x"`; other values are stored unchanged.
      set
      {
        if (value.EndsWith("\""))
          _userData = value.Substring(0, value.Length - 1);
        else
          _userData = value;
      }
    }

    [Option('u', "url", Required = false, HelpText = "custom log server url to send logs.")]
    public string CustomLogsServerUrl { get; set; }
  }
}
