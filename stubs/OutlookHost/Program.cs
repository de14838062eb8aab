// The start: stands in for Outlook starting with a profile and loading the add-in; reads commands one per line.
using System;
using System.IO;

namespace OutlookHost
{
    public static class Program
    {
        public const string Usage = @"usage: OutlookHost <profile file> <drop folder> [script file]
commands (one a line, from the script or stdin; ""double quotes"" group words):
  receive | deliver <address> <file.eml> | select <folder> <n>... | click <control id> | ribbon
  open <folder> <n> | compose <from> <to> <subject> <body...> | attach <file> | send | close
  dialogs | press <button or link text> | set <control name> <value> | wait <seconds> | dump [folder] | quit
folder: store then folders, as alice@x.example/Inbox or \\alice@x.example\Inbox; items count from 1";

        public static int Main(string[] args)
        {
            if (args.Length < 2 || args.Length > 3)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            using (var host = new Host(args[0], args[1]))
            {
                Console.Write(host.Startup);
                TextReader input = args.Length == 3 ? File.OpenText(args[2]) : Console.In;
                string line;
                while (!host.Quit && (line = input.ReadLine()) != null)
                {
                    if (args.Length == 3)
                        Console.WriteLine("> " + line);
                    Console.Write(host.Run(line));
                }
            }
            Environment.Exit(0);
            return 0;
        }
    }
}
