/*
 * Delays the start of a program until listed processes have ended, waits an optional number of
 * seconds, and then launches the program with its arguments. Main parses the options into static
 * fields, polls for each wait process in turn, sleeps, and then starts the target; if the options
 * are invalid it beeps and launches nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Text.RegularExpressions;
using System.Threading;

namespace xRun
{
    internal class Program
    {
        /// <summary>
        /// The target program path followed by its arguments, in the order they were given.
        /// </summary>
        private static List<string> ProcessArgs = new List<string>();
        private static int Wait = 0;
        /// <summary>
        /// A comma-separated list of process names or paths to wait for.
        /// </summary>
        private static string WaitProcs = "";

        private static void Main(string[] args)
        {
            if (!ProcessProgramOptions(args))
            {
                SystemSounds.Beep.Play();
                return;
            }

            WaitForProcs();

            if (Wait > 0)
            {
                Thread.Sleep(Wait * 1000);
            }

            RunProcess(ProcessArgs);
        }

        private static bool ProcessProgramOptions(string[] args)
        {
            if (args.Length == 0)
            {
                return false;
            }

            ProcessArgs = new List<string>();
            // Options are recognised anywhere in the argument list, so "-w" and "-wp" can never be
            // passed through to the target program.
            for (int i = 0; i < args.Length; i++)
            {
                // The match ignores case, so "-W" also works, but the unlowered argument is the
                // one stored.
                string arg = args[i].ToLower();
                if (arg == "-w")
                {
                    if (i + 1 < args.Length)
                    {
                        string warg = args[i + 1];
                        if (!int.TryParse(warg, out int wval))
                        {
                            return false; //error invalid arg
                        }
                        Wait = wval;
                        i++;
                    }
                    else
                    {
                        return false; //error missing -w value
                    }
                }
                else if (arg == "-wp")
                {
                    if (i + 1 < args.Length)
                    {
                        WaitProcs = args[i + 1];
                        i++;
                    }
                    else
                    {
                        return false; //error missing -wp value
                    }
                }
                else
                {
                    ProcessArgs.Add(args[i]);
                }
            }
            if (ProcessArgs.Count == 0)
            {
                return false;
            }

            // Without "-wp" the launcher waits for the target itself, so it starts only once any
            // running instance of the target has exited.
            if (string.IsNullOrEmpty(WaitProcs))
            {
                WaitProcs = ProcessArgs[0];
            }

            return ProcessArgs.Count > 0;
        }

        private static void WaitProcessEnds(string processName)
        {
            bool isRunning = true;
            // The last extension is stripped because process names are matched without it, so
            // "app.exe" becomes "app".
            processName = Regex.Replace(processName, @"\.[^.]+$", "");
            while (isRunning)
            {
                Process[] pList = Process.GetProcessesByName(processName);
                isRunning = pList.Length > 0;
                // The loop polls every 500 ms and sleeps once even when no such process exists.
                Thread.Sleep(500);
            }
        }

        private static void WaitForProcs()
        {
            if (string.IsNullOrEmpty(WaitProcs)) { return; }

            foreach (string proc in Regex.Split(WaitProcs, ","))
            {
                // The directory is dropped, so "C:\tools\app.exe" becomes "app.exe".
                string shortproc = Path.GetFileName(proc);
                WaitProcessEnds(shortproc);
            }
        }

        private static void RunProcess(List<string> args)
        {
            string proc = args[0];
            string rest = string.Empty;
            // Arguments after the program are joined with single spaces.
            for (int i = 1; i < args.Count; i++)
            {
                if (!string.IsNullOrEmpty(rest))
                {
                    rest += " ";
                }
                string arg = args[i];
                if (arg.Length == 0 || arg.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0)
                {
                    // Quotes an empty argument or one with spaces or quotes so that it arrives whole:
                    // backslashes before a quote or the closing quote are doubled, and each quote is escaped.
                    arg = "\"" + Regex.Replace(Regex.Replace(arg, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
                }
                rest += arg;
            }
            Process.Start(proc, rest);
        }
    }
}
