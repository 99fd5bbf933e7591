/*
 * Entry point. It loads endpoint settings into SocketUtility's static fields, then loops forever.
 * Each pass builds a SocketUtility, or a TestUtility when the first argument is "test", whose
 * constructor blocks until that session ends. A session that throws beeps, logs and is followed at
 * once by the next one.
 */
using System;

namespace ATM_Bridge
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                AtmProxySetup atmProxySetup = new AtmProxySetup();

                atmProxySetup.GetConfigs(@"Settings.txt");
                SocketUtility.PortNumber = int.Parse(atmProxySetup.CoopBankPort);
                SocketUtility.IpAddressServerEp = atmProxySetup.CoopBankServer;
                SocketUtility.IpAddressLocalEp = atmProxySetup.LocalEndPointIP;
                // Live mode is the default; only a first argument that is exactly "test"
                // (case-sensitive) selects TestUtility.
                SocketUtility.LiveSwitch = !(args.Length > 0 && args[0] == "test");
                Console.Title = $"[EVNENIA {DateTime.Now.Year} © ATMPROXY] [{SocketUtility.IpAddressServerEp}] [{SocketUtility.PortNumber.ToString()}]";
            }
            catch (Exception exception)
            {
                // A settings failure is only logged; the loop below still runs with whatever
                // statics were set before the failure.
                CommonFunctions.Logexception(exception);
            }

            while (true)
            {
                try
                {
                    if (SocketUtility.LiveSwitch)
                        new SocketUtility();
                    else
                        new TestUtility();
                }
                catch (Exception exception)
                {
                    // Console.Beep(2000, 2000) sounds 2 kHz for 2 seconds and blocks meanwhile,
                    // which also delays the next attempt by that long.
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.Beep(2000, 2000);
                    CommonFunctions.Logexception(exception);
                    exception.Data.Clear();
                }
            }
        }
    }
}
