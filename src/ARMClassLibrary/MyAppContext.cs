/*
 * Names the running program after its assembly file and builds the writer its log goes to: the
 * console, nothing, or a dated file under AppStats.LogPath. LogDumper picks its target once, in
 * its constructor, so LogPath must be set before SetDumper is called for it to count.
 */
using System;
using System.IO;

namespace ARMClassLibrary
{
    public static class AppStats
    {
        /// <summary>Folder of the log files (Windows-style separators are accepted).</summary>
        public static string LogPath { get; set; }
    }

    /// <summary>
    /// The running program (named after its assembly) and the writer its log goes to.
    /// </summary>
    public class MyAppContext
    {
        public MyAppContext(string assemblyPath)
        {
            // Only the bare file name is kept, so "bin/Tool.exe" gives "Tool".
            AppName = Path.GetFileNameWithoutExtension(assemblyPath);
        }

        public string AppName { get; private set; }
        public LogDumper Dumper { get; private set; }

        public void SetDumper(string name, bool toConsole, bool toFile, string subFolder, bool append)
        {
            Dumper = new LogDumper(name, toConsole, toFile, subFolder, append);
        }
    }

    public class LogDumper
    {
        public LogDumper(string name, bool toConsole, bool toFile, string subFolder, bool append)
        {
            // With toFile false the console flag chooses between Console.Out and a writer that
            // drops everything, and FilePath stays null.
            if (!toFile)
            {
                DumpWriter = toConsole ? Console.Out : TextWriter.Null;
                return;
            }
            // Backslashes become the platform separator, so a Windows-style LogPath also works
            // elsewhere. A null LogPath means the current directory, and a null subFolder adds
            // nothing.
            string dir = Path.Combine((AppStats.LogPath ?? ".").Replace('\\', Path.DirectorySeparatorChar), subFolder ?? "");
            Directory.CreateDirectory(dir);
            // The file name is the given name, an underscore and the local date at construction,
            // so a dumper made on a later day writes to a new file.
            FilePath = Path.Combine(dir, name + "_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            // Synchronized makes calls from several threads one at a time. With append false, an
            // existing file of that name is emptied.
            DumpWriter = TextWriter.Synchronized(new StreamWriter(FilePath, append));
        }

        public string FilePath { get; private set; }
        public TextWriter DumpWriter { get; private set; }
    }
}
