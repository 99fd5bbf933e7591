/*
 * Runs the request pipeline with no network. Every 2 seconds it takes a request from
 * SampleRequest, passes it to the iso8583 object's EncodeResponse, then decodes that response,
 * printing timestamps around the decoding. The constructor blocks on its worker thread as
 * SocketUtility's does, and any exception runs a restart script and exits the process. Its static
 * fields are separate from SocketUtility's, and Program sets only SocketUtility's, so values here
 * such as PortNumber are not taken from settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ATM_Bridge
{
    class TestUtility
    {
        /// <summary>
        /// Same names as SocketUtility's statics but separate storage. For example, the
        /// IpAddressLocalEp printed below is this class's field, not the one Program fills.
        /// </summary>
        public static bool OpenedDatabase = false;
        public static int OpenedDatabaseFailed = 0;
        public static int CoopBankPortClosed = 0;
        public static int NetworkFailure = 0;
        public static int PortNumber = 0;
        public static string IpAddressServerEp = string.Empty;
        public static string IpAddressLocalEp = string.Empty;
        public static string Company = string.Empty;
        public static bool LiveSwitch = true;
        public static string IsCoopBank = "0";
        /// <summary>
        /// Counts generated requests; being static, it keeps counting across instances.
        /// </summary>
        private static int _queryNo = 0;

        Semaphore _echoRequest;
        System.Net.Sockets.TcpClient _client;
        Thread _echoesOnly = null;

        Semaphore _atmRequest = new Semaphore(1, 1);
        ISO8583 iso8583 = new ISO8583();

        public TestUtility()
        {
            try
            {
                #region Thread

                // Join makes the constructor wait for ProcessAtmMessages. That method loops until
                // an exception exits the process, so in test mode the constructor never returns
                // normally.
                System.Threading.Thread myThread = new System.Threading.Thread(new ThreadStart(ProcessAtmMessages));
                myThread.IsBackground = true;
                myThread.Priority = ThreadPriority.Normal;
                myThread.SetApartmentState(System.Threading.ApartmentState.MTA);
                myThread.Start();
                myThread.Join();

                #endregion
            }
            catch
            {
                // Rethrows so Program's loop logs the failure and tries again.
                Console.WriteLine("\n\nDatabase not found.\nVerify that the database is accessible from this computer.\nContact your system administrator for more help.");
                CommonFunctions.WriteLog(CommonFunctions.LogFileName, "\n\n" + DateTime.Now.ToString() + "\t\n\tDatabase not found.\n\tVerify that the database is accessible from this computer.\n\tContact your system administrator for more help.");
                throw;
            }
        }

        private void ProcessAtmMessages()
        {
            Console.ForegroundColor = ConsoleColor.Blue;
            try
            {
                string request = "";
                // Printed once at start; no connection is made in this class.
                Console.WriteLine("setting up connection requirements to transmaster - {0} ...", IpAddressLocalEp);

                Console.ForegroundColor = ConsoleColor.Blue;

                while (true)
                {
                    try
                    {
                        // Rechecked on each pass since the hourly log name changes.
                        if (!File.Exists(CommonFunctions.LogFileName))
                        {
                            File.Create(CommonFunctions.LogFileName).Close();
                        }
                    }
                    catch (Exception x)
                    {
                        x.Data.Clear();
                    }
                    // Each read of SampleRequest builds a new string; the property decides which
                    // case is used.
                    request = SampleRequest;

                    _queryNo = _queryNo + 1;
                    // Same order as the live loop: build the response, then decode that response.
                    string resp = iso8583.EncodeResponse(request);
                    // The "fffffff" format prints seven fraction digits, the full tick precision
                    // of DateTime, so the gap between the two lines is the decoding time.
                    Console.WriteLine("Start resp dec\t{0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff"));
                    iso8583.DecodeRequest(resp, false);
                    Console.WriteLine("Done resp dec\t{0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff"));
                    // Sets the pace at about one request every 2 seconds plus processing time.
                    System.Threading.Thread.Sleep(2000);
                }
            }
            catch (Exception exp)
            {
                // There is no socket to close, so this only reports and logs before restarting.
                Console.Beep(2000, 2000);
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("error occurred - {0} \n{1} \n{2}", exp.Source, exp.Message, exp.InnerException);

                CommonFunctions.WriteLog(CommonFunctions.LogFileName, DateTime.Now.ToString() + "\tNot Connected To Transmaster\n");

                CommonFunctions.Logexception(exp);
                exp.Data.Clear();

                // Starts a restart script at a different path from the one SocketUtility uses,
                // then exits with code 0.
                Process.Start(@"C:\EVNENIA_ATM_SERVICES\ATM_Bridge\ATM-restart.bat");
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Picks a case number, then uses two switches on that number: the first sets a description
        /// and the second the matching request text. The text is returned upper-cased.
        /// </summary>
        private static string SampleRequest
        {
            get
            {
                string request = "";
                string desc = "";
                // Seeding from the current millisecond gives a seed of 0 to 999; Next(19) returns
                // 0 to 18, one value per listed case.
                Random rnd = new Random(DateTime.Now.Millisecond);
                int usr = rnd.Next(19);
                // This assignment replaces the random pick, so both switches always take case 3.
                usr = 3;
                // Cases 5 and 9 set the same description, as do cases 12 and 16, though their
                // request texts differ.
                switch (usr)
                {
                    case (0):
                        desc = "Mini-Statements Request";
                        break;
                    case (1):
                        desc = "Balance Inquiry Request";
                        break;
                    case (2):
                        desc = "Cash Withdrawal Request - Coop Bank ATM";
                        break;
                    case (3):
                        desc = "Cash Withdrawal Request - Visa ATM";
                        break;
                    case (4):
                        desc = "Reversal Request";
                        break;
                    case (5):
                        desc = "POS Request";
                        break;
                    case (6):
                        desc = "MPESA Withdrawal Request";
                        break;
                    case (7):
                        desc = "Airtime Topup Request";
                        break;
                    case (8):
                        desc = "Utility Request";
                        break;
                    case (9):
                        desc = "POS Request";
                        break;
                    case (10):
                        desc = "POS - School Payment Request";
                        break;
                    case (11):
                        desc = "POS - Purchase With Cash Back Request";
                        break;
                    case (12):
                        desc = "POS - Cash Deposit Request";
                        break;
                    case (13):
                        desc = "POS - Benefit Cash Withdrawal Request";
                        break;
                    case (14):
                        desc = "POS - Cash Deposit to Card Request";
                        break;
                    case (15):
                        desc = "POS - M Banking Request";
                        break;
                    case (16):
                        desc = "POS - Cash Deposit Request";
                        break;
                    case (17):
                        desc = "POS - Balance Enquiry Request";
                        break;
                    case (18):
                        desc = "POS - Ministatement Request";
                        break;
                    // Values above 18 take the default, which repeats case 0's description.
                    default:
                        desc = "Mini-Statements Request";
                        break;
                }
                // Uses the same numbers as the first switch, so the text at each case goes with
                // the description at that case.
                switch (usr)
                {
                    case (0):
                        request = "02821100E0340541AEE100000000000C1000000016123456789101112137000098951615090210493719065111015131461086011084407820006RTPSID371234567891011121=19062211000080900000524510989516858285000ATM0100 00040100       40bandari001>MOMBASA                    KE009AT01O222205SACCO10RTPSID966605SACCO";
                        break;
                    case (1):
                        request = "02861100E0340541AEE1A0000000000C10000000161234567891011121310000642482150904144057190651110151300C10860110640419206RTPSID371234567891011121=190622110000809000005247146424822319320000052    KCBK           40KILINDINI>MOMBASA                     KE009AF01O2222KESKES05SACCO10RTPSVISDIF05SACCO";
                        break;
                    case (2):
                        request = "03961200F674055BAEE1E0000000000E12000000161234567891011121010000000000150000000000150000090620291561000000271537150906222915190651110151314620060111509060001420070816103816084407820006RTPSID371234567891011121=19062211000080900000524922271537501881000ATM0100 00040100       40bandari001>MOMBASA                    KE009AT01O2222KESKESKES05SACCO10RTPSID966616RNB010151627153705SACCO18015000000004100004";
                        break;
                    case (3):
                        request = "03421100F4740541AEE1A0000000000E1000000016123456789101112101000000000010000000000010000061000000068594150902080840190651120151300C10060110640419206RTPSID371234567891011121=190622110000809000005245080685949034380000052    KCBK           40KILINDINI>MOMBASA                     KE009AF01O2222KESKES05SACCO10RTPSVISDIF22000301530524529327596805SACCO";
                        break;
                    case (4):
                        request = "03671420F47405DB8EE1E1000000000C12000000164299347600009663010000000001000000000001000000610000002449181605050827172101511101513146400400160111605040001420090706104500084407820006RTPSID612608244890945743400ATM0040 01240040       40JUJABR001>JUJA                        KE009AT01O222 KESKESKES321200244890160505082715084407820005SACCO10RTPSID966605SACCO18015030000124010124";
                        break;
                    case (5):
                        request = "03311100F4740541AEE1A0000000000E1000000016123456789101112100000000000005900000000005900061000000027778090911091300101220010195400110054110644075506RTPSID371234567891011121=101212113911038000009254090277785296430002300001714059017       40UCHUMI MOMBASA ROAD>NAIROBI           KE009PF01O222 KESKES05SACCO10RTPSVISDIF11149410547  05SACCO";
                        break;
                    case (6):
                        request = "03821200F67405598EE1E0000000000E530000001612345678910111210000000000004500000000004500000604020700610000008589981606040407001902100S011041102005999160602000084407820006RTPSID615604858998533963000MPMOBILE1000014        40MPESA MOBILE BANKING>NAIROBI          KE009NT01O222 KESKESKES05SACCO10RTPSID990016RNB0101709858998254700000001             05SACCO18012400000250970250013MPESAMBANKING";
                        break;
                    case (7):
                        request = "03721200F67405598EE1E0000000000E530000001612345678910111210000000000000100000000000100000129160215610000000881671001291602151012100S301041102005999100119000084407820006RTPSID002916088167553614000MOBILE  1000002        40MBANKING>NAIROBI                      KE009NT01O222 KESKESKES05SACCO10RTPSID990011178088167  MBANKING,4234567890      05SACCO18018900000097090097008MBANKING";
                        break;
                    case (8):
                        request = "04111200F6740559AEE1E0000000000E530000001612345678910111210000000000000100000000000100000810105323610000000369951108101053231203511S019131462004900100119000084407820006RTPSID371234567891011121=12031211340634700000122210036995125735000ATM0346 00351001       40ATM0346>KENYA POWER & LIGHTING LTD    KE009PT01O222 KESKESKES05SACCO10RTPSID990015RNB009401036995209359401                05SACCO18012400690198000035004KPLC";
                        break;
                    case (9):
                        request = "03421100F4740541AEE1A0000000000E1000000016123456789101112100000000000001000000000001000061000000000062150902080401190651010151300C10054110645878406RTPSID371234567891011121=19062211000080900000524514645183655286000000137658200249555     40UCHUMI MSA CITY TILL 13>MOMBASA       KE009PF01O2222KESKES05SACCO10RTPSVISDIF22000301538524529042842505SACCO";
                        break;
                    case (10):
                        request = "04071100F6740559AEE1E0000000000E530000001612345678910111210000000000000001000000000001000914140004610000008720151009141400041106511S019131462004900100119000084407820006RTPSID371234567891011121=11061211613013600000025714872015640295000ATM0001 SCHU0000000000040ATM0001>KENYA POWER & LIGHTING LTD    KE009PT01O222 KESKESKES05SACCO10RTPSID990011256872015  KPLC, 226155004          05SACCO18012400690198000035004KPLC";
                        break;
                    case (11):
                        request = "04071100F6740559AEE1E0000000000E530000001612345678910111210900000000000001000000000001000914140004610000008720151009141400041106511S019131462004900100119000084407820006RTPSID371234567891011121=11061211613013600000025714872015640295000ATM0001 00351001       40ATM0001>KENYA POWER & LIGHTING LTD    KE009PT01O222 KESKESKES05SACCO0940401PISO11256872015  KPLC, 226155004          05SACCO18012400690198000035004KPLC";
                        break;
                    case (12):
                        request = "04071100F6740559AEE1E0000000000E530000001612345678910111211500000000000001000000000001000914140004610000008720151009141400041106511S019131462004900100119000084407820006RTPSID371234567891011121=11061211613013600000025714872015640295000ATM0001 00351001       40ATM0001>KENYA POWER & LIGHTING LTD    KE009PT01O222 KESKESKES05SACCO0940401PISO11256872015  KPLC, 226155004          05SACCO18012400690198000035004KPLC";
                        break;
                    case (13):
                        request = "04071100F6740559AEE1E0000000000E530000001612345678910111212100000000000001000000000001000914140004610000008720151009141400041106511S019131462004900100119000084407820006RTPSID371234567891011121=11061211613013600000025714872015640295000ATM0001 0002P001000000040ATM0001>KENYA POWER & LIGHTING LTD    KE009PT01O222 KESKESKES05SACCO10RTPSID990011256872015  KPLC, 226155004          05SACCO18012400690198000035004KPLC";
                        break;
                    case (14):
                        request = "04071100F6740559AEE1E0000000000E530000001612345678910111212100000000000001000000000001000914140004610000008720151009141400041106511S019131462004900100119000084407820006RTPSID371234567891011121=11061211613013600000025714872015640295000MPOS000000351001       40ATM0001>KENYA POWER & LIGHTING LTD    KE009PT01O222 KESKESKES05SACCO10RTPSID990011256872015  KPLC, 226155004          05SACCO18012400690198000035004KPLC";
                        break;
                    case (15):
                        request = "03311100F4740541AEE1A0000000000E1000000016123456789101112101000000000002300000000002300061000000334762100914143457110620010195400110054110645474006RTPSID371234567891011121=11061211613013600000025714334762309402000000009027235690        40NAKUMATT MEGA>NAIROBI                 KE009PF01O222 KESKES05SACCO0940401PISO11256953177  05SACCO";
                        break;
                    case (16):
                        request = "03501421F47405D98EE1E1000000000C1200000016123456789101112121000000000002000000000002000061000000713996110513123337130451010191314440040216010110513000084407820006RTPSID213313123337614863400POS00159POSSA000020    40DEMO MEMBERS SACCO>MERU               KE009PT01O222 KESKESKES321200713996110513123337084407820005SACCO0940401PISO05SACCO18011990215484010005";
                        break;
                    case (17):
                        request = "02911100E03405C1AEE1A0000000000C10000000164299336500024336310000438271120511111551131151010191314410815106010084407820006RTPSID374299336500024336D13111211979728400000213211111551978826000POS00418POSAG000192    40TIFFANY TRADERS>NAIROBI               KE009PT01O222 KESKES05SACCO0940401PISO05SACCO";
                        break;
                    case (18):
                        request = "02851100E03405C1AEE100000000000C10000000164299336300063450370000585154110408132132120651010191314410815086010084407820006RTPSID374299336300063450D12061211700720000000209808132132268208000POS00066POSSA000010    40DEMOTOWN SACCO>NYERI                  KE009PT01O222 05SACCO0940401PISO05SACCO";
                        break;

                    // The default text differs from case 0's text even though their descriptions
                    // match.
                    default:
                        request = "02821100E0340541AEE100000000000C1000000016123456789101112137000005024815090212112319065111015131461086011084407820006RTPSID371234567891011121=19062211000080900000524512050248608344000ATM0100 00040100       40bandari001>MOMBASA                    KE009AT01O222205SACCO10RTPSID966605SACCO";
                        break;
                }
                // Only lower-case letters change; digits, spaces and symbols stay as they are, so
                // the string's length is unchanged.
                return request.ToUpper();
            }
        }
    }
}
