// Stand-in for the studio's feedback server: the console start (port, folder, key on the command line; runs until Ctrl+C).
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Phalanx.Stubs
{
    /// <summary>
    /// <c>dotnet run --project stubs/FeedbackServer -- &lt;port&gt; &lt;folder&gt; &lt;key&gt;</c>: listens on
    /// 127.0.0.1 (port 0 = any free port), prints the URL to point the game at, stores uploads in the
    /// folder, and runs until Ctrl+C (or SIGTERM).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3 || !int.TryParse(args[0], out int port) || port < 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: FeedbackServer <port (0 = any free)> <folder> <key>");
                return 2;
            }

            using var done = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });

            using FeedbackServer server = FeedbackServer.Start(port, args[1], args[2], Console.Out);
            Console.WriteLine($"Feedback server stand-in listening on {server.Url}");
            Console.WriteLine($"  uploads stored in {server.Folder}");
            Console.WriteLine($"  point the game at it: PHALANX_FEEDBACK_ENDPOINT={server.Url} PHALANX_FEEDBACK_KEY=<key>");
            Console.WriteLine("  Ctrl+C stops it.");
            done.Wait();
            Console.WriteLine("Feedback server stand-in stopped.");
            return 0;
        }
    }
}
