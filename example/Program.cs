/*
 * Checks for exactly two arguments, sets up the host and the world, then passes each trimmed
 * script line to Host.Run, echoed with a "> " prefix; blank lines and lines starting with # are
 * skipped.
 */
using System;
using System.IO;

namespace Example
{
    /// <summary>dotnet run --project example -- &lt;templates folder&gt; &lt;script file&gt;</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <templates folder> <script file>");
                // Exit code 2 for a wrong argument count; 0 is returned once the whole script has
                // run.
                return 2;
            }
            Host.Start(args[0]);
            Host.BuildWorld();
            foreach (var line in File.ReadAllLines(args[1]))
            {
                var command = line.Trim();
                if (command.Length == 0 || command.StartsWith("#")) continue;
                Console.WriteLine("> " + command);
                Host.Run(command);
            }
            return 0;
        }
    }
}
