/*
 * Writes messages to the console and, once OpenLogFile has succeeded, also to a log file. It
 * brackets long operations with start and finish messages that repeat the operation's text, and it
 * holds the program's shared configuration and command line. LoadConfigFile either replaces the
 * loaded settings or adds to them.
 */
using System;

using System.IO;

namespace ConsLib {

// Console and log reporting for the program, and its configuration and command line.

public static class Cns {

    public enum CmdLnHelpOption { ReportSyntaxOnly };

    public static string emptyStr         = "";
    public static string ArgTitleStr      = "  Arguments:\r\n";
    public static string ArgSyntaxHelpTxt = "  Separate arguments with spaces; quote an argument that holds spaces.\r\n";

    /// <summary>
    /// Printed line by line by CommandLine.ParseArgs when it sees a help flag, so it must be set
    /// before parsing.
    /// </summary>
    public static string[] CmdLnHelp = null;
    public static CommandLine cmdLn = null;
    public static Config config = null;
    /// <summary>
    /// True from StartWaitingForOperation until one of the two stop methods runs.
    /// </summary>
    public static bool waiting = false;

    static StreamWriter logFile = null;
    /// <summary>
    /// Saved by StartWaitingForOperation so that the stop methods can repeat it.
    /// </summary>
    static string operation = null;

    /// <summary>
    /// Resets only the log and the waiting flag; config, cmdLn and operation keep their values.
    /// </summary>
    public static void InitializeCns ()
    {   logFile = null;
        waiting = false;
    }

    // Closes the log file; console reporting goes on.
    public static void CloseCns ()
    {   if (logFile != null)
        {   logFile.Close ();
            logFile = null;
        }
    }

    /// <summary>
    /// Returns 78 dashes and a CRLF; Console.WriteLine adds one more line break after it.
    /// </summary>
    public static string singleLine ()
    {   return  new String ('-', 78) + "\r\n";
    }

    public static void ShowBanner (string name, string version, bool toConsole, bool toLog)
    {   ReportSelectively (singleLine () + name + "\r\n " + version + "\r\n" + singleLine (), toConsole, toLog);
    }

    public static void Report (string text)
    {   ReportSelectively (text, true, true);
    }

    public static void ReportError (string text)
    {   ReportSelectively ("ERROR: " + text, true, true);
    }

    public static void ReportException (string what, string message)
    {   ReportError (what + "\r\n    Reason: " + message);
    }

    /// <summary>
    /// Each log write is flushed at once, so the file holds every message written before the
    /// program stops.
    /// </summary>
    public static void ReportSelectively (string text, bool toConsole, bool toLog)
    {   if (toConsole)
            Console.WriteLine (text);

        if (toLog  &&  logFile != null)
        {   logFile.WriteLine (text);
            logFile.Flush ();
        }
    }

    public static void StartWaitingForOperation (string text)
    {   operation = text;
        waiting = true;
        // For example, "Loading" prints "Loading ..." and a later success with null text prints
        // "Loading ... done".
        Report (text + " ...");
    }

    public static void StopWaitingOperationSucceeded (string text)
    {   waiting = false;
        Report (operation + " ... " + (text ?? "done"));
    }

    public static void stopWaitingOperationFailed ()
    {   waiting = false;
        Report (operation + " ... failed");
    }

    /// <summary>
    /// The folder and name are joined with no separator added, so the folder must end with one. A
    /// failed open leaves logFile as it was.
    /// </summary>
    public static bool OpenLogFile (string folder, string name)
    {   try
        {   logFile = new StreamWriter (folder + name);
        }
        catch (Exception e)
        {   ReportException ("Could not open the log file " + folder + name, e.Message);
            return  false;
        }

        return  true;
    }

    // With append false the settings read replace any loaded before; with true they are added.
    public static bool LoadConfigFile (string fSpec, bool append)
    {   if (!append  ||  config == null)
            config = new Config ();

        // With append false the old settings are already replaced here, so a failed read does not
        // restore them.
        try
        {   using (FileStream stream = new FileStream (fSpec, FileMode.Open, FileAccess.Read))
                config.Load (stream);
        }
        catch (Exception e)
        {   ReportException ("Could not read the configuration file " + fSpec, e.Message);
            return  false;
        }

        return  true;
    }
}
}
