using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ATM_Bridge.Tests
{
    // Starts a fresh core banking stand-in with stubs/corebanking.txt on a free loopback port and
    // writes the Settings.txt that the bridge's CoreBankingFunctions reads, pointing at it.
    static class Bank
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        public static void Start()
        {
            Environment.CurrentDirectory = Folder;
            int port = FreePort();
            new CoreBankingStub(Path.Combine(Folder, "corebanking.txt")).Start("127.0.0.1", port);
            File.WriteAllLines(Path.Combine(Folder, "Settings.txt"), new[] { "127.0.0.2", "5001", "127.0.0.1", "atm_service", "test", "", "127.0.0.1", port.ToString(), "BC140", "LIVE" });
        }

        // Sets one line of the Settings.txt that Start wrote.
        public static void Setting(int line, string value)
        {
            string path = Path.Combine(Folder, "Settings.txt");
            string[] settings = File.ReadAllLines(path);
            settings[line] = value;
            File.WriteAllLines(path, settings);
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // The book balance the bridge reads for a card, in whole units.
        public static double Balance(string card)
        {
            return new CoreBankingFunctions().BookBalance(card);
        }

        // Processes a request as SocketUtility does, and decodes the reply with the same ISO8583.
        public static Reply Process(string request)
        {
            ISO8583 iso = new ISO8583();
            string reply = iso.EncodeResponse(request);
            return new Reply(reply, iso.DecodeRequest(reply, false));
        }
    }

    class Reply
    {
        public readonly string Text;
        readonly string[,] fields;

        public Reply(string text, string[,] fields)
        {
            Text = text;
            this.fields = fields;
        }

        public string Mti { get { return Text.Substring(4, 4); } }

        public string Field(int number)
        {
            for (int i = 0; i < fields.GetUpperBound(0); i++)
                if (fields[i, 0] == number.ToString())
                    return fields[i, 4];
            return null;
        }
    }
}
