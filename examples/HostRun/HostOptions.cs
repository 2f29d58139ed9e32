/*
 * Turns the host's command line into one set of options: value-taking flags, a settings file,
 * region data files and bare arguments. Parse walks the arguments once; Next takes the argument
 * after a flag, and Pair splits NAME=VALUE text at its first '='. Settings from the file and from
 * the command line share one list in the order they appear. After the walk, a driver class and
 * exactly one of --chip FILE or --no-chip are required. Every problem surfaces as an
 * ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace HostRun
{
    /// <summary>
    /// What the host is asked to do: the driver, its job settings, the socket and the data files.
    /// </summary>
    public class HostOptions
    {
        public const string Usage =
            "usage: HostRun.exe DRIVER_CLASS (--chip FILE | --no-chip) [--appliance FILE] [--settings FILE]\n" +
            "                   [--data REGION=FILE]... [--put CMD] [--empty-socket] [NAME=VALUE]...";

        public string DriverClass { get; set; }

        /// <summary>
        /// State file of the emulated chip; null with NoChip.
        /// </summary>
        public string ChipFile { get; set; }

        /// <summary>
        /// The socket is empty.
        /// </summary>
        public bool NoChip { get; set; }

        /// <summary>
        /// Settings of the appliance stand-in; null for the one shipped beside it.
        /// </summary>
        public string ApplianceFile { get; set; }

        /// <summary>
        /// Job settings by property name, in the order given.
        /// </summary>
        public List<KeyValuePair<string, string>> Settings { get; } = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Data file of each memory region: read from in a write job, written to in a read job.
        /// </summary>
        public Dictionary<string, string> RegionFiles { get; } = new Dictionary<string, string>();

        public string PutCommand { get; set; }

        public bool EmptySocketTest { get; set; }

        public static HostOptions Parse(string[] args)
        {
            var options = new HostOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                switch (arg)
                {
                    case "--chip":
                        options.ChipFile = Next(args, ref i);
                        break;
                    case "--no-chip":
                        options.NoChip = true;
                        break;
                    case "--appliance":
                        options.ApplianceFile = Next(args, ref i);
                        break;
                    case "--settings":
                        // Blank lines and lines whose first non-space character is '#' are
                        // skipped. Each other line is trimmed and must be NAME=VALUE.
                        foreach (string line in File.ReadAllLines(Next(args, ref i)))
                        {
                            if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#"))
                            {
                                options.Settings.Add(Pair(line.Trim()));
                            }
                        }
                        break;
                    case "--data":
                        var region = Pair(Next(args, ref i));
                        // The indexer overwrites, so a region given twice keeps its last file.
                        options.RegionFiles[region.Key] = region.Value;
                        break;
                    case "--put":
                        options.PutCommand = Next(args, ref i);
                        break;
                    case "--empty-socket":
                        options.EmptySocketTest = true;
                        break;
                    default:
                        // Unknown flags are rejected before bare arguments are handled, so no
                        // setting name can begin with "--".
                        if (arg.StartsWith("--"))
                        {
                            throw new ArgumentException("unknown option " + arg);
                        }
                        // Only the first bare argument without '=' becomes the driver class. Later
                        // ones go through Pair and throw, so "Drv A=1 B" sets Drv and A=1, then
                        // fails on "B".
                        if (options.DriverClass == null && !arg.Contains("="))
                        {
                            options.DriverClass = arg;
                        }
                        else
                        {
                            options.Settings.Add(Pair(arg));
                        }
                        break;
                }
            }

            if (options.DriverClass == null)
            {
                throw new ArgumentException("no driver class given");
            }
            // Rejects both the missing case (null, NoChip false: true == true) and the doubled
            // case (a file and NoChip true: false == false).
            if ((options.ChipFile == null) == !options.NoChip)
            {
                throw new ArgumentException("give either --chip FILE or --no-chip");
            }

            return options;
        }

        private static string Next(string[] args, ref int i)
        {
            // The flag is the last argument, so it has no value to take.
            if (i + 1 >= args.Length)
            {
                throw new ArgumentException(args[i] + " needs a value");
            }
            // Advances the loop's own index, so the value is not read again as an argument.
            return args[++i];
        }

        private static KeyValuePair<string, string> Pair(string text)
        {
            int eq = text.IndexOf('=');
            // Rejects text with no '=' (-1) and text with an empty name such as "=x" (0).
            // Splitting at the first '=' keeps later ones in the value: "A=b=c" gives A and "b=c".
            if (eq <= 0)
            {
                throw new ArgumentException("expected NAME=VALUE, got " + text);
            }
            return new KeyValuePair<string, string>(text.Substring(0, eq).Trim(), text.Substring(eq + 1).Trim());
        }
    }
}
