/*
 * CommandLineArg holds one argument's text and the handler that consumes it. CommandLine maps each
 * argument, by position, onto slots set up by DefineSimpleArg. Each index must be defined before
 * ParseArgs runs.
 */
using System;

using System.Collections.Generic;

namespace ConsLib {

public class CommandLineArg {

    /// <summary>
    /// The handler gets the slot with argContent already set; returning false stops parsing.
    /// </summary>
    public delegate bool cmdLineArgFunc (CommandLineArg argObj);

    /// <summary>
    /// Overwritten by each argument sent to this slot.
    /// </summary>
    public string argContent = null;

    public bool repeatable;
    public cmdLineArgFunc handler;
}

// Parses the command line: a help flag shows Cns.CmdLnHelp; every other argument goes, in turn, to
// the simple arguments defined by index, a repeatable one taking all that follow.

public class CommandLine {

    CommandLineArg[] simpleArgs;

    public CommandLine (int switchArgCount, int simpleArgCount, Cns.CmdLnHelpOption helpOption)
    {   simpleArgs = new CommandLineArg[simpleArgCount];
    }

    public void DefineSimpleArg (bool required, bool repeatable, int index, string name, CommandLineArg.cmdLineArgFunc handler)
    {   simpleArgs[index] = new CommandLineArg ();
        simpleArgs[index].repeatable = repeatable;
        simpleArgs[index].handler = handler;
    }

    public bool ParseArgs (ref string[] args)
    {   List<string> helpFlags = new List<string> { "/?", "-?", "/h", "-h" };
        int next = 0;

        // Arguments are handled in order, so with "a -h" the handler for a runs before the help is
        // shown.
        foreach (string arg in args)
        {   if (helpFlags.Contains (arg.ToLower ()))
            {   foreach (string line in Cns.CmdLnHelp)
                    Console.WriteLine (line);
                return  false;
            }

            if (next >= simpleArgs.Length)
            {   Cns.ReportError ("Too many arguments: " + arg);
                return  false;
            }

            simpleArgs[next].argContent = arg;
            if (!simpleArgs[next].handler (simpleArgs[next]))
                return  false;

            // A repeatable slot keeps next unchanged. With slots [in, files repeatable], the
            // arguments "a b c" send a to in and both b and c to files.
            if (!simpleArgs[next].repeatable)
                next++;
        }

        return  true;
    }
}
}
