// Stand-in for the POS front host: does the host's part and no more. It points PluginContext at
// the console and at the in-memory state from the file named on the command line, creates the
// plug-in, waits for Enter or end of input, then disposes it.
using System;
using Resto.Front.Api;
using Resto.Front.Api.InMemory;
using TalleNo.FrontPlugin;

namespace FrontHost
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            PluginContext.Log = new ConsoleLog();
            PluginContext.Operations = new InMemoryOperationService(HostState.Load(args.Length > 0 ? args[0] : "sample-state.json"));

            IFrontPlugin plugin = new TalleNoPlugin();
            Console.ReadLine();
            plugin.Dispose();
        }

        private sealed class ConsoleLog : ILog
        {
            public void Info(string message) => Write("INFO", message);
            public void Warn(string message) => Write("WARN", message);
            public void Error(string message) => Write("ERROR", message);

            private static void Write(string level, string message)
                => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {level} {message}");
        }
    }
}
