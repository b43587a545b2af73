// Starts the stand-in for the Tablet Director service: mono TabletDirectorService.exe [prefix] [apiKey]
using System;
using System.Threading;

namespace TabletDirectorService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            var apiKey = args.Length > 1 ? args[1] : "local-key";
            new StandInService(prefix, apiKey).Start();
            Console.WriteLine("Tablet Director stand-in listening on {0}", prefix);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
