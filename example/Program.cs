// Starts the example host: commands come from standard input, one a line; the game keeps running between them.
// The plug-in's config file is kept in "config" beside the program, or in the folder given as the first argument.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Example
{
    static class Program
    {
        static void Main(string[] args)
        {
            string config = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "config");
            Console.WriteLine("config: " + Path.GetFullPath(config));
            // Lines are read on their own thread, so frames go on while a player types.
            var commands = new BlockingCollection<string>();
            new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) commands.Add(line); commands.CompleteAdding(); }) { IsBackground = true }.Start();
            using var host = new Host(Console.Out, config, paced: true);
            while (!commands.IsCompleted)
            {
                if (commands.TryTake(out string line)) { if (!host.Run(line)) break; }
                else host.Frames(1);
            }
        }
    }
}
