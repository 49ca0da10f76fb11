// Stand-in for the RENRONOR web service (the maker's back end), which is not rebuilt.
// Console entry: mono Renronor.exe <port> <dataDir>
using System;
using System.Threading;

namespace Renronor
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono Renronor.exe <port> <dataDir>");
                return 2;
            }
            Server.Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("RENRONOR stand-in on http://*:{0}/ over {1}", args[0], System.IO.Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
