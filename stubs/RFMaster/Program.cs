/*
 * Runs a Master on the given port and addresses; console lines become its commands.
 */
using System;
using System.Linq;
using System.Threading;

namespace RFMaster
{
    static class Program
    {
        static int Main(string[] args)
        {
            byte address = 0;
            if (args.Length < 1 || !args.Skip(1).All(a => byte.TryParse(a, out address) && address > 0))
            {
                Console.WriteLine("usage: RFMaster PORT ADDRESS...   (an address 1-255 for each installed device)");
                return 1;
            }
            Master master = new Master(args[0], args.Skip(1).Select(byte.Parse), Console.WriteLine);
            master.Start();
            Console.WriteLine("RF master stand-in on " + args[0] + "; " + Master.Usage);
            string line;
            while ((line = Console.ReadLine()) != null)
                master.Command(line);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
