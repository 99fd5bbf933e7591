using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ATM_Bridge.Tests
{
    // One test a job of ../shared/PROJECT.md, through the bridge's own classes against the core
    // banking stand-in (stubs/corebanking.txt: card 1234567891011121 holds 50000.00 with 1500.00
    // uncleared, 4299347600009663 holds 20000.00 after a posting of 10000.00 with trace 244890).
    public class JobTests
    {
        const string Card = "1234567891011121";

        public JobTests()
        {
            Bank.Start();
        }

        [Fact]
        public void Job01_SignsOnAnswersARequestAndEndsWhenTheSwitchCloses()
        {
            // The script sends one balance inquiry and returns the first framed reply; Read keeps
            // the 4-digit prefix, so the MTI sits at offset 4.
            string reply = RunSwitch(stream =>
            {
                Write(stream, Samples.BalanceInquiry);
                return Read(stream);
            });
            Assert.Equal("1110", reply.Substring(4, 4));
        }

        [Fact]
        public void Job01_ReadsEachRequestByItsLengthPrefix()
        {
            string[] replies = null;
            RunSwitch(stream =>
            {
                // With a timeout, a reply that never comes fails the read with an exception
                // instead of hanging the test.
                stream.ReadTimeout = 10000;
                // The first request arrives in two writes 500 ms apart, so the bridge has to wait
                // until the length in the prefix has arrived. The next write carries two whole
                // requests, which the bridge has to split by their prefixes.
                Write(stream, Samples.BalanceInquiry.Substring(0, 100));
                System.Threading.Thread.Sleep(500);
                Write(stream, Samples.BalanceInquiry.Substring(100));
                Write(stream, Samples.MiniStatement + Samples.BalanceInquiry);
                replies = new[] { Read(stream), Read(stream), Read(stream) };
                return "";
            });
            // The replies come in request order: balance inquiry, mini statement, balance inquiry.
            Assert.Equal(new[] { "1110", "1110", "1110" }, Array.ConvertAll(replies, reply => reply.Substring(4, 4)));
            Assert.Contains("0001KESC", replies[0]);
            Assert.Contains("|21|2000.00     |KES|989001 ", replies[1]);
        }

        [Fact]
        public async Task Job01_ReconnectsFromTheSameLocalEndPointWhenTheSwitchCloses()
        {
            int port = Bank.FreePort();
            Bank.Setting(1, port.ToString());
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.2"), port);
            listener.Start();
            Process bridge = StartBridge("");
            try
            {
                // Disposing each accepted client closes the connection, so the bridge has to
                // connect a second time.
                for (int connection = 0; connection < 2; connection++)
                {
                    Task<TcpClient> accepted = listener.AcceptTcpClientAsync();
                    // If no connection comes within 15 s, WhenAny returns the delay task and the
                    // assert fails, naming the connection.
                    Assert.True(await Task.WhenAny(accepted, Task.Delay(15000)) == accepted, "connection " + connection);
                    using (TcpClient client = await accepted)
                    {
                        Assert.Equal(new IPEndPoint(IPAddress.Loopback, port), client.Client.RemoteEndPoint);
                        Assert.Equal("1804", Read(client.GetStream()).Substring(4, 4));
                    }
                }
            }
            finally
            {
                listener.Stop();
                // Without the kill, the bridge keeps reconnecting and outlives the test.
                bridge.Kill();
            }
        }

        [Fact]
        public async Task Job01_ABadLocalAddressIsReportedBeforeTheRestart()
        {
            Bank.Setting(2, "no-address");
            Process bridge = StartBridge("");
            // Reading starts before the wait, so the output is collected even if the bridge has to
            // be killed after 20 s.
            Task<string> output = bridge.StandardOutput.ReadToEndAsync();
            if (!bridge.WaitForExit(20000))
                bridge.Kill();
            Assert.Contains("Not Connected To Transmaster :no-address", await output);
        }

        [Fact]
        public void Job02_EchoTestGetsA1814ReplyWhosePrefixMatchesItsLength()
        {
            string reply = RunSwitch(stream =>
            {
                // This echo test carries the prefix 0047 and 47 characters after it.
                Write(stream, "004718040030011000000000000002061015053113831261214");
                return Read(stream);
            });
            // The reply is the request with 1804 changed to 1814 and the three digits before the
            // last six changed from 831 to 830. Its length is unchanged, so the prefix stays 0047.
            Assert.Equal("004718140030011000000000000002061015053113830261214", reply);
        }

        [Fact]
        public void Job03_BalanceInquiryReturnsLedgerAndAvailableBalanceInField54()
        {
            Reply reply = Bank.Process(Samples.BalanceInquiry);
            Assert.Equal("1110", reply.Mti);
            Assert.Equal("000", reply.Field(39));
            // Each block is 20 characters: a 4-digit index, KES, C and 12 digits in cents.
            // 000005000000 is the 50000.00 ledger balance, and 000004850000 is 48500.00, which is
            // 50000.00 less the 1500.00 uncleared.
            Assert.Equal("0001KESC0000050000000002KESC0000048500000003KESC000000000000", reply.Field(54));

            // With an empty field 44 (bit 44 set, before field 48), the reply's field 44 takes the balance text and its own length.
            int field48 = Samples.BalanceInquiry.IndexOf("009AF01O2222");
            // Substring(4, 14) keeps the MTI and the first ten bitmap hex digits. "F" replaces the
            // eleventh digit (bits 41 to 44), which sets bit 44. "00" is a zero length for field
            // 44, put just ahead of field 48, and the new prefix 0288 has to count those two added
            // characters.
            reply = Bank.Process("0288" + Samples.BalanceInquiry.Substring(4, 14) + "F" + Samples.BalanceInquiry.Substring(19, field48 - 19) + "00" + Samples.BalanceInquiry.Substring(field48));
            Assert.StartsWith("Balance Available: ", reply.Field(44));
            Assert.Equal("0001KESC0000050000000002KESC0000048500000003KESC000000000000", reply.Field(54));
        }

        [Fact]
        public void Job04_MiniStatementListsThePostingsInField124()
        {
            // The withdrawal of 1500.00 with trace 271537 adds a second posting to the one from
            // the data file (2000.00, 989001).
            Bank.Process(Samples.WithdrawalCoopAtm);
            Reply reply = Bank.Process(Samples.MiniStatement);
            Assert.Equal("1110", reply.Mti);
            Assert.Contains("|21|2000.00     |KES|989001 ", reply.Field(124));
            Assert.Contains("|21|1500.00     |KES|271537 ", reply.Field(124));
        }

        [Fact]
        public void Job05_CashWithdrawalAtTheBanksOwnAtmIsPostedOncePerTraceId()
        {
            Bank.Process(Samples.WithdrawalCoopAtm);
            // The same request is sent twice; the second still gets 000, but 50000 - 1500 = 48500
            // shows that it was debited only once.
            Reply reply = Bank.Process(Samples.WithdrawalCoopAtm);
            Assert.Equal("1210", reply.Mti);
            Assert.Equal("000", reply.Field(39));
            Assert.Equal(48500, Bank.Balance(Card));
        }

        [Fact]
        public void Job06_CashWithdrawalAtAVisaAtmIsPosted()
        {
            // A Visa ATM withdrawal gets 1110, not 1210 as at the bank's own ATM, and leaves
            // 49000, so 1000.00 is debited.
            AssertPosted(Samples.WithdrawalVisaAtm, "1110", 49000);
        }

        [Fact]
        public void Job07_ReversalCreditsTheAmountBackOnce()
        {
            // The reversal credits back the 10000.00 posting with trace 244890, taking
            // 4299347600009663 from 20000 to 30000. The repeat gets 1430/400 and credits nothing
            // more.
            Bank.Process(Samples.Reversal);
            Reply reply = Bank.Process(Samples.Reversal);
            Assert.Equal("1430", reply.Mti);
            Assert.Equal("400", reply.Field(39));
            Assert.Equal(30000, Bank.Balance("4299347600009663"));
        }

        [Fact]
        public void Job08_PosPurchaseIsPosted()
        {
            AssertPosted(Samples.PosPurchase, "1110", 50000 - 590);
        }

        [Fact]
        public void Job09_MpesaWithdrawalIsPostedThroughWithdrawMpesa()
        {
            Assert.Contains("WithdrawMpesa(", Output(() => AssertPosted(Samples.MpesaWithdrawal, "1210", 50000 - 4500)));
        }

        [Fact]
        public void Job10_AirtimeTopupIsPostedThroughWithdrawMpesa()
        {
            Assert.Contains("WithdrawMpesa(", Output(() => AssertPosted(Samples.AirtimeTopup, "1210", 50000 - 100)));
        }

        [Fact]
        public void Job11_UtilityPaymentAtAnAtmIsPostedThroughWithdraw()
        {
            string output = Output(() => AssertPosted(Samples.UtilityPayment, "1210", 50000 - 100));
            Assert.Contains("Withdraw(", output);
            // "Withdraw(" cannot match inside "WithdrawMpesa(", so the two asserts together prove
            // that the plain Withdraw operation posted.
            Assert.DoesNotContain("WithdrawMpesa(", output);
        }

        [Theory]
        [InlineData(Samples.PosCashWithdrawal, "1110", -230, "Pos-cash Withdrawal")]
        [InlineData(Samples.PosPurchaseWithCashBack, "1110", -1, "Pos-purch W Cashback")]
        [InlineData(Samples.PosCashDeposit, "1110", 1, "Pos-cash Deposit")]
        [InlineData(Samples.PosBenefitCashWithdrawal, "1110", -1, "Pos-beneficial Cash W/d")]
        [InlineData(Samples.PosCashDepositToCard, "1110", 1, "Pos-cash Deposit Card")]
        [InlineData(Samples.PosMBanking, "1110", -1, "Pos-mbanking")]
        [InlineData(Samples.PosSchoolPayment, "1110", -1, "Pos-school Fees")]
        public void Job12_PosAgencyTransactionsArePostedByTheirRoute(string request, string mti, double change, string description)
        {
            Assert.Contains(", " + description + ", ", Output(() => AssertPosted(request, mti, 50000 + change)));
        }

        [Fact]
        public void Job12_PosBalanceEnquiryAndMiniStatement()
        {
            Reply balance = null, statement = null;
            string output = Output(() =>
            {
                balance = Bank.Process(Samples.PosBalanceEnquiry);
                statement = Bank.Process(Samples.PosMiniStatement);
            });
            Assert.Equal("000", balance.Field(39));
            // Both the ledger and the available block show 000000800000, which is 8000.00.
            Assert.Equal("0001KESC0000008000000002KESC0000008000000003KESC000000000000", balance.Field(54));
            Assert.Equal("1110", statement.Mti);
            Assert.Contains("|21|150.00      |KES|585001 ", statement.Field(124));
            Assert.Contains(", Pos-balance Enquiry, ", output);
            Assert.Contains(", Pos-mini Statement, ", output);
        }

        [Fact]
        public void Job13_RefusalsLeaveTheBalance()
        {
            // 5555000000000001 may not withdraw, 5555000000000002 is blocked; 4299336300063450
            // holds 3000.00; a posting without a trace id is refused by core banking.
            Assert.Equal("118", Bank.Process(Samples.WithdrawalCoopAtm.Replace(Card, "9999999999999999")).Field(39));
            Assert.Equal("118", Bank.Process(Samples.WithdrawalCoopAtm.Replace(Card, "5555000000000001")).Field(39));
            Assert.Equal("118", Bank.Process(Samples.WithdrawalCoopAtm.Replace(Card, "5555000000000002")).Field(39));
            // 000000500000 asks for 5000.00 from an account holding 3000.00.
            Assert.Equal("116", Bank.Process(Samples.WithdrawalCoopAtm.Replace(Card, "4299336300063450").Replace("000000150000", "000000500000")).Field(39));
            // The third bitmap hex digit covers fields 9 to 12. Setting it to 5 (binary 0101)
            // clears bit 11, and the six trace digits 271537 are cut out ahead of 150906, so the
            // posting goes out without a trace id.
            string withoutTrace = Samples.WithdrawalCoopAtm.Substring(0, 10) + "5" + Samples.WithdrawalCoopAtm.Substring(11).Replace("271537150906", "150906");
            Assert.Equal("111", Bank.Process(withoutTrace).Field(39));
            // 2800.00 free on 4299336300063450 covers 2760.00, but not with the 50.00 charge of an own ATM withdrawal (type 2).
            Assert.Equal("116", Bank.Process(Samples.WithdrawalCoopAtm.Replace(Card, "4299336300063450").Replace("000000150000", "000000276000")).Field(39));
            // None of the refused requests changed a balance.
            Assert.Equal(10000, Bank.Balance("5555000000000001"));
            Assert.Equal(3000, Bank.Balance("4299336300063450"));
            Assert.Equal(50000, Bank.Balance(Card));
        }

        [Fact]
        public void Job14_TransactionsArePrintedAndWrittenToTheHourlyLogFile()
        {
            // Only the text written after the present end of the log file is checked, so entries
            // left by earlier tests in the same hourly file do not count.
            long logged = File.Exists(CommonFunctions.LogFileName) ? new FileInfo(CommonFunctions.LogFileName).Length : 0;
            Reply reply = null;
            string console = Output(() => reply = Bank.Process(Samples.WithdrawalVisaAtm));
            Assert.Contains("Transaction\tCash Withdrawal - Visa ATM Request", console);
            Assert.Contains("Transaction\tCash Withdrawal - Visa ATM Response", console);
            string log = File.ReadAllText(CommonFunctions.LogFileName).Substring((int)logged);
            Assert.Contains(Masked(Samples.WithdrawalVisaAtm) + Environment.NewLine + "<Transaction name=\"Cash Withdrawal - Visa ATM Request\">", log);
            Assert.Contains(Masked(reply.Text) + Environment.NewLine + "<Transaction name=\"Cash Withdrawal - Visa ATM Response\">", log);
            // The card number shows as its first six and last four digits, the track data not at all.
            Assert.Contains("\tCard\t123456******1121", console);
            // The whole track data (16 + 1 + 20 = 37 characters) becomes 37 asterisks, and the
            // card number shows only in its 123456******1121 form.
            Assert.DoesNotContain(Card, log);
        }

        [Fact]
        public async Task Job15_OfflineSampleRunPostsTheSampleOnce()
        {
            // As a user starts it: ATM_Bridge.exe test, in a folder with the Settings.txt.
            Process bridge = StartBridge("test");
            try
            {
                Task<string> output = bridge.StandardOutput.ReadToEndAsync();
                await Task.Delay(5000);
                // 49000 is the balance a Visa ATM withdrawal of 1000.00 leaves.
                Assert.Equal(49000, Bank.Balance(Card));
                // ReadToEndAsync finishes only when the bridge's output closes, so the bridge is
                // killed before the output is awaited.
                bridge.Kill();
                Assert.Contains("Cash Withdrawal - Visa ATM Response", await output);
            }
            finally
            {
                if (!bridge.HasExited)
                    bridge.Kill();
            }
        }

        [Fact]
        public void Job16_SecurityDecryptGivesBackWhatEncryptHid()
        {
            string cipher = Security.Encrypt("4299347600009663", true);
            Assert.NotEqual("4299347600009663", cipher);
            Assert.Equal("4299347600009663", Security.Decrypt(cipher, true));
        }

        // Starts ATM_Bridge.exe as a user does, in the folder with the Settings.txt.
        static Process StartBridge(string arguments)
        {
            // The bridge executable is the assembly that holds ISO8583. UseShellExecute has to be
            // false for standard output to be redirected, and the working directory points the
            // bridge at the Settings.txt that Bank.Start wrote.
            return Process.Start(new ProcessStartInfo("mono", "\"" + typeof(ISO8583).Assembly.Location + "\" " + arguments) { WorkingDirectory = Bank.Folder, UseShellExecute = false, RedirectStandardOutput = true });
        }

        static string Masked(string message)
        {
            return message.Replace(Card + "=19062211000080900000", new string('*', 37)).Replace(Card, "123456******1121");
        }

        static Reply AssertPosted(string request, string mti, double balance)
        {
            Reply reply = Bank.Process(request);
            Assert.Equal(mti, reply.Mti);
            Assert.Equal("000", reply.Field(39));
            // The expected balance is absolute, which works only because each test starts from
            // 50000 on Card.
            Assert.Equal(balance, Bank.Balance(Card));
            return reply;
        }

        // What the bridge and the core banking stand-in (which prints each call) print meanwhile.
        static string Output(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        // Plays the switch for one SocketUtility on a port of its own: takes the sign-on and answers
        // it, waits for the first echo, runs the script, closes, and waits for the bridge to end.
        static string RunSwitch(Func<NetworkStream, string> script)
        {
            // SocketUtility reads these static fields, so they have to be set before it is
            // constructed.
            SocketUtility.PortNumber = Bank.FreePort();
            SocketUtility.IpAddressServerEp = "127.0.0.2";
            SocketUtility.IpAddressLocalEp = "127.0.0.1";
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.2"), SocketUtility.PortNumber);
            listener.Start();
            // The constructor only returns when the connection ends, so it runs on a pool thread
            // while this thread plays the switch.
            Task bridge = Task.Run(() => new SocketUtility());
            string result;
            using (TcpClient client = listener.AcceptTcpClient())
            {
                NetworkStream stream = client.GetStream();
                string signOn = Read(stream);
                Assert.Equal("1804", signOn.Substring(4, 4));
                // The sign-on carries 801 in the three digits before the last six; the answer puts
                // 800 there.
                Assert.Equal("801", signOn.Substring(signOn.Length - 9, 3));
                // The answer has as many characters as the sign-on after its prefix, so the fixed
                // 0047 prefix holds only for a 47-character sign-on.
                Write(stream, "00471814" + signOn.Substring(8, signOn.Length - 17) + "800" + signOn.Substring(signOn.Length - 6));
                // The bridge's first echo repeats the sign-on text exactly.
                Assert.Equal(signOn, Read(stream));
                result = script(stream);
            }
            listener.Stop();
            // Closing the connection should end the bridge within 10 s.
            Assert.True(bridge.Wait(10000));
            return result;
        }

        static void Write(NetworkStream stream, string message)
        {
            // The message is sent as given, so callers have to include the 4-digit prefix
            // themselves.
            byte[] bytes = Encoding.ASCII.GetBytes(message);
            stream.Write(bytes, 0, bytes.Length);
        }

        // Reads one message by its 4-digit length prefix.
        static string Read(NetworkStream stream)
        {
            byte[] buffer = new byte[4096];
            int read = 0;
            // The prefix can be parsed only once 4 bytes have arrived. With a prefix of 0047, the
            // loop runs until 51 bytes are read.
            while (read < 4 || read < 4 + int.Parse(Encoding.ASCII.GetString(buffer, 0, 4)))
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                // Zero bytes means the bridge closed the connection; the assert stops the loop
                // from spinning.
                Assert.NotEqual(0, n);
                read += n;
            }
            return Encoding.ASCII.GetString(buffer, 0, read);
        }
    }
}
