// Starts the stand-in WebDAV server (see DavServer.cs) by hand: dotnet run --project stubs/DavServer -- FOLDER PORT
using System;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[1], out port))
            {
                Console.Error.WriteLine("Usage: dotnet run --project stubs/DavServer -- FOLDER PORT");
                return 2;
            }
            using (var server = new DavServer(args[0], port))
            {
                Console.WriteLine("Serving {0} at {1} until stopped.", args[0], server.Url);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
