// Starts one of the stand-ins in this folder (not part of the bridge):
//   Stubs.exe corebanking DATAFILE [ADDRESS] [PORT]   the core banking SOAP service
//   Stubs.exe switch ADDRESS PORT REQUESTSFILE        the card switch
using System.Threading;

namespace Stubs
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args[0] == "switch")
            {
                SwitchStub.Run(args[1], int.Parse(args[2]), args[3]);
                return;
            }
            new CoreBankingStub(args[1]).Start(args.Length > 2 ? args[2] : "127.0.0.1", args.Length > 3 ? int.Parse(args[3]) : 7047);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
