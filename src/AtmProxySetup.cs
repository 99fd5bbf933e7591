/*
 * Holds connection settings, starting from built-in defaults that GetConfigs overwrites from a
 * plain text file. The file is read by position, one value per line in the field order below, so
 * reordering fields or lines shifts every value.
 */
using System;
using System.IO;

namespace ATM_Bridge
{
    public class AtmProxySetup
    {
        public string CoopBankServer;
        public string CoopBankPort;
        public string LocalEndPointIP;
        public string User = "atm_service";
        public string Pass = "<PASSWORD>";
        public string Domain = "";
        public string Server = "203.0.113.10";
        public string Port = "1047";
        public string Instance = "BC140";
        public string CompanyName = "LIVE";
        /// <summary>
        /// With fewer than ten lines, ReadLine returns null for each missing line, so trailing
        /// fields become null instead of keeping their defaults. Errors opening or reading the file
        /// are rethrown to the caller.
        /// </summary>
        public void GetConfigs(string path)
        {
            try
            {
                using (StreamReader objReader = new StreamReader(path))
                {
                    //read the line and update the server to write to
                    this.CoopBankServer = objReader.ReadLine();
                    this.CoopBankPort = objReader.ReadLine();
                    this.LocalEndPointIP = objReader.ReadLine();
                    this.User = objReader.ReadLine();
                    this.Pass = objReader.ReadLine();
                    this.Domain = objReader.ReadLine();
                    this.Server = objReader.ReadLine();
                    this.Port = objReader.ReadLine();
                    this.Instance = objReader.ReadLine();
                    this.CompanyName = objReader.ReadLine();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }

}
