/*
 * Wraps a web-service proxy (ATMBridge) to answer ATM card requests. The constructor points the
 * proxy at a URL built from a settings file, and every later call goes through that one shared
 * proxy and its credentials. Withdraw and WithdrawMpesa take the LinkedCardInfo produced by
 * GetLinkedCardInfo and compute an available amount from BookBalance and UnclearedEffects. They
 * then use trace-ID checks to skip repeats and confirm reversals, post through a private request
 * method, and report the outcome through ref parameters such as returnCode. Callers work in
 * double, but amounts cross the proxy as decimal, and balances from the service arrive in
 * hundredths.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using ATM_Bridge.ATMWebReference;
namespace ATM_Bridge
{
    public class CoreBankingFunctions
    {

        /// <summary>
        /// Built once in the constructor from the user, password and domain read from settings,
        /// then attached to atmService so every service call carries it.
        /// </summary>
        private System.Net.NetworkCredential credential;
        private AtmProxySetup setup = new AtmProxySetup();
        /// <summary>
        /// Single proxy instance shared by every method in the class; its Url and Credentials are
        /// set in the constructor before any other member can use it.
        /// </summary>
        private ATMBridge atmService = new ATMBridge();

        public CoreBankingFunctions()
        {
            // Settings have to be loaded first, because the credential and URL built below read
            // the values that GetConfigs fills in.
            setup.GetConfigs(@"Settings.txt");
            credential = new System.Net.NetworkCredential(setup.User, setup.Pass, setup.Domain);
            atmService.Url = string.Format("http://{0}:{1}/{2}/WS/{3}/Codeunit/ATMBridge", setup.Server, setup.Port, setup.Instance, setup.CompanyName);
            // PreAuthenticate makes the proxy send the credentials with the first request rather
            // than waiting for an authentication challenge.
            atmService.PreAuthenticate = true;
            atmService.Credentials = credential;
        }

        /// <summary>
        /// Asks the service for the card's linked account, withdraw permission, holder name and
        /// status through the ref strings below, and maps them into a LinkedCardInfo. Withdraw,
        /// WithdrawMpesa and BalanceEnquiry all take this result as their first argument.
        /// Exceptions from the service or from parsing are not caught here and reach the caller.
        /// </summary>
        public LinkedCardInfo GetLinkedCardInfo(string cardNumber)
        {
            string linkedAccountNumber = "";
            // These start values are what gets mapped if the service does not overwrite them: "0"
            // parses to Status 0 and is not "Yes", so the card would count as inactive and unable
            // to withdraw.
            string accountCanWithdraw = "0";
            string cardHolderName = "";
            string status = "0";
            // Begin and Done lines bracket the service call with timestamps to the ten-millionth
            // of a second, showing how long the lookup took.
            Console.WriteLine("Begin\t{0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff"));
            atmService.GetLinkedCardInfo(cardNumber, ref linkedAccountNumber, ref accountCanWithdraw, ref cardHolderName, ref status);
            // Only the exact, case-sensitive string "Yes" sets AccountCanWithdraw to 1, and
            // anything else gives 0. int.Parse throws a FormatException when status is not a whole
            // number.
            LinkedCardInfo lci = new LinkedCardInfo
            {
                LinkedAccountNumber = linkedAccountNumber,
                CardHolderName = cardHolderName,
                AccountCanWithdraw = accountCanWithdraw == "Yes" ? 1 : 0,
                Status = int.Parse(status)
            };
            Console.WriteLine("Done\t{0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff"));
            return lci;
        }

        /// <summary>
        /// Decides and posts a withdrawal or its reversal, writing the results into the ref
        /// parameters; returnCode is the outcome the caller reads. Checks run in this order: blank
        /// linked account, card status 1, withdraw permission, then available funds. Any exception
        /// is logged and becomes code 96 with errorMessage set. That includes a null linked
        /// account, which fails at Trim, and a processCode shorter than two characters.
        /// </summary>
        public void Withdraw(LinkedCardInfo lci, double charges, string tranType, string processCode, string tranDate, string tranTime, string termId, string trace, string reversalTraceId, string cardNumber, string custAcctTo, string transactionDescription, double amount, string atmLocation, string cardAcceptorterminalId, ref double availableAmount, ref double ledgerAmount, ref string narrative, ref int returnCode, ref int retError, ref string errorMessage, bool isReversal, int iTransType, string isCoopBankAtm, string refNo)
        {
            try
            {
                string linkedAccountNumber = lci.LinkedAccountNumber;
                // A blank or whitespace-only account ends the call before any balance lookup.
                // Reversals still get 22, and other requests get 23.
                if (linkedAccountNumber.Trim().Length == 0)
                {
                    if (isReversal)
                        returnCode = 22;
                    else
                        returnCode = 23;
                    return;
                }
                transactionDescription = CommonFunctions.TitleCase(transactionDescription);
                // Stays "0" for a normal posting and is set to "1" just before a reversal is
                // posted; it goes to the service as a string flag.
                string reversed = "0";
                // Status 1 is the only value that allows a lookup or posting. Any other status
                // gives 22 for a reversal and 23 otherwise.
                if (lci.Status == 1)
                {
                    if (lci.AccountCanWithdraw != 1)
                    {
                        if (isReversal)
                            returnCode = 22;
                        else
                            returnCode = 76;
                    }
                    else
                    {
                        // Example: a book balance of 1500, charges of 30 and uncleared effects of
                        // 250 give an available amount of 1500 - (30 + 250) = 1220. Charges are
                        // taken off before the funds check, so the amount plus charges must be
                        // covered.
                        ledgerAmount = BookBalance(cardNumber);
                        availableAmount = ledgerAmount - (charges + UnclearedEffects(cardNumber));
                        // Substring throws for a processCode under two characters; the catch below
                        // turns that into code 96.
                        if (processCode.Substring(0, 2) == "81")
                            narrative = "Airtime Purchase";
                        else
                            narrative = "ATM Cash W/D";
                        // The check uses >=, so an amount equal to the available amount passes
                        // (1220 against 1220 is allowed).
                        if (availableAmount >= amount)
                        {
                            if (isReversal)
                            {
                                // A reversal is posted only when the original trace was recorded
                                // for this account and amount and no reversal of it exists yet. A
                                // repeated reversal request therefore posts nothing.
                                if (TraceIdExists(reversalTraceId, linkedAccountNumber, amount))
                                {
                                    if (!ReversalTraceIdExists(reversalTraceId, linkedAccountNumber, amount))
                                    {
                                        // The negated amount together with reversed "1" is what
                                        // marks the posting as a reversal. The same negated value
                                        // is then used in the balance update below.
                                        amount = amount * -1;
                                        reversed = "1";
                                        RequestWithdrawal(tranType, processCode, termId, trace, reversalTraceId, reversed, cardNumber, transactionDescription, amount, atmLocation, cardAcceptorterminalId, iTransType, isCoopBankAtm, refNo, linkedAccountNumber);
                                    }
                                }
                            }
                            else
                            {
                                // A trace already recorded for this account and amount counts as a
                                // repeat and is not posted again. The request still ends with code
                                // 22.
                                if (!TraceIdExists(trace, linkedAccountNumber, amount))
                                {
                                    reversed = "0";
                                    RequestWithdrawal(tranType, processCode, termId, trace, reversalTraceId, reversed, cardNumber, transactionDescription, amount, atmLocation, cardAcceptorterminalId, iTransType, isCoopBankAtm, refNo, linkedAccountNumber);
                                }
                            }
                            // Runs whether or not anything was posted. Example: a withdrawal gives
                            // 1220 - 1000 = 220; after a reversal amount is -1000, so 1220 -
                            // (-1000) = 2220.
                            availableAmount = availableAmount - amount;
                            returnCode = 22;
                        }
                        else
                        {
                            // With funds short, a reversal can still be posted, under the same
                            // trace checks as above; a plain withdrawal gets 51.
                            if (isReversal && TraceIdExists(reversalTraceId, linkedAccountNumber, amount) && !ReversalTraceIdExists(reversalTraceId, linkedAccountNumber, amount))
                            {
                                amount = amount * -1;
                                reversed = "1";
                                RequestWithdrawal(tranType, processCode, termId, trace, reversalTraceId, reversed, cardNumber, transactionDescription, amount, atmLocation, cardAcceptorterminalId, iTransType, isCoopBankAtm, refNo, linkedAccountNumber);
                                returnCode = 22;
                            }
                            else
                                returnCode = 51;
                            // Overrides the 51 set just above, so in this branch a reversal always
                            // ends with 22, whether or not it was posted.
                            if (isReversal)
                                returnCode = 22;
                        }
                    }
                }
                else
                {
                    if (isReversal)
                        returnCode = 22;
                    else
                        returnCode = 23;
                }
            }
            catch (Exception err)
            {
                // Data is cleared after logging, and the exception is not rethrown. The caller
                // sees only returnCode 96 and errorMessage, and any ref outputs set before the
                // failure keep their values.
                CommonFunctions.Logexception(err, "Withdrawal");
                errorMessage = err.Message;
                returnCode = 96;
                err.Data.Clear();
            }
        }

        /// <summary>
        /// Forwards one posting to the service. The ref arguments are this method's own parameter
        /// copies, so whatever the service writes back into them never reaches Withdraw. The
        /// double-to-decimal cast throws OverflowException for NaN, infinity or values outside the
        /// decimal range.
        /// </summary>
        private void RequestWithdrawal(string tranType, string processCode, string termId, string trace, string reversalTraceId, string reversed, string cardNumber, string transactionDescription, double amount, string atmLocation, string cardAcceptorterminalId, int iTransType, string isCoopBankAtm, string refNo, string cardAccountNumber)
        {
            string transType = iTransType.ToString();
            decimal amountx = (decimal)amount;
            atmService.Withdraw(ref tranType, ref processCode, ref termId, ref trace, ref reversalTraceId, ref reversed, ref cardNumber, ref transactionDescription, ref amountx, ref atmLocation, ref cardAcceptorterminalId, ref transType, ref isCoopBankAtm, ref refNo, ref cardAccountNumber);
        }

        /// <summary>
        /// Follows the same checks, return codes, funds formula and trace rules as Withdraw, but
        /// posts through RequestWithdrawMpesa. Exceptions are logged here under the name
        /// "WithdrawMpesa" and become code 96.
        /// </summary>
        public void WithdrawMpesa(LinkedCardInfo lci, double charges, string tranType, string processCode, string tranDate, string tranTime, string termId, string trace, string reversalTraceId, string cardNumber, string custAcctTo, string transactionDescription, double amount, string atmLocation, string cardAcceptorterminalId, string phoneNumber, ref double availableAmount, ref double ledgerAmount, ref string narrative, ref int returnCode, ref int retError, ref string errorMessage, bool isReversal, int iTransType, string refNo)
        {
            try
            {
                string reversed = "0";
                string linkedAccountNumber = lci.LinkedAccountNumber;
                // A blank account returns before any service lookup: 22 for a reversal and 23
                // otherwise.
                if (linkedAccountNumber.Trim().Length == 0)
                {
                    if (isReversal)
                        returnCode = 22;
                    else
                        returnCode = 23;
                    return;
                }
                transactionDescription = CommonFunctions.TitleCase(transactionDescription);

                if (lci.Status == 1)
                {
                    if (lci.AccountCanWithdraw != 1)
                    {
                        if (isReversal)
                            returnCode = 22;
                        else
                            returnCode = 76;
                    }
                    else
                    {
                        ledgerAmount = BookBalance(cardNumber);
                        // Same funds formula as Withdraw: the ledger amount minus charges and
                        // uncleared effects.
                        availableAmount = ledgerAmount - (charges + UnclearedEffects(cardNumber));
                        if (processCode.Substring(0, 2) == "81")
                            narrative = "Airtime Purchase";
                        else
                            narrative = "ATM Cash W/D";
                        if (availableAmount >= amount)
                        {
                            if (isReversal)
                            {
                                if (TraceIdExists(reversalTraceId, linkedAccountNumber, amount))
                                {
                                    if (!ReversalTraceIdExists(reversalTraceId, linkedAccountNumber, amount))
                                    {
                                        amount = amount * -1;
                                        reversed = "1";
                                        RequestWithdrawMpesa(tranType, processCode, termId, trace, reversalTraceId, cardNumber, transactionDescription, amount, atmLocation, cardAcceptorterminalId, iTransType, refNo, reversed, linkedAccountNumber);
                                    }
                                }
                            }
                            else
                            {
                                // A trace already recorded is not posted twice, yet the request
                                // still reports 22.
                                if (!TraceIdExists(trace, linkedAccountNumber, amount))
                                {
                                    reversed = "0";
                                    RequestWithdrawMpesa(tranType, processCode, termId, trace, reversalTraceId, cardNumber, transactionDescription, amount, atmLocation, cardAcceptorterminalId, iTransType, refNo, reversed, linkedAccountNumber);
                                }
                            }
                            // Runs even when a repeated trace or a failed reversal check meant
                            // nothing was posted. A posted reversal adds the amount back, because
                            // amount is negative by this point.
                            availableAmount = availableAmount - amount;
                            returnCode = 22;
                        }
                        else
                        {
                            // Here the reversal case is its own block that always ends with 22.
                            // This gives the same result as Withdraw's override, while a plain
                            // withdrawal gets 51.
                            if (isReversal)
                            {
                                if (TraceIdExists(reversalTraceId, linkedAccountNumber, amount) && !ReversalTraceIdExists(reversalTraceId, linkedAccountNumber, amount))
                                {
                                    amount = amount * -1;
                                    reversed = "1";
                                    RequestWithdrawMpesa(tranType, processCode, termId, trace, reversalTraceId, cardNumber, transactionDescription, amount, atmLocation, cardAcceptorterminalId, iTransType, refNo, reversed, linkedAccountNumber);
                                }
                                returnCode = 22;
                            }
                            else
                                returnCode = 51;
                        }
                    }
                }
                else
                {
                    if (isReversal)
                        returnCode = 22;
                    else
                        returnCode = 23;
                }

            }
            catch (Exception err)
            {
                CommonFunctions.Logexception(err, "WithdrawMpesa");
                errorMessage = err.Message;
                returnCode = 96;
                err.Data.Clear();
            }
        }

        /// <summary>
        /// The proxy's WithdrawMpesa call has no reversal-trace argument and takes reversed near
        /// the end, so the argument order differs from RequestWithdrawal. Values written back into
        /// the ref copies are discarded.
        /// </summary>
        private void RequestWithdrawMpesa(string tranType, string processCode, string termId, string trace, string reversalTraceId, string cardNumber, string transactionDescription, double amount, string atmLocation, string cardAcceptorterminalId, int iTransType, string refNo, string reversed, string cardAccountNumber)
        {
            string transType = iTransType.ToString();
            decimal amountx = (decimal)amount;
            atmService.WithdrawMpesa(ref tranType, ref processCode, ref termId, ref trace, ref cardNumber, ref transactionDescription, ref amountx, ref atmLocation, ref cardAcceptorterminalId, ref transType, ref refNo, ref reversed, ref cardAccountNumber);
        }

        /// <summary>
        /// Reports balances without posting anything. Unlike the withdrawal methods, it returns 23
        /// for a blank account or an inactive card whatever isReversal is. It computes
        /// availableAmount as the ledger amount minus uncleared effects, with no charges: a ledger
        /// of 1500 and uncleared effects of 250 give 1250. Failures are logged and become code 96.
        /// </summary>
        public void BalanceEnquiry(LinkedCardInfo lci, string tranType, string processCode, string tranDate, string tranTime, string termId, string trace, string reversalTraceId, string cardNumber, string custAcctTo, string transactionDescription, double amount, string atmLocation, ref double availableAmount, ref double ledgerAmount, ref string narrative, ref int returnCode, ref int retError, ref string errorMessage, bool isReversal)
        {
            try
            {
                string linkedAccountNumber = lci.LinkedAccountNumber;
                if (linkedAccountNumber.Trim().Length == 0)
                {
                    returnCode = 23;
                    return;
                }

                if (lci.Status == 1)
                {
                    if (lci.AccountCanWithdraw != 1)
                        returnCode = 76;
                    else
                    {
                        ledgerAmount = BookBalance(cardNumber);
                        availableAmount = ledgerAmount - UnclearedEffects(cardNumber);
                        // The narrative follows the same processCode rule as the withdrawals, and
                        // a code under two characters throws into the catch.
                        if (processCode.Substring(0, 2) == "81")
                            narrative = "Airtime Purchase";
                        else
                            narrative = "ATM Cash W/D";
                        returnCode = 22;
                    }
                }
                else
                {
                    returnCode = 23;
                }
            }
            catch (Exception err)
            {
                CommonFunctions.Logexception(err, "BalanceEnquiry");
                errorMessage = err.Message;
                returnCode = 96;
                err.Data.Clear();
            }
        }

        /// <summary>
        /// Fetches the book balance as a string in hundredths, divides it by 100 and flips the
        /// sign. Example: success "1" and balance "-150000" give -1500, which is returned as 1500.
        /// If success is not "1" or the text does not parse, 0 is returned. Errors are logged and
        /// rethrown, so the calling method's catch turns them into 96.
        /// </summary>
        public double BookBalance(string cardNumber)
        {
            double bookBalance = 0;
            double balanceAmount = 0;
            string bookBalanceSuccess = "0";
            string balance = "";
            try
            {
                atmService.GetBookBalance(cardNumber, ref bookBalanceSuccess, ref balance);
                if (bookBalanceSuccess == "1")
                {
                    double.TryParse(balance, out balanceAmount);
                    if (balanceAmount != 0)
                        bookBalance = balanceAmount / 100;
                }
            }
            catch (Exception err)
            {
                CommonFunctions.Logexception(err, "BookBalance");
                err.Data.Clear();
                throw;
            }
            return bookBalance * -1;
        }

        /// <summary>
        /// Fetches uncleared effects in hundredths and divides by 100, so "25000" becomes 250. Text
        /// that does not parse leaves 0. Exceptions are logged and rethrown to the caller.
        /// </summary>
        public double UnclearedEffects(string cardAccountNumber)
        {
            double unclearedEffects = 0;
            double unclearedEffectsAm = 0;
            string unclearedEffectsStr = "";
            try
            {
                atmService.GetUnclearedEffects(cardAccountNumber, ref unclearedEffectsStr);
                double.TryParse(unclearedEffectsStr, out unclearedEffectsAm);
                if (unclearedEffectsAm != 0)
                    unclearedEffects = unclearedEffectsAm / 100;
            }
            catch (Exception err)
            {
                CommonFunctions.Logexception(err, "UnclearedEffects");
                err.Data.Clear();
                throw;
            }
            return unclearedEffects;
        }

        /// <summary>
        /// Asks the service whether a posting with this trace ID, account and amount already
        /// exists. The withdrawal methods pass the linked account number here: before posting, to
        /// skip repeats, and before reversing, to confirm the original. The amount is cast to
        /// decimal first.
        /// </summary>
        public bool TraceIdExists(string traceIdx, string customerNo, double amount)
        {
            bool exists = false;
            try
            {
                decimal amountx = (decimal)amount;
                exists = atmService.TraceIdExists(ref traceIdx, ref customerNo, ref amountx);
            }
            catch (Exception err)
            {
                CommonFunctions.Logexception(err);
                err.Data.Clear();
                throw;
            }
            return exists;
        }
        /// <summary>
        /// Asks whether a reversal already exists for this trace, account and amount. The
        /// withdrawal methods call it with the positive amount, before it is negated.
        /// </summary>
        public bool ReversalTraceIdExists(string reversalTraceIdx, string customerNo, double amount)
        {
            bool exists = false;
            try
            {
                exists = atmService.ReversalTraceIdExists(reversalTraceIdx, customerNo, (decimal)amount);
            }
            catch (Exception err)
            {
                CommonFunctions.Logexception(err, "ReversalTraceIdExists");
                err.Data.Clear();
                throw;
            }
            return exists;
        }

        /// <summary>
        /// Returns the fixed value 500 for any card number given.
        /// </summary>
        public static double MinimumAccountBalance(string cardNumber)
        {
            double minimumAccountBalance = 0;
            try
            {
                minimumAccountBalance = 500;
            }
            catch (Exception err)
            {
                err.Data.Clear();
            }
            return minimumAccountBalance;
        }
        /// <summary>
        /// Gets the total charges for a transaction type and amount from the service. Nothing is
        /// caught, so exceptions reach the caller directly.
        /// </summary>
        public double ChargesTotalAmount(int transactionType, double amount)
        {
            return (double)atmService.ChargesTotalAmount(transactionType, (decimal)amount);
        }
        public void RequestAuditTrail(string processingCode, string transactionAmount, string cardholderBilling, string transmissionDateTime, string conversionRate, string systemTraceAuditNo, string dateTimeLocal, string expiryDate, string posEntryMode, string functionCode, string posCaptureCode, string transactionFee, string settlementFee, string settlementProcessingFee, string acquiringInstitutionIdCode, string forwardingInstitutionIdCode, string transaction2Data, string retrievalReferenceNo, string authorisationIdResponse, string responseCode, string cardAcceptorTerminalId, string cardAcceptorIdCode, string cardAcceptorNameLocation, string additionalDataPrivate, string transactionCurrencyCode, string settlementCurrencyCode, string cardholderBillingCurCode, string responseIndicator, string serviceIndicator, string replacementAmounts, string receivingInstitutionIdCode, string accountIdentification2, string accountNo, string transactionType, string bitmapHexa, string bitmapBinary)
        {
        }
        /// <summary>
        /// Logs an ATM request through the service with balanceType 0, successCode "0" and an empty
        /// retrieval reference. The integer transaction type is sent as its decimal string.
        /// </summary>
        public void LogRequestAuditTrail(string cardAccountNumber, string atmCardNo, double atmAmount, string atmUnitId,
            string atmLocation, int transactionTypeX, string atmTraceId)
        {
            decimal amountx = (decimal)atmAmount;
            int balanceType = 0;
            string successCode = "0";
            string transactionType = transactionTypeX.ToString();
            string retrievalReferenceNo = string.Empty;
            atmService.LogAtmRequest(ref balanceType, ref successCode, ref cardAccountNumber, ref atmCardNo, ref amountx, ref atmUnitId,
                ref atmLocation, ref transactionType, ref atmTraceId, ref retrievalReferenceNo);
        }
        /// <summary>
        /// Takes the amount as text. decimal.Parse uses the current culture and throws on empty or
        /// non-numeric input before the service is called.
        /// </summary>
        public void LogAtmRequest(int balanceType, string successCode, string savingsAccNumm, string atmCardNo, string atmAmount, string atmUnitId,
            string atmLocation, string transactionTypeX, string atmTraceId, string retrievalReferenceNo)
        {
            decimal amountx = decimal.Parse(atmAmount);
            atmService.LogAtmRequest(ref balanceType, ref successCode, ref savingsAccNumm, ref atmCardNo, ref amountx, ref atmUnitId,
                ref atmLocation, ref transactionTypeX, ref atmTraceId, ref retrievalReferenceNo);
        }

        /// <summary>
        /// Reads the mini-statement from the service as JSON and deserializes it into Transactions,
        /// which expects an object holding a "Transactions" array.
        /// </summary>
        internal Transactions GetAccountMinistatement(string cardNumber)
        {
            string success = "0";
            string ministatementJson = "";
            atmService.GetAccountMinistatement(cardNumber, ref success, ref ministatementJson);
            return JsonConvert.DeserializeObject<Transactions>(ministatementJson);
        }
    }
    /// <summary>
    /// Card lookup result passed into the withdrawal and balance methods. Status 1 marks a usable
    /// card, and AccountCanWithdraw holds 1 or 0.
    /// </summary>
    public class LinkedCardInfo
    {
        public string LinkedAccountNumber { get; set; }
        public int Status { get; set; }
        public int AccountCanWithdraw { get; set; }
        public string CardHolderName { get; set; }
    }
    public class Transactions
    {
        /// <summary>
        /// Maps the JSON key "Transactions" onto this list.
        /// </summary>
        [JsonProperty("Transactions")]
        public List<AccountMinistatement> TransactionsList { get; set; }
    }

    public class AccountMinistatement
    {
        public string transactionID { get; set; }
        /// <summary>
        /// Nullable, so a null value in the JSON deserializes without error.
        /// </summary>
        public DateTime? postingDate { get; set; }
        public DateTime? postingTime { get; set; }
        public int amount { get; set; }
    }
}
