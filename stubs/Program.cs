/*
 * Starts the stand-in service: dotnet run --project stubs -- <prefix> <apiId> <apiSecret>, for
 * example http://localhost:5080/ demo-id demo-secret. It runs until it is stopped.
 */
using System;
using System.Threading;

namespace BelriZa.Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: <prefix> <apiId> <apiSecret>");
                Environment.Exit(2);
            }

            new StandInService(args[0], args[1], args[2]).Start();
            Console.WriteLine("Stand-in service listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
