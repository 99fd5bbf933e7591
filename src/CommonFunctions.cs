/*
 * Shared helpers for text cleanup and checks, date formatting, hourly log files in a fixed folder,
 * and symmetric string encryption. Most helpers catch their own exceptions. The text helpers pass
 * them to Logexception, which writes through LogDebugOnFile into the current hour's debug file.
 * The file writers drop their own failures, so logging does not throw back to callers.
 * Security.Encrypt and Security.Decrypt build the TripleDES key the same way from one string, so
 * text encrypted with a given useHashing flag must be decrypted with that same flag.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace ATM_Bridge
{
    /// <summary>
    /// Static helpers with no fields; the log-name properties read the clock on each call, so their
    /// results change from call to call.
    /// </summary>
    class CommonFunctions
    {
        /// <summary>
        /// ValidateEntry 
        /// </summary>
        /// <param name="entry"></param>
        public static string ValidateEntry(string entry)
        {
            // retry starts as the caller's value, so an exception during trimming or replacing
            // returns the input unchanged (null stays null).
            string retry = entry;
            try
            {
                string dangerousDbOperation = "'";
                entry = entry.Trim();
                // Each single quote is doubled, so "it's" becomes "it''s". The set holds one
                // character, so the loop body runs once.
                foreach (char datachar in dangerousDbOperation.ToCharArray())
                    entry = entry.Replace(datachar.ToString(), "'" + datachar.ToString());
                retry = entry;
            }
            catch (Exception exception)
            {
                Logexception(exception);
                exception.Data.Clear();
            }
            return retry;
        }


        public static string TitleCase(string sentence)
        {
            try
            {
                // Splitting on single spaces keeps empty entries for runs of spaces. They still
                // get a separator, so "a  b" becomes "A  B" and the spacing survives.
                string[] words = sentence.Split(" ".ToCharArray());
                sentence = "";
                // Each word gets its first letter upper-cased and the rest lower-cased ("hELLO"
                // becomes "Hello"). The space appended after the last word is removed by the Trim
                // at return.
                foreach (string s in words)
                    sentence = sentence + (s.Length > 0 ? s.Substring(0, 1).ToUpper() + s.Substring(1).ToLower() : "") + " ";
            }
            catch (Exception exception)
            {
                Logexception(exception);
                exception.Data.Clear();
            }
            return sentence.Trim();
        }

        public static bool IsNumberValid(string number)
        {
            bool value = false;
            try
            {
                double returnNumber = Convert.ToDouble(number);
                value = true;
            }
            catch (Exception exception)
            {
                // Every rejected input is written to the debug log, not only real faults.
                Logexception(exception);
                exception.Data.Clear();
            }
            return value;
        }

        public static string FormatDate(DateTime date2Format)
        {
            // Produces an eight-digit date, a space, then 24-hour time with colons: 17 characters
            // in all.
            return date2Format.ToString("yyyyMMdd HH:mm:ss");
        }

        public static string FormatDateWithoutSymbols(DateTime date2Format)
        {
            // Two-digit year and no separators, always 12 digits.
            return date2Format.ToString("yyMMddHHmmss");
        }


        /// <summary>
        /// A call that passes only an exception binds to this overload rather than the one below,
        /// because C# prefers a candidate that needs no default argument. Each part is appended
        /// separately with its own newline and timestamp.
        /// </summary>
        public static void Logexception(Exception ex)
        {
            string currentDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            LogDebugOnFile("\n" + currentDateTime + "\t" + ex.Source);
            LogDebugOnFile("\n" + currentDateTime + "\t" + ex.Message);
            LogDebugOnFile("\n" + currentDateTime + "\t" + "\n-------------------------\n" + ex.StackTrace);
        }

        /// <summary>
        /// Same output as the overload above, with the function name written first.
        /// </summary>
        public static void Logexception(Exception ex, string strFunction = "")
        {
            string currentDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            LogDebugOnFile("\n" + currentDateTime + "\t" + strFunction);
            LogDebugOnFile("\n" + currentDateTime + "\t" + ex.Source);
            LogDebugOnFile("\n" + currentDateTime + "\t" + ex.Message);
            LogDebugOnFile("\n" + currentDateTime + "\t" + "\n-------------------------\n" + ex.StackTrace);
        }

        /// <summary>
        /// The name carries the hour, so a process running across the hour starts writing a new
        /// file. DebugFileName differs only by its "-debug" suffix.
        /// </summary>
        public static string LogFileName
        {
            get
            {
                return @"C:\ATMPROXY_LOGS\" + DateTime.Now.ToString("yyyy-MM-dd-HH") + ".txt";
            }
        }

        public static string DebugFileName
        {
            get
            {
                return @"C:\ATMPROXY_LOGS\" + DateTime.Now.ToString("yyyy-MM-dd-HH") + "-debug.txt";
            }
        }

        /// <summary>
        /// Creates the hour's debug file if it is absent, then appends the text as given. Any I/O
        /// error, such as a missing folder, is dropped, so callers in catch blocks are not
        /// interrupted.
        /// </summary>
        public static void LogDebugOnFile(string clientRequest)
        {
            try
            {
                if (!File.Exists(DebugFileName))
                    File.Create(DebugFileName).Close();

                System.IO.File.AppendAllText(DebugFileName, clientRequest);
            }
            catch (Exception e)
            {
                e.Data.Clear();
            }
        }

        /// <summary>
        /// Same create-then-append behaviour as LogDebugOnFile, but for any path the caller gives.
        /// </summary>
        public static void WriteLog(string fileName, string clientRequest)
        {
            try
            {
                if (!File.Exists(fileName))
                    File.Create(fileName).Close();

                System.IO.File.AppendAllText(fileName, clientRequest);
            }
            catch (Exception e)
            {
                e.Data.Clear();
            }
        }
    }

    /// <summary>
    /// String encryption and decryption with a key derived from a constant string held inside each
    /// method.
    /// </summary>
    public class Security
    {

        public static string Encrypt(string toEncrypt, bool useHashing)
        {
            byte[] keyArray;
            // Text is encoded as UTF-8; Decrypt decodes with UTF-8 to match.
            byte[] toEncryptArray = System.Text.Encoding.UTF8.GetBytes(toEncrypt);

            string key = "YOUR_ENCRYPTION_KEY";

            // With hashing, the MD5 digest gives a 16-byte key, which TripleDES accepts. Without
            // hashing the raw UTF-8 bytes are used, so the key string must encode to 16 or 24
            // bytes or setting Key throws.
            if (useHashing)
            {
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                keyArray = hashmd5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
                hashmd5.Clear();
            }
            else
                keyArray = System.Text.Encoding.UTF8.GetBytes(key);

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = keyArray;
            // ECB with PKCS7 padding rounds output up to the next multiple of 8 bytes: 5 bytes
            // become 8, and 8 bytes become 16. No IV is involved, so Decrypt can rebuild the
            // transform from the key alone.
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;

            ICryptoTransform cTransform = tdes.CreateEncryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            tdes.Clear();
            // The ciphertext is returned as Base64; for example, 16 bytes become 24 characters.
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }


        public static string Decrypt(string cipherString, bool useHashing)
        {
            byte[] keyArray;
            // Input must be Base64 as produced by Encrypt, or FromBase64String throws. With no
            // catch here, that exception, or a CryptographicException from a wrong key or flag
            // failing the padding check, reaches the caller.
            byte[] toEncryptArray = Convert.FromBase64String(cipherString);

            string key = "YOUR_ENCRYPTION_KEY";

            if (useHashing)
            {
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                keyArray = hashmd5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
                hashmd5.Clear();
            }
            else
                keyArray = System.Text.Encoding.UTF8.GetBytes(key);

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = keyArray;
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;
            ICryptoTransform cTransform = tdes.CreateDecryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            tdes.Clear();
            return System.Text.Encoding.UTF8.GetString(resultArray);
        }
    }
}
