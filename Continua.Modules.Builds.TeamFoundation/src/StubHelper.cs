/*
 * Parses command-line switches into fields, loads a version-specific client assembly from the
 * application directory, and drives it through connect, validate and then an optional change check
 * or source get. ParseArguments must run first because LoadClient and every client call read the
 * fields it fills. Argument errors surface as TFSClientException. The action switch decides
 * whether a check, a get or neither follows validation.
 */
using System;
using System.IO;
using System.Reflection;
using Continua.TFS.Common;

namespace Continua.Modules.Builds.TeamFoundation
{
  internal class StubHelper
  {
    private string _server;
    private string _username;
    private string _password;

    private string _repositoryPath;
    private string _relativeFolder;
    private string _relativeFolderUnderBranch;
    private bool _doGet;
    private bool _doCheck;
    private string _workingDirectory;

    private string _tfsVersion;

    private bool _useBasicAuth;
    private string _branch;
    private bool _includeBranchPath;
    private bool _includeRelativeFolder;
    private bool _includeRelativeFolderUnderBranch;
    private bool _excludeBranchChanges;
    /// <summary>
    /// Stays -1 when no revision switch is given; passed unchanged to both the check and the get.
    /// </summary>
    private int _revision = -1;

    /// <summary>
    /// Builds the file name from the version, e.g. "2015" gives Continua.TFS.2015.dll in the
    /// application base directory, and returns an instance of the first public concrete type
    /// implementing ITFSClient, matched by full name ignoring case, or null if none;
    /// Activator.CreateInstance needs that type to have a public parameterless constructor.
    /// </summary>
    private static ITFSClient LoadClient(string tfsVersion)
    {
      var file = string.Format("Continua.TFS.{0}.dll", tfsVersion);
      var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
      var dll = Assembly.LoadFrom(path);

      foreach (Type type in dll.GetTypes())
      {
        if (type.IsPublic && !type.IsAbstract)
        {
          Type typeInterface = type.GetInterface("Continua.TFS.Common.ITFSClient", true);

          if (typeInterface != null)
          {
            return (ITFSClient)Activator.CreateInstance(type);
          }
        }
      }

      return null;
    }

    public void PerformOperation(string[] args)
    {
      ParseArguments(args);

      // A null client skips all work yet still ends with exit code 0.
      var client = LoadClient(_tfsVersion);
      if (client != null)
      {
        client.Connect(_server, _username, _password, _useBasicAuth);

        client.Validate(_repositoryPath, _relativeFolder);

        // The check result only decides whether the no-changes message is logged; it never stops a
        // get, though the action switch cannot set both flags.
        if (_doCheck && !client.CheckForChanges(_revision, _repositoryPath, _relativeFolder, _branch, _relativeFolderUnderBranch))
        {
          Utils.LogMessage(MessageType.Info, "No changes were detected.");
        }

        if (_doGet)
        {
          client.GetSource(_workingDirectory, _revision, _repositoryPath, _relativeFolder, _includeRelativeFolder, _branch, _relativeFolderUnderBranch, _includeBranchPath, _includeRelativeFolderUnderBranch, _excludeBranchChanges);
        }
      }

      Environment.ExitCode = 0;
    }

    private void ParseArguments(string[] args)
    {
      try
      {
        int i = 0;

        // Switches are read as name/value pairs; stopping one short of the end guarantees a value
        // exists, so a trailing lone switch is ignored. Example: [-s, host, stray, --action, get]
        // sets server, skips stray, then sets action.
        while (i < args.Length - 1)
        {
          string arg = args[i++];

          if (!string.IsNullOrWhiteSpace(arg) &&
              arg.StartsWith("-"))
          {
            // Both "-" and "--" prefixes are accepted and names are lower-cased, so -Server and
            // --server match the same case.
            int argNamePrefixLength = arg.StartsWith("--") ? 2 : 1;

            var argName = arg.Substring(argNamePrefixLength).ToLower();
            var argValue = args[i++];

            SetProperty(argName, argValue);
          }
        }

      }
      catch (Exception ex)
      {
        // Failures from SetProperty, including bad number or boolean values, are rewrapped so the
        // caller always sees a TFSClientException.
        throw new TFSClientException("Error : Invalid Arguments. Only arguments set by the Continua CI are accepted: " + ex.Message);
      }

      // Required switches are checked after every pair is read, so their order on the command line
      // does not matter.
      if (string.IsNullOrWhiteSpace(_server))
      {
        throw new TFSClientException("Error : Invalid Arguments. Missing --server argument.");
      }

      if (string.IsNullOrWhiteSpace(_repositoryPath))
      {
        throw new TFSClientException("Error : Invalid Arguments. Missing --repositoryPath argument.");
      }

      if (string.IsNullOrWhiteSpace(_tfsVersion))
      {
        throw new TFSClientException("Error : Invalid Arguments. Missing --tfsVersion argument.");
      }

      // A working directory is needed only for the get action.
      if (_doGet && string.IsNullOrWhiteSpace(_workingDirectory))
      {
        throw new TFSClientException("Error : Invalid Arguments. Missing --workingDirectory argument.");
      }
    }

    private void SetProperty(string name, string value)
    {
      // Unknown names are ignored silently and a repeated switch overwrites the earlier value.
      // Every switch except the three include options has a short alias.
      switch (name)
      {
        case "s":
        case "server":
          _server = Utils.StripQuotes(value).Trim();
          break;

        case "rp":
        case "repositorypath":
          _repositoryPath = Utils.StripQuotes(value).Trim();
          break;

        case "rf":
        case "relativefolder":
          _relativeFolder = Utils.StripQuotes(value).Trim();
          break;

        case "rfub":
        case "relativefolderunderbranch":
          _relativeFolderUnderBranch = Utils.StripQuotes(value).Trim();
          break;

        case "r":
        case "revision":
          // The revision value is not quote-stripped, so a quoted number fails to parse.
          if (!int.TryParse(value, out _revision))
          {
            throw new Exception(string.Format("Invalid argument {0}: {1}", name, value));
          }
          break;

        case "ba":
        case "usebasicauth":
          if (!bool.TryParse(value, out _useBasicAuth))
          {
            throw new Exception(string.Format("Invalid argument {0}: {1}", name, value));
          }
          break;

        case "v":
        case "tfsversion":
          _tfsVersion = Utils.StripQuotes(value).Trim();
          break;

        case "a":
        case "action":
          {
            // Any action other than check or get clears both flags, leaving only connect and
            // validate.
            var action = Utils.StripQuotes(value).Trim().ToLower();

            _doCheck = action == "check";
            _doGet = action == "get";
          }
          break;

        case "w":
        case "workingdirectory":
          _workingDirectory = Utils.StripQuotes(value).Trim();
          break;

        case "includebranchpath":
          if (!bool.TryParse(value, out _includeBranchPath))
          {
            throw new TFSClientException(string.Format("Invalid argument {0}: {1}", name, value));
          }
          break;

        case "includerelativefolder":
          if (!bool.TryParse(value, out _includeRelativeFolder))
          {
            throw new TFSClientException(string.Format("Invalid argument {0}: {1}", name, value));
          }
          break;

        case "includerelativefolderunderbranch":
          if (!bool.TryParse(value, out _includeRelativeFolderUnderBranch))
          {
            throw new TFSClientException(string.Format("Invalid argument {0}: {1}", name, value));
          }
          break;

        case "u":
        case "username":
          _username = Utils.StripQuotes(value).Trim();
          break;

        case "p":
        case "password":
          _password = Utils.StripQuotes(value).Trim();
          break;

        case "b":
        case "branch":
          _branch = Utils.StripQuotes(value).Trim();
          break;

        case "x":
        case "excludebranchchanges":
          if (!bool.TryParse(value, out _excludeBranchChanges))
          {
            throw new TFSClientException(string.Format("Invalid argument {0}: {1}", name, value));
          }
          break;
      }
    }
  }
}
