// Stand-in for the card switch that the bridge connects to over TCP. It is not a switch: it
// accepts the bridge, answers its sign-on, sends the requests of a file one at a time, prints
// each reply with its response code (field 39), sends an echo test and closes.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs
{
    public static class SwitchStub
    {
        // Length of fields 2 to 38 as the bridge encodes them; a negative number is the count of
        // length digits in front of a variable field.
        static readonly int[] Lengths = { 0, 0, -2, 6, 12, 12, 12, 10, 8, 8, 8, 6, 12, 4, 4, 4, 4, 4, 4, 3, 3, 3, 12, 3, 3, 4, 4, 1, 6, 3, 8, -2, -2, -2, -2, -2, -3, 12, 6 };

        public static void Run(string address, int port, string requestsFile)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();
            Console.WriteLine("switch stand-in listening on {0}:{1}", address, port);
            using (TcpClient client = listener.AcceptTcpClient())
            {
                NetworkStream stream = client.GetStream();
                string signOn = Read(stream);
                Console.WriteLine("sign-on from bridge: " + signOn);
                Write(stream, "1814" + signOn.Substring(8, signOn.Length - 17) + "800" + signOn.Substring(signOn.Length - 6));
                Console.WriteLine("first echo from bridge: " + Read(stream));
                foreach (string request in File.ReadAllLines(requestsFile))
                {
                    if (request.Trim() == "")
                        continue;
                    Write(stream, request.Trim().Substring(4));
                    string reply = ReadReply(stream);
                    Console.WriteLine("request: {0}\nreply:   {1}\nresponse code (field 39): {2}\n", request.Trim(), reply, Field39(reply));
                }
                Write(stream, "18040030011000000000000002061015053113831" + DateTime.Now.ToString("yyMMdd"));
                string echoReply = ReadReply(stream);
                Console.WriteLine("echo test reply: {0}\nprefix {1}, length after it {2}", echoReply, echoReply.Substring(0, 4), echoReply.Length - 4);
            }
            listener.Stop();
        }

        // Writes a message behind its 4-digit length prefix.
        static void Write(NetworkStream stream, string message)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(message.Length.ToString("0000") + message);
            stream.Write(bytes, 0, bytes.Length);
        }

        // Reads one message framed by its 4-digit length prefix; returns it with the prefix.
        static string Read(NetworkStream stream)
        {
            string prefix = ReadBytes(stream, 4);
            return prefix + ReadBytes(stream, int.Parse(prefix));
        }

        static string ReadBytes(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new IOException("the bridge closed the connection");
                read += n;
            }
            return Encoding.ASCII.GetString(buffer);
        }

        // Reads the next message that is not one of the bridge's own echoes (1804).
        static string ReadReply(NetworkStream stream)
        {
            string message = Read(stream);
            while (message.Substring(4, 4) == "1804")
            {
                Console.WriteLine("echo from bridge: " + message);
                message = Read(stream);
            }
            return message;
        }

        static string Field39(string message)
        {
            string bitmap = message.Substring(8, 32);
            int offset = 40;
            for (int field = 2; field <= 39; field++)
            {
                if ((Convert.ToInt32(bitmap.Substring((field - 1) / 4, 1), 16) & (8 >> ((field - 1) % 4))) == 0)
                    continue;
                if (field == 39)
                    return message.Substring(offset, 3);
                int length = Lengths[field];
                if (length < 0)
                {
                    int digits = -length;
                    length = int.Parse(message.Substring(offset, digits));
                    offset += digits;
                }
                offset += length;
            }
            return "none";
        }
    }
}
