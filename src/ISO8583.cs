/*
 * Parses and answers ISO 8583 style text messages in which four length digits come first, then a
 * four-character MTI, then a 32-digit hex bitmap, then the field data. DecodeRequest reads that
 * layout into a field array and instance fields, looks up the linked card, classifies the request
 * and logs it. Encode turns the same state into a reply through ResponseBalance or
 * ResponseMiniStatement, which post through CoreBankingFunctions and rebuild the bitmap and
 * fields. Because one set of instance fields carries a message from decode to encode, an instance
 * handles one message at a time, and EncodeResponse chains the two calls in that order. Echo and
 * sign-on helpers build network messages without touching that state.
 */
using System;
using System.Text;

namespace ATM_Bridge
{
    /// <summary>
    /// Instances hold the decoded state of the message now being handled, from DecodeRequest
    /// through to its reply. The static members are the classifiers, descriptions and field-layout
    /// tables, which need no state and can be called without an instance.
    /// </summary>
    class ISO8583
    {
		/// <summary>
		/// Gateway to the core banking calls used here: linked-card lookup, Withdraw,
		/// WithdrawMpesa, BalanceEnquiry, charge totals, statement and balance reads, and the
		/// request and audit logs. It is created once per instance and reused for every message
		/// that instance handles.
		/// </summary>
		CoreBankingFunctions crbf = new CoreBankingFunctions();
        /// <summary>
        /// Selects the posting path inside ResponseBalance. Its integer value is also the first
        /// argument of LogAtmRequest, so inserting or reordering members changes the number written
        /// to that log for every later member.
        /// </summary>
        public enum EBALANCE
        {
            BalBalance, BalMiniStatement, BalCashWithdrawalCoop, BalCashWithdrawalVisa, BalReversal,BalUtilityPayment,
            BalPosNormalPurchase, BalMPesaWithdrawal, BalAirtimeTopup, BalPosSchoolPayment, BalPosPurchaseWithCashBack,
            BalPosCashDeposit, BalPosBenefitCashWithdrawal, BalPosCashDepositToCard,BalPosmBanking,BalPosCashWithdrawal,
            BalPosBalance,BalPosMiniStatement
        };

        /// <summary>
        /// Result of classifying a request. MtUnknown (-1) means neither classifier matched; Encode
        /// has no case for it, so such a message gets an empty reply unless its MTI is 1420 or
        /// 1421. RequestDescription turns each value into the text shown in logs.
        /// </summary>
        public enum EMSGTYPE
        {
            MtUnknown = -1, MtRequestMiniStatement, MtRequestCheckBalance, MtRequestCashWithdrawalCoop, MtRequestCashWithdrawalVisa,
            MtRequestReversal, MtRequestPos, MtRequestMPesaWd, MtRequestAirtimeTopup, MtUtilityPayment, MtSupermarket,
            MtPosSchoolPayment, MtPosPurchaseWithCashBack, MtPosCashWithdrawal, MtPosCashDeposit, MtPosBenefitCashWithdrawal,
            MtPosCashDepositToCard,MtPosmBanking,MtPosBalanceEnquiry,MtPosMiniStatement
        }

        /// <summary>
        /// Where the card acceptor sits, set in DecodeRequest from substrings of field 42.
        /// PvAtmLobby is the value kept when none of the tested substrings appear.
        /// </summary>
        public enum EPOSVENDOR
        {
            PvAtmLobby, PvAgentBanking, PvCoopBranch, PvSaccoPos
        }

        /// <summary>
        /// Posting result code from the last core banking call in ResponseBalance; it selects the
        /// one-character id that ResponseBalance passes to LogAtmRequest.
        /// </summary>
        private int _returnCodeFromDb = 0;
        /// <summary>
        /// Transaction type number for the request log and audit trail. Each posting branch sets
        /// its own value: 0 for a balance enquiry, 1 or 17 for a mini statement, and 2 to 6 for the
        /// other postings.
        /// </summary>
        private int _transactionTypeX = 0;

        private string _transactionType = string.Empty;

        /// <summary>
        /// The bitmap as received (32 hex digits) and the same bitmap as a 128-character string of
        /// 0 and 1, both passed to the request audit trail.
        /// </summary>
        private string _bitmapHexa = string.Empty;
        private string _bitmapBinary = string.Empty;

        private string _processingCode = string.Empty;

        private string _cardholderBilling = string.Empty;

        private string _transmissionDateTime = string.Empty;

        private string _conversionRate = string.Empty;

        private string _systemTraceAuditNo = string.Empty;

        private string _dateTimeLocal = string.Empty;

        private string _expiryDate = string.Empty;

        private string _posEntryMode = string.Empty;

        private string _functionCode = string.Empty;

        private string _posCaptureCode = string.Empty;

        private string _transactionFee = string.Empty;

        private string _settlementFee = string.Empty;

        private string _settlementProcessingFee = string.Empty;

        private string _settlementCurrencyCode = string.Empty;

        private string _acquiringInstitutionIdCode = string.Empty;

        private string _forwardingInstitutionIdCode = string.Empty;

        /// <summary>
        /// Field 35 value; Masked stars out every occurrence of it in logged text. It isn't cleared
        /// between messages, so it keeps the previous value when a message lacks field 35.
        /// </summary>
        private string _transaction2Data = string.Empty;

        private string _retrievalReferenceNo = string.Empty;

        private string _authorisationIdResponse = string.Empty;

        private string _responseCode = string.Empty;

        private string _cardAcceptorTerminalId = string.Empty;

        private string _cardAcceptorIdCode = string.Empty;

        private string _cardAcceptorNameLocation = string.Empty;

        private string _additionalDataPrivate = string.Empty;

        private string _transactionCurrencyCode = string.Empty;

        private string _cardholderBillingCurCode = string.Empty;

        private string _responseIndicator = string.Empty;

        private string _serviceIndicator = string.Empty;

        private string _replacementAmounts = string.Empty;

        private string _receivingInstitutionIdCode = string.Empty;

        private string _accountIdentification2 = string.Empty;

        private string _accountNo = string.Empty;

        private string _fld26 = string.Empty;

        /// <summary>
        /// Copies of fields 26, 41, 42, 94 and 98 kept under short names; 41, 42 and 94 are what
        /// the classifiers and the POS-marker checks test by substring.
        /// </summary>
        private string _fld41 = string.Empty;

        private string _fld42 = string.Empty;

        private string _fld94 = string.Empty;

        private string _fld98 = string.Empty;

        //The following are to provide variables for traffic
        private string _atmTraceId = string.Empty;
        /// <summary>
        /// Characters 4 to 9 of field 56, used as the reversal trace id and checked by
        /// ReversalTraceIdExists before a reversal is logged. It isn't reset with the other traffic
        /// fields, so it keeps its last value when field 56 is absent.
        /// </summary>
        private string _atmTraceIdRev = "";
        private string _atmUnitId = "";
        private string _atmPostingS = "";
        private string _atmCardNo = "";
        private string _atmDescription = "";
        private string _atmTransTime = "";
        private string _atmLocation = "";
        private string _atmMpesaPhoneNumber = "";
        /// <summary>
        /// Holds the field 41 value after decoding; ResponseBalance compares it with MPMOBILE or
        /// its first six characters with MOBILE to pick the posting call.
        /// </summary>
        private string _atmMpesaTransactionDescription = "";

        /// <summary>
        /// Processing code: the full field 3 value after DecodeRequest and after the start of
        /// Encode, cut down to its first two digits inside ResponseBalance.
        /// </summary>
        private string _procCode = "";

        /// <summary>
        /// Posting result code as text, set by ResponseBalance; Encode then replaces it with the
        /// three-digit response code written into field 39.
        /// </summary>
        private string _finalReturnValue = "";

        /// <summary>
        /// Card and linked account details. The empty default is what posting and logging see until
        /// a request has been decoded and GetLinkedCardInfo has returned.
        /// </summary>
        private LinkedCardInfo _lci = new LinkedCardInfo() { AccountCanWithdraw = 0, LinkedAccountNumber = string.Empty, CardHolderName = string.Empty, Status = 0 };

        /// <summary>
        /// Amount in major units, field 4 or field 6 divided by 100.
        /// </summary>
        private double _atmAmount = 0;

        /// <summary>
        /// Count of set bits in the bitmap, bit 1 included. It sizes the decoded field array and
        /// bounds the loops in DecodeRequest and EchoToOutputDevices.
        /// </summary>
        private int _totalFields = 0;

        /// <summary>
        /// Set only when DecodeRequest runs with request true; Encode dispatches on it, so a reply
        /// decode leaves the previous request's type in place.
        /// </summary>
        private EMSGTYPE _isoMessageType = EMSGTYPE.MtUnknown;

        public static string TranType = "";

        /// <summary>
        /// Message type ids used in replies. ResponseBalance picks a response id from the second
        /// group by balance type, and ResponseMiniStatement always answers with
        /// MtidResponseMiniStatement.
        /// </summary>
        public static string MtidRequestMiniStatement => "1100";
        public static string MtidRequestCheckBalance => "02881100";
        public static string MtidRequestReversal => "04061420";
        public static string MtidRequestPos => "1100";
        public static string MtidRequestMPesaWd => "1200";
        public static string MtidRequestAirtimeTopup => "1200";

        public static string MtidResponseMiniStatement => "1110";
        public static string MtidResponseCheckBalance => "1110";
        public static string MtidResponseCashWithdrawalCoop => "1210";
        public static string MtidResponseCashWithdrawalVisa => "1110";
        public static string MtidResponseReversalRequest => "1430";
        public static string MtidResponsePos => "1110";
        public static string MtidResponseMPesaWd => "1210";
        public static string MtidResponseAirtimeTopup => "1210";

        /// <summary>
        /// First classifier: looks only at the two-digit processing code and substrings of fields
        /// 41, 42 and 94, and returns MtUnknown when no rule matches so that
        /// GetThisRequestMessageType can fall back to the MTI-based overload. Example: code 21,
        /// field 94 without 40401PISO or RTPSID9900, and field 41 containing MPOS gives
        /// MtPosmBanking.
        /// </summary>
        public static EMSGTYPE GetMessageType(string procCode, string field41, string field42, string field94)
        {
            EMSGTYPE msgType = EMSGTYPE.MtUnknown; //MtUnknown;
            try
            {
                switch (procCode)
                {
                    // With the 40401PISO marker in field 94 the request is a plain POS request
                    // only when field 41 doesn't also contain that marker; if it does, the result
                    // stays MtUnknown. Without the marker, a school payment needs RTPSID9900 in
                    // field 94 and SCH in field 42.
                    case "00":
                        if (field94.Contains("40401PISO"))
                        {
                            if (!field41.Contains("40401PISO"))
                                msgType = EMSGTYPE.MtRequestPos;
                        }
                        else if (field94.Contains("RTPSID9900") && field42.Contains("SCH"))
                        {
                            msgType = EMSGTYPE.MtPosSchoolPayment;
                        }
                        break;
                    // Codes 01, 09 and 15 each give one POS type, and only when field 94 carries
                    // the 40401PISO marker; otherwise they fall to the MTI classifier.
                    case "01":
                        if (field94.Contains("40401PISO"))
                            msgType = EMSGTYPE.MtPosCashWithdrawal;
                        break;
                    case "09":
                        if (field94.Contains("40401PISO"))
                            msgType = EMSGTYPE.MtPosPurchaseWithCashBack;
                        break;
                    // The three deposit rules are tried in order, so the 40401PISO marker in field
                    // 94 wins over the RTPSID9900 rule, which in turn wins over an MPOS terminal
                    // id.
                    case "21":
                        if (field94.Contains("40401PISO"))
                            msgType = EMSGTYPE.MtPosCashDeposit;
                        else if (field94.Contains("RTPSID9900") && field42.Contains("0002P001"))
                            msgType = EMSGTYPE.MtPosCashDepositToCard;
                        else if (field41.Contains("MPOS"))
                            msgType = EMSGTYPE.MtPosmBanking;
                        break;
                    case "15":
                        if (field94.Contains("40401PISO"))
                            msgType = EMSGTYPE.MtPosBenefitCashWithdrawal;
                        break;
                    // Balance and mini-statement codes are claimed here only for terminals whose
                    // id contains POS and whose field 94 has the marker; ATM terminals fall
                    // through to the MTI classifier, where 1100 with code 31 gives
                    // MtRequestCheckBalance.
                    case "31":
                        if (field41.Contains("POS") && field94.Contains("40401PISO"))
                            msgType = EMSGTYPE.MtPosBalanceEnquiry;
                        break;
                    case "37":
                        if (field41.Contains("POS") && field94.Contains("40401PISO"))
                            msgType = EMSGTYPE.MtPosMiniStatement;
                        break;
                }
            }
            catch (Exception ex)
            {
                // A null field argument makes Contains throw before any assignment in that branch;
                // the exception is discarded and the result stays MtUnknown.
                ex.Data.Clear();
            }
            return msgType;
        }

        /// <summary>
        /// Fallback classifier keyed on the MTI first and the processing code second. Requests and
        /// their responses map alike (1100 and 1110, 1200 and 1210), and 1420, 1421, 1430 and 0000
        /// all give MtRequestReversal. Any MTI not listed, and 1200 or 1210 with a code other than
        /// 00, 01 or 56, stay MtUnknown.
        /// </summary>
        public static EMSGTYPE GetMessageType(string mti, string procCode, string field41, string field42, string field94)
        {
            EMSGTYPE msgType = EMSGTYPE.MtUnknown; //MtUnknown;
            try
            {
                switch (mti)
                {
                    // Under 1100 codes 30 and 31 are balance enquiries, 01 an ATM withdrawal and
                    // 00 a POS request; any other code, such as 37, is taken as a mini statement.
                    case "1100":
                        switch (procCode)
                        {
                            case "30":
                                msgType = EMSGTYPE.MtRequestCheckBalance;
                                break;
                            case "31":
                                msgType = EMSGTYPE.MtRequestCheckBalance;
                                break;
                            case "01":
                                msgType = EMSGTYPE.MtRequestCashWithdrawalVisa;
                                break;
                            case "00":
                                msgType = EMSGTYPE.MtRequestPos;
                                break;
                            default:
                                msgType = EMSGTYPE.MtRequestMiniStatement;
                                break;
                        }
                        break;
                    case "1110":
                        switch (procCode)
                        {
                            case "30":
                                msgType = EMSGTYPE.MtRequestCheckBalance;
                                break;
                            case "31":
                                msgType = EMSGTYPE.MtRequestCheckBalance;
                                break;
                            case "01":
                                msgType = EMSGTYPE.MtRequestCashWithdrawalVisa;
                                break;
                            case "00":
                                msgType = EMSGTYPE.MtRequestPos;
                                break;
                            default:
                                msgType = EMSGTYPE.MtRequestMiniStatement;
                                break;
                        }
                        break;
                    // MTIs 1101 and 1111 are balance enquiries whatever the processing code.
                    case "1101":
                        msgType = EMSGTYPE.MtRequestCheckBalance;
                        break;
                    // Codes 01 and 56 are withdrawals. Code 00 is a utility payment only from a
                    // terminal whose id contains ATM with RTPSID in field 94; otherwise it becomes
                    // MtRequestMPesaWd, which Encode splits again by whether the raw message
                    // contains MOBILE.
                    case "1200":
                        if (procCode == "01" || procCode == "56")
                            msgType = EMSGTYPE.MtRequestCashWithdrawalCoop;
                        else if (procCode == "00")
                        {
                            if (field41.Contains("ATM") && field94.Contains("RTPSID"))
                                msgType = EMSGTYPE.MtUtilityPayment;
                            else
                                msgType = EMSGTYPE.MtRequestMPesaWd;
                        }
                        break;
                    case "1111":
                        msgType = EMSGTYPE.MtRequestCheckBalance;
                        break;
                    case "1210":
                        if (procCode == "01" || procCode == "56")
                            msgType = EMSGTYPE.MtRequestCashWithdrawalCoop;
                        else if (procCode == "00")
                        {
                            if (field41.Contains("ATM") && field94.Contains("RTPSID"))
                                msgType = EMSGTYPE.MtUtilityPayment;
                            else
                                msgType = EMSGTYPE.MtRequestMPesaWd;
                        }
                        break;
                    // All listed reversal ids give the same type; Encode sends 1420 and 1421 to
                    // the reversal path even without this mapping.
                    case "1420":
                        msgType = EMSGTYPE.MtRequestReversal;
                        break;
                    case "1421":
                        msgType = EMSGTYPE.MtRequestReversal;
                        break;
                    case "0000":
                        msgType = EMSGTYPE.MtRequestReversal;
                        break;
                    case "1430":
                        msgType = EMSGTYPE.MtRequestReversal;
                        break;
                }
            }
            catch (Exception ex)
            {
                ex.Data.Clear();
            }
            return msgType;
        }

        //1101=1;   1200=2;   1420=3;   1421=3
        public static int MessageTypeNumber(string mti, string procCode)
        {
            int msgType = -1; //Unknown;
            try
            {
                switch (mti)
                {
                    case "1100":
                        if (procCode == "30" || procCode == "31")
                            msgType = 1;
                        else if (procCode == "01")
                            msgType = 2;
                        else
                            msgType = 0;
                        break;
                    case "1101":
                        msgType = 1;
                        break;
                    case "1200":
                        msgType = 2;
                        break;
                    case "1420":
                    case "1421":
                        msgType = 3;
                        break;
                }
            }
            catch (Exception ex)
            {
                ex.Data.Clear();
            }
            return msgType;
        }

        /// <summary>
        /// Display text for logs. Each text ends with a space because EchoToOutputDevices appends
        /// Request or Response directly, e.g. "Reversal Request". MtUnknown has no case and gives
        /// an empty string.
        /// </summary>
        public static string RequestDescription(EMSGTYPE messageType)
        {
            string desc = "";
            try
            {
                switch (messageType)
                {
                    case EMSGTYPE.MtRequestMiniStatement:
                        desc = "Mini-Statements ";
                        break;
                    case EMSGTYPE.MtRequestCheckBalance:
                        desc = "Balance Inquiry ";
                        break;
                    case EMSGTYPE.MtRequestCashWithdrawalCoop:
                        desc = "Cash Withdrawal - Coop Bank ATM ";
                        break;
                    case EMSGTYPE.MtRequestCashWithdrawalVisa:
                        desc = "Cash Withdrawal - Visa ATM ";
                        break;
                    case EMSGTYPE.MtRequestReversal:
                        desc = "Reversal ";
                        break;
                    case EMSGTYPE.MtRequestPos:
                        desc = "Point-Of-Sale ";
                        break;
                    case EMSGTYPE.MtRequestMPesaWd:
                        desc = "MPesa Withdrawal ";
                        break;
                    case EMSGTYPE.MtRequestAirtimeTopup:
                        desc = "Airtime Topup ";
                        break;
                    case EMSGTYPE.MtUtilityPayment:
                        desc = "Utility Payment ";
                        break;
                    case EMSGTYPE.MtPosSchoolPayment:
                        desc = "POS - School Payment ";
                        break;
                    case EMSGTYPE.MtPosPurchaseWithCashBack:
                        desc = "POS - Purchase With Cash Back ";
                        break;
                    case EMSGTYPE.MtPosCashDeposit:
                        desc = "POS - Cash Deposit ";
                        break;
                    case EMSGTYPE.MtPosBenefitCashWithdrawal:
                        desc = "POS - Benefit Cash Withdrawal ";
                        break;
                    case EMSGTYPE.MtPosCashDepositToCard:
                        desc = "POS - Cash Deposit to Card ";
                        break;
                    case EMSGTYPE.MtPosmBanking:
                        desc = "POS - M Banking ";
                        break;
                    case EMSGTYPE.MtPosCashWithdrawal:
                        desc = "POS - Cash Withdrawal ";
                        break;
                    case EMSGTYPE.MtPosBalanceEnquiry:
                        desc = "POS - Balance Enquiry ";
                        break;
                    case EMSGTYPE.MtPosMiniStatement:
                        desc = "POS - Mini Statement ";
                        break;
                }
            }
            catch (Exception ex)
            {
                ex.Data.Clear();
            }
            return desc;
        }

        /// <summary>
        /// Reset to PvAtmLobby each time field 42 is decoded, then changed by the substrings found
        /// in that field.
        /// </summary>
        public EPOSVENDOR PosVendor = EPOSVENDOR.PvAtmLobby;

        /// <summary>
        /// Text flag passed to every Withdraw call; only a field 42 containing POSBR sets it to 1,
        /// and each decoded field 42 resets it to 0 first.
        /// </summary>
        public string IsCoopBank = "0";

        /// <summary>
        /// Current local date as two-digit year, month and day; AuthenticationRequest appends it to
        /// the sign-on message.
        /// </summary>
        string DateYYMMDD
        {
            get
            {
                return System.DateTime.Now.ToString("yyMMdd");
            }
        }

        /// <summary>
        /// Current local date as day, month and two-digit year, passed as the posting date to every
        /// core banking call.
        /// </summary>
        string DateDDMMYY
        {
            get
            {
                return System.DateTime.Now.ToString("ddMMyy");
            }
        }

        /// <summary>
        /// Current local time in 24-hour form with colons, passed as the posting time alongside
        /// DateDDMMYY.
        /// </summary>
        string TimeHHMMSS
        {
            get
            {
                return System.DateTime.Now.ToString("HH:mm:ss");
            }
        }

        /// <summary>
        /// Maps one uppercase hex digit to four bits, e.g. A to 1010 and 7 to 0111. A lowercase
        /// letter or any other character yields an empty string, which leaves the bit string
        /// shorter than 128 characters and shifts every later bit position.
        /// </summary>
        static string HexToBinary(string hex)
        {
            var binary = string.Empty;
            switch (hex)
            {
                case "0":
                    binary = "0000";
                    break;
                case "1":
                    binary = "0001";
                    break;
                case "2":
                    binary = "0010";
                    break;
                case "3":
                    binary = "0011";
                    break;
                case "4":
                    binary = "0100";
                    break;
                case "5":
                    binary = "0101";
                    break;
                case "6":
                    binary = "0110";
                    break;
                case "7":
                    binary = "0111";
                    break;
                case "8":
                    binary = "1000";
                    break;
                case "9":
                    binary = "1001";
                    break;
                case "A":
                    binary = "1010";
                    break;
                case "B":
                    binary = "1011";
                    break;
                case "C":
                    binary = "1100";
                    break;
                case "D":
                    binary = "1101";
                    break;
                case "E":
                    binary = "1110";
                    break;
                case "F":
                    binary = "1111";
                    break;
            }
            return binary;
        }

        /// <summary>
        /// Inverse of HexToBinary for exactly four 0/1 characters, e.g. 1010 to A; any other input
        /// gives an empty string. ResponseBalance and ResponseMiniStatement use it to turn 128 bits
        /// back into 32 hex digits.
        /// </summary>
        static string BinaryToHex(string binary)
        {
            string hexStr = string.Empty;
            switch (binary)
            {
                case "0000":
                    hexStr = "0";
                    break;
                case "0001":
                    hexStr = "1";
                    break;
                case "0010":
                    hexStr = "2";
                    break;
                case "0011":
                    hexStr = "3";
                    break;
                case "0100":
                    hexStr = "4";
                    break;
                case "0101":
                    hexStr = "5";
                    break;
                case "0110":
                    hexStr = "6";
                    break;
                case "0111":
                    hexStr = "7";
                    break;
                case "1000":
                    hexStr = "8";
                    break;
                case "1001":
                    hexStr = "9";
                    break;
                case "1010":
                    hexStr = "A";
                    break;
                case "1011":
                    hexStr = "B";
                    break;
                case "1100":
                    hexStr = "C";
                    break;
                case "1101":
                    hexStr = "D";
                    break;
                case "1110":
                    hexStr = "E";
                    break;
                case "1111":
                    hexStr = "F";
                    break;
            }

            return hexStr;
        }


        /// <summary>
        /// Wrapper over the length table that returns 0 instead of throwing.
        /// </summary>
        private static int FieldLength(int fieldNumber)
        {
            var returnValue = 0;
            try
            {
                returnValue = GetFieldLength(fieldNumber);

                return returnValue;
            }
            catch (Exception ex)
            {
                ex.Data.Clear();
                return returnValue;
            }
        }

        /// <summary>
        /// Length table by field number: the exact size of a fixed field, or a listed maximum for a
        /// variable one. DecodeRequest reads it only for fixed fields, since variable fields carry
        /// their own length. Numbers missing from the switch, such as 62 or 110, return 0, so a set
        /// bit for them consumes no characters.
        /// </summary>
        private static int GetFieldLength(int fieldNumber)
        {
            int returnValue = 0;

            switch (fieldNumber)
            {
                case 1:
                    returnValue = 32;
                    break;
                case 2:
                    returnValue = 18;
                    break;
                case 3:
                    returnValue = 6;
                    break;
                case 4:
                    returnValue = 12;
                    break;
                case 5:
                    returnValue = 12;
                    break;
                case 6:
                    returnValue = 12;
                    break;
                case 7:
                    returnValue = 10;
                    break;
                case 8:
                    returnValue = 8;
                    break;
                case 9:
                    returnValue = 8;
                    break;
                case 10:
                    returnValue = 8;
                    break;
                case 11:
                    returnValue = 6;
                    break;
                case 12:
                    returnValue = 12;
                    break;
                case 13:
                    returnValue = 4;
                    break;
                case 14:
                    returnValue = 4;
                    break;
                case 15:
                    returnValue = 4;
                    break;
                case 16:
                    returnValue = 4;
                    break;
                case 17:
                    returnValue = 4;
                    break;
                case 18:
                    returnValue = 4;
                    break;
                case 19:
                    returnValue = 3;
                    break;
                case 20:
                    returnValue = 3;
                    break;
                case 21:
                    returnValue = 3;
                    break;
                case 22:
                    returnValue = 12;
                    break;
                case 23:
                    returnValue = 3;
                    break;
                case 24:
                    returnValue = 3;
                    break;
                case 25:
                    returnValue = 4;
                    break;
                case 26:
                    returnValue = 4;
                    break;
                case 27:
                    returnValue = 1;
                    break;
                case 28:
                    returnValue = 6;
                    break;
                case 29:
                    returnValue = 3;
                    break;
                case 30:
                    returnValue = 8;
                    break;
                case 31:
                    returnValue = 8;
                    break;
                case 32:
                    returnValue = 8;
                    break;
                case 33:
                    returnValue = 6;
                    break;
                case 34:
                    returnValue = 28;
                    break;
                case 35:
                    returnValue = 37;
                    break;
                case 36:
                    returnValue = 104;
                    break;
                case 37:
                    returnValue = 12;
                    break;
                case 38:
                    returnValue = 6;
                    break;
                case 39:
                    returnValue = 3;
                    break;
                case 40:
                    returnValue = 3;
                    break;
                case 41:
                    returnValue = 8;
                    break;
                case 42:
                    returnValue = 15;
                    break;
                case 43:
                    returnValue = 40;
                    break;
                case 44:
                    returnValue = 99;
                    break;
                case 45:
                    returnValue = 76;
                    break;
                case 46:
                    returnValue = 204;
                    break;
                case 47:
                    returnValue = 999;
                    break;
                case 48:
                    returnValue = 9;
                    break;
                case 49:
                    returnValue = 3;
                    break;
                case 50:
                    returnValue = 3;
                    break;
                case 51:
                    returnValue = 3;
                    break;
                case 52:
                    returnValue = 16;
                    break;
                case 53:
                    returnValue = 18;
                    break;
                case 54:
                    returnValue = 60;
                    break;
                case 55:
                    returnValue = 255;
                    break;
                case 56:
                    returnValue = 35;
                    break;
                case 57:
                    returnValue = 999;
                    break;
                case 58:
                    returnValue = 999;
                    break;
                case 59:
                    returnValue = 999;
                    break;
                case 60:
                    returnValue = 7;
                    break;
                case 61:
                    returnValue = 999;
                    break;
                case 64:
                    returnValue = 16;
                    break;
                case 65:
                    returnValue = 64;
                    break;
                case 66:
                    returnValue = 1;
                    break;
                case 67:
                    returnValue = 2;
                    break;
                case 68:
                    returnValue = 3;
                    break;
                case 69:
                    returnValue = 3;
                    break;
                case 70:
                    returnValue = 3;
                    break;
                case 71:
                    returnValue = 4;
                    break;
                case 72:
                    returnValue = 99999;
                    break;
                case 73:
                    returnValue = 6;
                    break;
                case 74:
                    returnValue = 10;
                    break;
                case 75:
                    returnValue = 10;
                    break;
                case 76:
                    returnValue = 10;
                    break;
                case 77:
                    returnValue = 10;
                    break;
                case 78:
                    returnValue = 10;
                    break;
                case 79:
                    returnValue = 10;
                    break;
                case 80:
                    returnValue = 10;
                    break;
                case 81:
                    returnValue = 10;
                    break;
                case 82:
                    returnValue = 12;
                    break;
                case 83:
                    returnValue = 12;
                    break;
                case 84:
                    returnValue = 12;
                    break;
                case 85:
                    returnValue = 12;
                    break;
                case 86:
                    returnValue = 15;
                    break;
                case 87:
                    returnValue = 15;
                    break;
                case 88:
                    returnValue = 15;
                    break;
                case 89:
                    returnValue = 15;
                    break;
                case 90:
                    returnValue = 42;
                    break;
                case 91:
                    returnValue = 1;
                    break;
                case 92:
                    returnValue = 2;
                    break;
                case 93:
                    returnValue = 5;
                    break;
                case 94:
                    returnValue = 10;
                    break;
                case 95:
                    returnValue = 99;
                    break;
                case 96:
                    returnValue = 8;
                    break;
                case 97:
                    returnValue = 16;
                    break;
                case 98:
                    returnValue = 25;
                    break;
                case 99:
                    returnValue = 11;
                    break;
                case 100:
                    returnValue = 5;
                    break;
                case 101:
                    returnValue = 17;
                    break;
                case 102:
                    returnValue = 28;
                    break;
                case 103:
                    returnValue = 28;
                    break;
                case 104:
                    returnValue = 100;
                    break;
                case 105:
                    returnValue = 999;
                    break;
                case 113:
                    returnValue = 11;
                    break;
                case 120:
                    returnValue = 999;
                    break;
                case 124:
                    returnValue = 255;
                    break;
                case 125:
                    returnValue = 50;
                    break;
                case 126:
                    returnValue = 6;
                    break;
                case 128:
                    returnValue = 16;
                    break;
            }
            return returnValue;
        }

        /// <summary>
        /// Wrapper over the variable-length table that returns false instead of throwing.
        /// </summary>
        private static bool FieldIsVariable(int fieldNumber)
        {
            var returnValue = false;
            try
            {
                returnValue = FieldLengthIsVariable(fieldNumber);

                return returnValue;
            }
            catch (Exception ex)
            {
                ex.Data.Clear();
                return returnValue;
            }
        }

        /// <summary>
        /// True when the field starts with its own length digits. Numbers missing from the switch
        /// return false, so together with the 0 length above they are read as empty fixed fields.
        /// </summary>
        private static bool FieldLengthIsVariable(int fieldNumber)
        {
            bool isVar = false;

            switch (fieldNumber)
            {
                case 1:
                    isVar = false;
                    break;
                case 2:
                    isVar = true;
                    break;
                case 3:
                    isVar = false;
                    break;
                case 4:
                    isVar = false;
                    break;
                case 5:
                    isVar = false;
                    break;
                case 6:
                    isVar = false;
                    break;
                case 7:
                    isVar = false;
                    break;
                case 8:
                    isVar = false;
                    break;
                case 9:
                    isVar = false;
                    break;
                case 10:
                    isVar = false;
                    break;
                case 11:
                    isVar = false;
                    break;
                case 12:
                    isVar = false;
                    break;
                case 13:
                    isVar = false;
                    break;
                case 14:
                    isVar = false;
                    break;
                case 15:
                    isVar = false;
                    break;
                case 16:
                    isVar = false;
                    break;
                case 17:
                    isVar = false;
                    break;
                case 18:
                    isVar = false;
                    break;
                case 19:
                    isVar = false;
                    break;
                case 20:
                    isVar = false;
                    break;
                case 21:
                    isVar = false;
                    break;
                case 22:
                    isVar = false;
                    break;
                case 23:
                    isVar = false;
                    break;
                case 24:
                    isVar = false;
                    break;
                case 25:
                    isVar = false;
                    break;
                case 26:
                    isVar = false;
                    break;
                case 27:
                    isVar = false;
                    break;
                case 28:
                    isVar = false;
                    break;
                case 29:
                    isVar = false;
                    break;
                case 30:
                    isVar = false;
                    break;
                case 31:
                    isVar = true;
                    break;
                case 32:
                    isVar = true;
                    break;
                case 33:
                    isVar = true;
                    break;
                case 34:
                    isVar = true;
                    break;
                case 35:
                    isVar = true;
                    break;
                case 36:
                    isVar = true;
                    break;
                case 37:
                    isVar = false;
                    break;
                case 38:
                    isVar = false;
                    break;
                case 39:
                    isVar = false;
                    break;
                case 40:
                    isVar = false;
                    break;
                case 41:
                    isVar = false;
                    break;
                case 42:
                    isVar = false;
                    break;
                case 43:
                    isVar = true;
                    break;
                case 44:
                    isVar = true;
                    break;
                case 45:
                    isVar = true;
                    break;
                case 46:
                    isVar = true;
                    break;
                case 47:
                    isVar = true;
                    break;
                case 48:
                    isVar = true;
                    break;
                case 49:
                    isVar = false;
                    break;
                case 50:
                    isVar = false;
                    break;
                case 51:
                    isVar = false;
                    break;
                case 52:
                    isVar = false;
                    break;
                case 53:
                    isVar = false;
                    break;
                case 54:
                    isVar = true;
                    break;
                case 55:
                    isVar = true;
                    break;
                case 56:
                    isVar = true;
                    break;
                case 57:
                    isVar = true;
                    break;
                case 58:
                    isVar = true;
                    break;
                case 59:
                    isVar = true;
                    break;
                case 60:
                    isVar = true;
                    break;
                case 61:
                    isVar = true;
                    break;
                case 64:
                    isVar = false;
                    break;
                case 65:
                    isVar = false;
                    break;
                case 66:
                    isVar = false;
                    break;
                case 67:
                    isVar = false;
                    break;
                case 68:
                    isVar = false;
                    break;
                case 69:
                    isVar = false;
                    break;
                case 70:
                    isVar = false;
                    break;
                case 71:
                    isVar = false;
                    break;
                case 72:
                    isVar = true;
                    break;
                case 73:
                    isVar = false;
                    break;
                case 74:
                    isVar = false;
                    break;
                case 75:
                    isVar = false;
                    break;
                case 76:
                    isVar = false;
                    break;
                case 77:
                    isVar = false;
                    break;
                case 78:
                    isVar = false;
                    break;
                case 79:
                    isVar = false;
                    break;
                case 80:
                    isVar = false;
                    break;
                case 81:
                    isVar = false;
                    break;
                case 82:
                    isVar = false;
                    break;
                case 83:
                    isVar = false;
                    break;
                case 84:
                    isVar = false;
                    break;
                case 85:
                    isVar = false;
                    break;
                case 86:
                    isVar = false;
                    break;
                case 87:
                    isVar = false;
                    break;
                case 88:
                    isVar = false;
                    break;
                case 89:
                    isVar = false;
                    break;
                case 90:
                    isVar = false;
                    break;
                case 91:
                    isVar = false;
                    break;
                case 92:
                    isVar = false;
                    break;
                case 93:
                    isVar = true;
                    break;
                case 94:
                    isVar = true;
                    break;
                case 95:
                    isVar = true;
                    break;
                case 96:
                    isVar = false;
                    break;
                case 97:
                    isVar = false;
                    break;
                case 98:
                    isVar = false;
                    break;
                case 99:
                    isVar = true;
                    break;
                case 100:
                    isVar = true;
                    break;
                case 101:
                    isVar = false;
                    break;
                case 102:
                    isVar = true;
                    break;
                case 103:
                    isVar = true;
                    break;
                case 104:
                    isVar = true;
                    break;
                case 105:
                    isVar = true;
                    break;
                case 113:
                    isVar = true;
                    break;
                case 120:
                    isVar = true;
                    break;
                case 124:
                    isVar = true;
                    break;
                case 125:
                    isVar = true;
                    break;
                case 126:
                    isVar = true;
                    break;
                case 128:
                    isVar = false;
                    break;
            }
            return isVar;
        }

        /// <summary>
        /// Wrapper over the prefix-width table that returns 0 instead of throwing.
        /// </summary>
        private static int VariableFieldLength(int fieldNumber)
        {
            var returnValue = 0;
            try
            {
                returnValue = GetVariableFieldLengthIndicator(fieldNumber);

                return returnValue;
            }
            catch (Exception ex)
            {
                ex.Data.Clear();
                return returnValue;
            }
        }

        /// <summary>
        /// Number of digits in a variable field's length prefix: 1, 2 or 3, and 0 for fixed fields.
        /// For field 2 the width is 2, so a prefix of 16 means 16 characters follow; field 36 uses
        /// 3 digits, so 104 would mean 104 characters.
        /// </summary>
        private static int GetVariableFieldLengthIndicator(int fieldNumber)
        {
            int returnValue = 0;

            switch (fieldNumber)
            {
                case 1:
                    returnValue = 0;
                    break;
                case 2:
                    returnValue = 2;
                    break;
                case 3:
                    returnValue = 0;
                    break;
                case 4:
                    returnValue = 0;
                    break;
                case 5:
                    returnValue = 0;
                    break;
                case 6:
                    returnValue = 0;
                    break;
                case 7:
                    returnValue = 0;
                    break;
                case 8:
                    returnValue = 0;
                    break;
                case 9:
                    returnValue = 0;
                    break;
                case 10:
                    returnValue = 0;
                    break;
                case 11:
                    returnValue = 0;
                    break;
                case 12:
                    returnValue = 0;
                    break;
                case 13:
                    returnValue = 0;
                    break;
                case 14:
                    returnValue = 0;
                    break;
                case 15:
                    returnValue = 0;
                    break;
                case 16:
                    returnValue = 0;
                    break;
                case 17:
                    returnValue = 0;
                    break;
                case 18:
                    returnValue = 0;
                    break;
                case 19:
                    returnValue = 0;
                    break;
                case 20:
                    returnValue = 0;
                    break;
                case 21:
                    returnValue = 0;
                    break;
                case 22:
                    returnValue = 0;
                    break;
                case 23:
                    returnValue = 0;
                    break;
                case 24:
                    returnValue = 0;
                    break;
                case 25:
                    returnValue = 0;
                    break;
                case 26:
                    returnValue = 0;
                    break;
                case 27:
                    returnValue = 0;
                    break;
                case 28:
                    returnValue = 0;
                    break;
                case 29:
                    returnValue = 0;
                    break;
                case 30:
                    returnValue = 0;
                    break;
                case 31:
                    returnValue = 2;
                    break;
                case 32:
                    returnValue = 2;
                    break;
                case 33:
                    returnValue = 2;
                    break;
                case 34:
                    returnValue = 2;
                    break;
                case 35:
                    returnValue = 2;
                    break;
                case 36:
                    returnValue = 3;
                    break;
                case 37:
                    returnValue = 0;
                    break;
                case 38:
                    returnValue = 0;
                    break;
                case 39:
                    returnValue = 0;
                    break;
                case 40:
                    returnValue = 0;
                    break;
                case 41:
                    returnValue = 0;
                    break;
                case 42:
                    returnValue = 0;
                    break;
                case 43:
                    returnValue = 2;
                    break;
                case 44:
                    returnValue = 2;
                    break;
                case 45:
                    returnValue = 2;
                    break;
                case 46:
                    returnValue = 3;
                    break;
                case 47:
                    returnValue = 3;
                    break;
                case 48:
                    returnValue = 3;
                    break;
                case 49:
                    returnValue = 0;
                    break;
                case 50:
                    returnValue = 0;
                    break;
                case 51:
                    returnValue = 0;
                    break;
                case 52:
                    returnValue = 0;
                    break;
                case 53:
                    returnValue = 0;
                    break;
                case 54:
                    returnValue = 3;
                    break;
                case 55:
                    returnValue = 3;
                    break;
                case 56:
                    returnValue = 2;
                    break;
                case 57:
                    returnValue = 3;
                    break;
                case 58:
                    returnValue = 3;
                    break;
                case 59:
                    returnValue = 3;
                    break;
                case 60:
                    returnValue = 1;
                    break;
                case 61:
                    returnValue = 3;
                    break;
                case 64:
                    returnValue = 0;
                    break;
                case 65:
                    returnValue = 0;
                    break;
                case 66:
                    returnValue = 0;
                    break;
                case 67:
                    returnValue = 0;
                    break;
                case 68:
                    returnValue = 0;
                    break;
                case 69:
                    returnValue = 0;
                    break;
                case 70:
                    returnValue = 0;
                    break;
                case 71:
                    returnValue = 0;
                    break;
                case 72:
                    returnValue = 3;
                    break;
                case 73:
                    returnValue = 0;
                    break;
                case 74:
                    returnValue = 0;
                    break;
                case 75:
                    returnValue = 0;
                    break;
                case 76:
                    returnValue = 0;
                    break;
                case 77:
                    returnValue = 0;
                    break;
                case 78:
                    returnValue = 0;
                    break;
                case 79:
                    returnValue = 0;
                    break;
                case 80:
                    returnValue = 0;
                    break;
                case 81:
                    returnValue = 0;
                    break;
                case 82:
                    returnValue = 0;
                    break;
                case 83:
                    returnValue = 0;
                    break;
                case 84:
                    returnValue = 0;
                    break;
                case 85:
                    returnValue = 0;
                    break;
                case 86:
                    returnValue = 0;
                    break;
                case 87:
                    returnValue = 0;
                    break;
                case 88:
                    returnValue = 0;
                    break;
                case 89:
                    returnValue = 0;
                    break;
                case 90:
                    returnValue = 0;
                    break;
                case 91:
                    returnValue = 0;
                    break;
                case 92:
                    returnValue = 0;
                    break;
                case 93:
                    returnValue = 2;
                    break;
                case 94:
                    returnValue = 2;
                    break;
                case 95:
                    returnValue = 2;
                    break;
                case 96:
                    returnValue = 0;
                    break;
                case 97:
                    returnValue = 0;
                    break;
                case 98:
                    returnValue = 0;
                    break;
                case 99:
                    returnValue = 2;
                    break;
                case 100:
                    returnValue = 2;
                    break;
                case 101:
                    returnValue = 0;
                    break;
                case 102:
                    returnValue = 2;
                    break;
                case 103:
                    returnValue = 2;
                    break;
                case 104:
                    returnValue = 3;
                    break;
                case 105:
                    returnValue = 3;
                    break;
                case 113:
                    returnValue = 2;
                    break;
                case 120:
                    returnValue = 3;
                    break;
                case 124:
                    returnValue = 3;
                    break;
                case 125:
                    returnValue = 2;
                    break;
                case 126:
                    returnValue = 1;
                    break;
                case 128:
                    returnValue = 0;
                    break;
            }
            return returnValue;
        }

        /// <summary>
        /// Posts the request's transaction and builds the reply: a response MTI, a bitmap with bit
        /// 54 set, the request's fields copied in order with field 39 as a *** placeholder, and a
        /// 60-character field 54 of balances inserted before the first field numbered above 54. The
        /// whole reply gets a four-digit length prefix, and any exception inside the try gives an
        /// empty string. It also sets _finalReturnValue and _returnCodeFromDb, which Encode reads
        /// afterwards.
        /// </summary>
        private string ResponseBalance(string request, string oldBinary, EBALANCE balanceType, string[,] fieldsPresent)
        {
            string mtid = MtidResponseCheckBalance;
            string tranDesc = "AW", tranId = "2.00";

            // A POS purchase is posted along the BalCashWithdrawalVisa branch with description VP
            // and id 3.00; that branch tests tranId to choose the purchase call with no charge.
            if (balanceType == EBALANCE.BalPosNormalPurchase)
            {
                tranDesc = "VP";
                tranId = "3.00";
                balanceType = EBALANCE.BalCashWithdrawalVisa;
            }

            // Default reply MTI: the request's first two MTI digits followed by 10, so a request
            // with MTI 1200 gives 1210. The switch below replaces it for the balance types it
            // lists.
            mtid = request.Substring(4, 2) + "10";
            // Keeps only the first two digits of the processing code, e.g. 011000 becomes 01. This
            // runs outside the try, so a code shorter than two characters throws to Encode, which
            // logs it and returns an empty reply.
            _procCode = _procCode.Substring(0, 2);

            if (_procCode.Length != 2)
                return "Invalid Process Code";

            string bitHexa = "";
            _finalReturnValue = "";
            try
            {
                // Response MTI by balance type: a balance enquiry answers 1110, an ATM withdrawal
                // 1210 or 1110, a reversal 1430; types not listed keep the request-derived id.
                switch (balanceType)
                {
                    case EBALANCE.BalCashWithdrawalCoop:
                        mtid = MtidResponseCashWithdrawalCoop;
                        break;
                    case EBALANCE.BalCashWithdrawalVisa:
                        mtid = MtidResponseCashWithdrawalVisa;
                        break;
                    case EBALANCE.BalBalance:
                        mtid = MtidResponseCheckBalance;
                        break;
                    case EBALANCE.BalReversal:
                        mtid = MtidResponseReversalRequest;
                        break;
                    case EBALANCE.BalPosNormalPurchase:
                        mtid = MtidResponsePos;
                        break;
                    case EBALANCE.BalMPesaWithdrawal:
                        mtid = MtidResponseMPesaWd;
                        break;
                    case EBALANCE.BalAirtimeTopup:
                        mtid = MtidResponseAirtimeTopup;
                        break;
                    case EBALANCE.BalPosCashDeposit:
                        mtid = MtidResponsePos;
                        break;
                    default:
                        mtid = request.Substring(4, 2) + "10";
                        break;
                }
                string response = mtid;

                // Sets bit 54 in the bit string. The string is zero-based with bit 1 first, so
                // index 53 holds bit 54 and the two substrings around it keep every other bit in
                // place.
                int bitNumber = 54;
                oldBinary = oldBinary.Substring(0, bitNumber - 1) + "1" + oldBinary.Substring(bitNumber, oldBinary.Length - bitNumber);
                // These replies drop fields 50, 98, 103 and 104 by clearing their bits; the copy
                // loop below skips the same field numbers so the bitmap and body agree.
                if (balanceType == EBALANCE.BalMPesaWithdrawal || balanceType == EBALANCE.BalAirtimeTopup)
                {
                    bitNumber = 50;
                    oldBinary = oldBinary.Substring(0, bitNumber - 1) + "0" + oldBinary.Substring(bitNumber, oldBinary.Length - bitNumber);
                    bitNumber = 98;
                    oldBinary = oldBinary.Substring(0, bitNumber - 1) + "0" + oldBinary.Substring(bitNumber, oldBinary.Length - bitNumber);
                    bitNumber = 103;
                    oldBinary = oldBinary.Substring(0, bitNumber - 1) + "0" + oldBinary.Substring(bitNumber, oldBinary.Length - bitNumber);
                    bitNumber = 104;
                    oldBinary = oldBinary.Substring(0, bitNumber - 1) + "0" + oldBinary.Substring(bitNumber, oldBinary.Length - bitNumber);
                }
                if (balanceType == EBALANCE.BalPosNormalPurchase)
                {
                    bitNumber = 104;
                    oldBinary = oldBinary.Substring(0, bitNumber - 1) + "1" + oldBinary.Substring(bitNumber, oldBinary.Length - bitNumber);
                }


                // Rebuilds the hex bitmap four bits at a time, e.g. 0111 becomes 7, so 128 bits
                // give 32 digits.
                bitHexa = "";
                for (int i = 0; i < oldBinary.Length; i = i + 4)
                {
                    bitHexa += BinaryToHex(oldBinary.Substring(i, 4));
                }

                // ledger flips to true once field 54 has been written, so the posting and balance
                // block runs only once per reply.
                bool ledger = false;
                string typeAS = "", typeLS = "", typeWTHS = "", typeUS = "", AT1 = "", AT2 = "", AT3 = "", tranFeeS = "", currencyS = "";
                double freeFunds = 0, uClearedEffects = 0, ledgerBalance = 0, ledgerBalanceAT = 0, freeFundsAT = 0;
                // Each row holds field number, length text, variable flag, length-prefix width and
                // value, as DecodeRequest builds them.
                for (int i = 0; i < fieldsPresent.GetUpperBound(0); i++)
                {
                    tranFeeS = "";
                    // Account type is the third and fourth digits of the full processing code,
                    // e.g. 301000 gives 10; it starts each 20-character balance block in field 54.
                    if (fieldsPresent[i, 0] == "3")
                        typeAS = fieldsPresent[i, 4].Substring(2, 2);

                    // Balances from request fields 4, 6 and 10 are only starting values; each
                    // posting branch below replaces freeFunds and ledgerBalance with the balances
                    // the core banking call returns.
                    if (fieldsPresent[i, 0] == "4")
                        freeFunds = Convert.ToDouble(fieldsPresent[i, 4]);

                    if (fieldsPresent[i, 0] == "6")
                        ledgerBalance = Convert.ToDouble(fieldsPresent[i, 4]);

                    if (fieldsPresent[i, 0] == "10")
                        uClearedEffects = Convert.ToDouble(fieldsPresent[i, 4]);

                    // Field 39 gets a three-character placeholder; Encode swaps *** for the mapped
                    // response code once the posting result is known. The array is changed in
                    // place, so the caller's array holds the placeholder as well.
                    if (fieldsPresent[i, 0] == "39")
                        fieldsPresent[i, 4] = "***";

                    // Currency text from field 49 goes into each of the three balance blocks in
                    // field 54.
                    if (fieldsPresent[i, 0] == "49")
                        currencyS = fieldsPresent[i, 4];

                    // The posting happens here, once, when the loop first reaches a field numbered
                    // above 54; a message with no such field reaches no posting call in this
                    // method and gets no field 54 data.
                    if (Convert.ToInt32(fieldsPresent[i, 0]) > 54 && !ledger)
                    {
                        int transactionTypeX = 0;
                        int facility = 0;
                        string transactionComments = "";

                        switch (balanceType)
                        {
                            // Each branch calls Withdraw with a statement text, a charge from
                            // ChargesTotalAmount for a numeric code and a type number, then keeps
                            // the returned code in _finalReturnValue and _returnCodeFromDb.
                            // Returned balances are turned into minor units by multiplying by 100,
                            // e.g. 1500.50 becomes 150050.
                            case EBALANCE.BalUtilityPayment:
                                crbf.Withdraw(_lci, crbf.ChargesTotalAmount(2, _atmAmount), "AW", "1.00", DateDDMMYY, TimeHHMMSS, _atmUnitId.ToUpper(), _atmTraceId.ToUpper(), _atmTraceIdRev.ToUpper(), _atmCardNo.ToUpper(), "", "UTILITY PAYMENT", _atmAmount, _atmLocation, _cardAcceptorTerminalId, ref ledgerBalanceAT, ref freeFundsAT, ref tranFeeS, ref facility, ref transactionTypeX, ref transactionComments, false, 5, IsCoopBank, _retrievalReferenceNo);
                                _finalReturnValue = facility.ToString();
                                _returnCodeFromDb = facility;
                                _transactionTypeX = 2;
                                freeFunds = freeFundsAT * 100;
                                ledgerBalance = ledgerBalanceAT * 100;
                                break;
                            case EBALANCE.BalCashWithdrawalCoop:
                                // An ATM withdrawal in this branch uses charge code 2 and type 2,
                                // with description AW and id 1.00.
                                crbf.Withdraw(_lci, crbf.ChargesTotalAmount(2, _atmAmount), "AW", "1.00", DateDDMMYY, TimeHHMMSS, _atmUnitId.ToUpper(), _atmTraceId.ToUpper(), _atmTraceIdRev.ToUpper(), _atmCardNo.ToUpper(), "", "CASH W/D - COOP BANK", _atmAmount, _atmLocation, _cardAcceptorTerminalId, ref ledgerBalanceAT, ref freeFundsAT, ref tranFeeS, ref facility, ref transactionTypeX, ref transactionComments, false, 2, IsCoopBank, _retrievalReferenceNo);
                                _finalReturnValue = facility.ToString();
                                _returnCodeFromDb = facility;
                                _transactionTypeX = 2;
                                freeFunds = freeFundsAT * 100;
                                ledgerBalance = ledgerBalanceAT * 100;
                                break;
                            case EBALANCE.BalCashWithdrawalVisa:
                                // tranId is 3.00 only when the method was entered with
                                // BalPosNormalPurchase; that call passes a charge of 0 and type 6,
                                // while an ATM withdrawal uses charge code 3 and type 3.
                                if (tranId == "3.00")
                                {
                                    crbf.Withdraw(_lci, 0, tranDesc, tranId, DateDDMMYY, TimeHHMMSS, _atmUnitId.ToUpper(), _atmTraceId.ToUpper(), _atmTraceIdRev.ToUpper(), _atmCardNo.ToUpper(), "", "POS NORMAL PURCHASE", _atmAmount, _atmLocation, _cardAcceptorTerminalId, ref ledgerBalanceAT, ref freeFundsAT, ref tranFeeS, ref facility, ref transactionTypeX, ref transactionComments, false, 6, IsCoopBank, _retrievalReferenceNo);
                                    _transactionTypeX = 6;
                                }
                                else
                                {
                                    crbf.Withdraw(_lci, crbf.ChargesTotalAmount(3, _atmAmount), tranDesc, tranId, DateDDMMYY, TimeHHMMSS, _atmUnitId.ToUpper(), _atmTraceId.ToUpper(), _atmTraceIdRev.ToUpper(), _atmCardNo.ToUpper(), "", "CASH W/D - VISA ATM", _atmAmount, _atmLocation, _cardAcceptorTerminalId, ref ledgerBalanceAT, ref freeFundsAT, ref tranFeeS, ref facility, ref transactionTypeX, ref transactionComments, false, 3, IsCoopBank, _retrievalReferenceNo);
                                    _transactionTypeX = 3;
                                }
                                _finalReturnValue = facility.ToString();
                                _returnCodeFromDb = facility;
                                freeFunds = freeFundsAT * 100;
                                ledgerBalance = ledgerBalanceAT * 100;
                                break;
                            case EBALANCE.BalReversal:
                                // The reversal call passes 0 as the charge and true in the flag
                                // position that every other Withdraw call here sets to false.
                                crbf.Withdraw(_lci, 0, "AW", "2.00", DateDDMMYY, TimeHHMMSS, _atmUnitId.ToUpper(), _atmTraceId.ToUpper(), _atmTraceIdRev.ToUpper(), _atmCardNo.ToUpper(), "", "REVERSAL", _atmAmount, _atmLocation, _cardAcceptorTerminalId, ref ledgerBalanceAT, ref freeFundsAT, ref tranFeeS, ref facility, ref transactionTypeX, ref transactionComments, true, 4, IsCoopBank, _retrievalReferenceNo);
                                _transactionTypeX = 4;
                                _finalReturnValue = facility.ToString();
                                _returnCodeFromDb = facility;
                                freeFunds = freeFundsAT * 100;
                                ledgerBalance = ledgerBalanceAT * 100;
                                break;
                            case EBALANCE.BalPosNormalPurchase:
                                switch (_procCode)
                                {
                                    case "00":
                                        _atmMpesaTransactionDescription = "PS-PURCHASE";
                                        break;
                                    case "01":
                                        _atmMpesaTransactionDescription = "PS-CASH W/D";
                                        break;
                                    case "09":
                                        _atmMpesaTransactionDescription = "PS-CASHBACK";
                                        break;
                                    case "20":
                                        _atmMpesaTransactionDescription = "PS-CASH PUR.";
                                        break;
                                    case "21":
                                        _atmMpesaTransactionDescription = "PS-CASH DEP.";
                                        break;
                                    case "31":
                                        _atmMpesaTransactionDescription = "PS-BAL ENQ.";
                                        break;
                                    default:
                                        _atmMpesaTransactionDescription = "PS-UNKNOWN";
                                        break;
                                }
                                crbf.Withdraw(_lci, crbf.ChargesTotalAmount(2, _atmAmount), "VP", "3.00", DateDDMMYY, TimeHHMMSS, _atmUnitId.ToUpper(), _atmTraceId.ToUpper(), _atmTraceIdRev.ToUpper(), _atmCardNo.ToUpper(), "", _atmMpesaTransactionDescription, _atmAmount, _cardAcceptorTerminalId, _atmLocation, ref ledgerBalanceAT, ref freeFundsAT, ref tranFeeS, ref facility, ref transactionTypeX, ref transactionComments, false, 6, IsCoopBank, _retrievalReferenceNo);
                                _finalReturnValue = facility.ToString();
                                _returnCodeFromDb = facility;
                                _transactionTypeX = 6;
                                freeFunds = freeFundsAT * 100;
                                ledgerBalance = ledgerBalanceAT * 100;
                                break;
                            case EBALANCE.BalMPesaWithdrawal:
                                // The field 41 text picks the call: exactly MPMOBILE uses
                                // description MW with charge code 7, text starting with MOBILE
                                // uses AT with charge code 8, and anything else posts a utility
                                // payment with charge code 5. Text under six characters makes
                                // Substring throw, which ends the method through its catch with an
                                // empty reply.
                                if (_atmMpesaTransactionDescription == "MPMOBILE")
                                    new CoreBankingFunctions().WithdrawMpesa(_lci, crbf.ChargesTotalAmount(7, _atmAmount), "MW", "6.00", DateDDMMYY, TimeHHMMSS, _atmUnitId.ToUpper(), _atmTraceId.ToUpper(), _atmTraceIdRev.ToUpper(), _atmCardNo.ToUpper(), "", "M-PESA W/D", _atmAmount, _atmLocation, _cardAcceptorTerminalId, _atmMpesaPhoneNumber, ref ledgerBalanceAT, ref freeFundsAT, ref tranFeeS, ref facility, ref transactionTypeX, ref transactionComments, false, 7, _retrievalReferenceNo);
                                else
                                {
                                    if (_atmMpesaTransactionDescription.Substring(0, 6) == "MOBILE")
                                        new CoreBankingFunctions().WithdrawMpesa(_lci, crbf.ChargesTotalAmount(8, _atmAmount), "AT", "7.00", DateDDMMYY, TimeHHMMSS, _atmUnitId.ToUpper(), _atmTraceId.ToUpper(), _atmTraceIdRev.ToUpper(), _atmCardNo.ToUpper(), "", "AIRTIME PURCHASE", _atmAmount, _atmLocation, _cardAcceptorTerminalId, _atmMpesaPhoneNumber, ref ledgerBalanceAT, ref freeFundsAT, ref tranFeeS, ref facility, ref transactionTypeX, ref transactionComments, false, 8, _retrievalReferenceNo);
                                    else
                                        crbf.Withdraw(_lci, crbf.ChargesTotalAmount(5, _atmAmount), "UT", "4.00", DateDDMMYY, TimeHHMMSS, _atmUnitId.ToUpper(), _atmTraceId.ToUpper(), _atmTraceIdRev.ToUpper(), _atmCardNo.ToUpper(), "", "UTILITY PAYMENT", _atmAmount, _atmLocation, _cardAcceptorTerminalId, ref ledgerBalanceAT, ref freeFundsAT, ref tranFeeS, ref facility, ref transactionTypeX, ref transactionComments, false, 5, IsCoopBank, _retrievalReferenceNo);

                                }
                                _finalReturnValue = facility.ToString();
                                _returnCodeFromDb = facility;
                                _transactionTypeX = 5;
                                freeFunds = freeFundsAT * 100;
                                ledgerBalance = ledgerBalanceAT * 100;
                                break;
                            case EBALANCE.BalPosBenefitCashWithdrawal:
                                // POS postings differ only in statement text, charge code and type
                                // number: beneficial withdrawal uses 12, deposit 11, deposit to
                                // card 13, cash withdrawal 15, mobile banking 14, purchase with
                                // cash back 10 and school fees 9. All of them record
                                // _transactionTypeX as 2.
                                crbf.Withdraw(_lci, crbf.ChargesTotalAmount(12, _atmAmount), "AW", "1.00", DateDDMMYY, TimeHHMMSS, _atmUnitId.ToUpper(), _atmTraceId.ToUpper(), _atmTraceIdRev.ToUpper(), _atmCardNo.ToUpper(), "", "POS-BENEFICIAL CASH W/D", _atmAmount, _atmLocation, _cardAcceptorTerminalId, ref ledgerBalanceAT, ref freeFundsAT, ref tranFeeS, ref facility, ref transactionTypeX, ref transactionComments, false, 12, IsCoopBank, _retrievalReferenceNo);
                                _finalReturnValue = facility.ToString();
                                _returnCodeFromDb = facility;
                                _transactionTypeX = 2;
                                freeFunds = freeFundsAT * 100;
                                ledgerBalance = ledgerBalanceAT * 100;
                                break;
                            case EBALANCE.BalPosCashDeposit:
                                // Deposits reuse Withdraw with the amount negated, e.g. 500 is
                                // passed as -500.
                                crbf.Withdraw(_lci, crbf.ChargesTotalAmount(11, _atmAmount), "AW", "1.00", DateDDMMYY, TimeHHMMSS, _atmUnitId.ToUpper(), _atmTraceId.ToUpper(), _atmTraceIdRev.ToUpper(), _atmCardNo.ToUpper(), "", "POS-CASH DEPOSIT", -(_atmAmount), _atmLocation, _cardAcceptorTerminalId, ref ledgerBalanceAT, ref freeFundsAT, ref tranFeeS, ref facility, ref transactionTypeX, ref transactionComments, false, 11, IsCoopBank, _retrievalReferenceNo);
                                _finalReturnValue = facility.ToString();
                                _returnCodeFromDb = facility;
                                _transactionTypeX = 2;
                                freeFunds = freeFundsAT * 100;
                                ledgerBalance = ledgerBalanceAT * 100;
                                break;
                            case EBALANCE.BalPosCashDepositToCard:
                                crbf.Withdraw(_lci, crbf.ChargesTotalAmount(13, _atmAmount), "AW", "1.00", DateDDMMYY, TimeHHMMSS, _atmUnitId.ToUpper(), _atmTraceId.ToUpper(), _atmTraceIdRev.ToUpper(), _atmCardNo.ToUpper(), "", "POS-CASH DEPOSIT CARD", -(_atmAmount), _atmLocation, _cardAcceptorTerminalId, ref ledgerBalanceAT, ref freeFundsAT, ref tranFeeS, ref facility, ref transactionTypeX, ref transactionComments, false, 13, IsCoopBank, _retrievalReferenceNo);
                                _finalReturnValue = facility.ToString();
                                _returnCodeFromDb = facility;
                                _transactionTypeX = 2;
                                freeFunds = freeFundsAT * 100;
                                ledgerBalance = ledgerBalanceAT * 100;
                                break;
                            case EBALANCE.BalPosCashWithdrawal:
                                crbf.Withdraw(_lci, crbf.ChargesTotalAmount(15, _atmAmount), "AW", "1.00", DateDDMMYY, TimeHHMMSS, _atmUnitId.ToUpper(), _atmTraceId.ToUpper(), _atmTraceIdRev.ToUpper(), _atmCardNo.ToUpper(), "", "POS-CASH WITHDRAWAL", _atmAmount, _atmLocation, _cardAcceptorTerminalId, ref ledgerBalanceAT, ref freeFundsAT, ref tranFeeS, ref facility, ref transactionTypeX, ref transactionComments, false, 15, IsCoopBank, _retrievalReferenceNo);
                                _finalReturnValue = facility.ToString();
                                _returnCodeFromDb = facility;
                                _transactionTypeX = 2;
                                freeFunds = freeFundsAT * 100;
                                ledgerBalance = ledgerBalanceAT * 100;
                                break;
                            case EBALANCE.BalPosmBanking:
                                crbf.Withdraw(_lci, crbf.ChargesTotalAmount(14, _atmAmount), "AW", "1.00", DateDDMMYY, TimeHHMMSS, _atmUnitId.ToUpper(), _atmTraceId.ToUpper(), _atmTraceIdRev.ToUpper(), _atmCardNo.ToUpper(), "", "POS-MBANKING", _atmAmount, _atmLocation, _cardAcceptorTerminalId, ref ledgerBalanceAT, ref freeFundsAT, ref tranFeeS, ref facility, ref transactionTypeX, ref transactionComments, false, 14, IsCoopBank, _retrievalReferenceNo);
                                _finalReturnValue = facility.ToString();
                                _returnCodeFromDb = facility;
                                _transactionTypeX = 2;
                                freeFunds = freeFundsAT * 100;
                                ledgerBalance = ledgerBalanceAT * 100;
                                break;
                            case EBALANCE.BalPosPurchaseWithCashBack:
                                crbf.Withdraw(_lci, crbf.ChargesTotalAmount(10, _atmAmount), "AW", "1.00", DateDDMMYY, TimeHHMMSS, _atmUnitId.ToUpper(), _atmTraceId.ToUpper(), _atmTraceIdRev.ToUpper(), _atmCardNo.ToUpper(), "", "POS-PURCH W CASHBACK", _atmAmount, _atmLocation, _cardAcceptorTerminalId, ref ledgerBalanceAT, ref freeFundsAT, ref tranFeeS, ref facility, ref transactionTypeX, ref transactionComments, false, 10, IsCoopBank, _retrievalReferenceNo);
                                _finalReturnValue = facility.ToString();
                                _returnCodeFromDb = facility;
                                _transactionTypeX = 2;
                                freeFunds = freeFundsAT * 100;
                                ledgerBalance = ledgerBalanceAT * 100;
                                break;
                            case EBALANCE.BalPosSchoolPayment:
                                crbf.Withdraw(_lci, crbf.ChargesTotalAmount(9, _atmAmount), "AW", "1.00", DateDDMMYY, TimeHHMMSS, _atmUnitId.ToUpper(), _atmTraceId.ToUpper(), _atmTraceIdRev.ToUpper(), _atmCardNo.ToUpper(), "", "POS-SCHOOL FEES", _atmAmount, _atmLocation, _cardAcceptorTerminalId, ref ledgerBalanceAT, ref freeFundsAT, ref tranFeeS, ref facility, ref transactionTypeX, ref transactionComments, false, 9, IsCoopBank, _retrievalReferenceNo);
                                _finalReturnValue = facility.ToString();
                                _returnCodeFromDb = facility;
                                _transactionTypeX = 2;
                                freeFunds = freeFundsAT * 100;
                                ledgerBalance = ledgerBalanceAT * 100;
                                break;
                            // Covers BalBalance, BalPosBalance and any other type without its own
                            // case. With the 40401PISO marker in field 94 the request is charged
                            // with charge code 10 and type 16 before the balance enquiry, and
                            // balanceType becomes BalPosBalance so the log records that value;
                            // without the marker only the enquiry runs.
                            default:
                                if (_fld94.Contains("40401PISO"))
                                    {
                                        balanceType = EBALANCE.BalPosBalance;
                                        crbf.Withdraw(_lci, crbf.ChargesTotalAmount(10, _atmAmount), "AW", "1.00", DateDDMMYY, TimeHHMMSS, _atmUnitId.ToUpper(), _atmTraceId.ToUpper(), _atmTraceIdRev.ToUpper(), _atmCardNo.ToUpper(), "", "POS-BALANCE ENQUIRY", _atmAmount, _atmLocation, _cardAcceptorTerminalId, ref ledgerBalanceAT, ref freeFundsAT, ref tranFeeS, ref facility, ref transactionTypeX, ref transactionComments, false, 16, IsCoopBank, _retrievalReferenceNo);
                                        crbf.BalanceEnquiry(_lci, "AW", "1.00", DateDDMMYY, TimeHHMMSS, _atmUnitId.ToUpper(), _atmTraceId.ToUpper(), _atmTraceId.ToUpper(), _atmCardNo.ToUpper(), "", "POS-BALANCE ENQUIRY", _atmAmount, _atmLocation, ref ledgerBalanceAT, ref freeFundsAT, ref tranFeeS, ref facility, ref transactionTypeX, ref transactionComments, false);

                                    }
                                    else
                                    {
                                        crbf.BalanceEnquiry(_lci, "AW", "1.00", DateDDMMYY, TimeHHMMSS, _atmUnitId.ToUpper(), _atmTraceId.ToUpper(), _atmTraceId.ToUpper(), _atmCardNo.ToUpper(), "", "BALANCE ENQUIRY", _atmAmount, _atmLocation, ref ledgerBalanceAT, ref freeFundsAT, ref tranFeeS, ref facility, ref transactionTypeX, ref transactionComments, false);
                                    }

                                _finalReturnValue = facility.ToString();
                                _returnCodeFromDb = facility;
                                // A balance enquiry records transaction type 0.
                                _transactionTypeX = 0;
                                freeFunds = freeFundsAT * 100;
                                ledgerBalance = ledgerBalanceAT * 100;
                                break;
                        }

                        // Maps the posting code to the id LogAtmRequest takes: 22 gives 0, 51
                        // gives 1, 23 gives 2, 76 gives 3 and 96 gives 4; any other code leaves it
                        // empty.
                        string responseMessageId = "";
                        switch (_returnCodeFromDb)
                        {
                            case 22:
                                responseMessageId = "0";
                                break;
                            case 51:
                                responseMessageId = "1";
                                break;
                            case 23:
                                responseMessageId = "2";
                                break;
                            case 76:
                                responseMessageId = "3";
                                break;
                            case 96:
                                responseMessageId = "4";
                                break;
                        }
                        string savingsAcc = _lci.LinkedAccountNumber;

                        // Non-reversals are always logged. A reversal is logged only when the
                        // original trace id exists for this account and amount and no reversal
                        // with the field 56 trace id has been recorded, so a repeated reversal
                        // isn't logged twice.
                        if (balanceType != EBALANCE.BalReversal)
                            crbf.LogAtmRequest(Convert.ToInt32(balanceType), responseMessageId, savingsAcc, _atmCardNo.ToUpper(), _atmAmount.ToString(), _atmUnitId.ToUpper(), _atmLocation.ToUpper(), _transactionTypeX.ToString(), _atmTraceId.ToUpper(), _retrievalReferenceNo);
                        else if (crbf.TraceIdExists(_atmTraceId.ToUpper(), savingsAcc, _atmAmount) && !crbf.ReversalTraceIdExists(_atmTraceIdRev.ToUpper(), savingsAcc, _atmAmount))
                            crbf.LogAtmRequest(Convert.ToInt32(balanceType), responseMessageId, savingsAcc, _atmCardNo.ToUpper(), _atmAmount.ToString(), _atmUnitId.ToUpper(), _atmLocation.ToUpper(), _transactionTypeX.ToString(), _atmTraceId.ToUpper(), _retrievalReferenceNo);

                        // AT1 is the size of a negative ledger balance and 0 otherwise; it fills
                        // the third balance block.
                        if (ledgerBalance < 0)
                            AT1 = (ledgerBalance * -1).ToString();
                        else
                            AT1 = "0";

                        // Sign letters are D for a negative amount and C otherwise. The first
                        // block follows freeFunds; the second and third both follow the ledger
                        // balance.
                        if (freeFunds < 0)
                            typeWTHS = "D";
                        else
                            typeWTHS = "C";
                        if (ledgerBalance < 0)
                            typeLS = "D";
                        else
                            typeLS = "C";
                        if (ledgerBalance < 0)
                            typeUS = "D";
                        else
                            typeUS = "C";

                        // Amounts go out unsigned; the sign lives only in the D or C letter.
                        if (freeFunds < 0)
                            freeFunds *= -1;

                        if (ledgerBalance < 0)
                            ledgerBalance *= -1;

                        // Drops any fraction by cutting the text at the decimal point, e.g.
                        // 150050.7 becomes 150050.
                        if (freeFunds.ToString().Contains("."))
                            freeFunds = Convert.ToDouble(freeFunds.ToString().Substring(0, freeFunds.ToString().IndexOf(".")));

                        char[] minus = "-".ToCharArray();

                        // Left-pads to 12 digits, e.g. 150050 becomes 000000150050.
                        if (freeFunds.ToString().Trim(minus).Length < 12)
                        {
                            StringBuilder sb = new StringBuilder();
                            for (int zeroCount = 0; zeroCount < 12 - freeFunds.ToString().Trim(minus).Length; zeroCount++)
                            {
                                sb.Append("0");
                            }
                            AT2 += sb.ToString();
                        }
                        AT2 += freeFunds;

                        if (ledgerBalance.ToString().Contains("."))
                            ledgerBalance = Convert.ToDouble(ledgerBalance.ToString().Substring(0, ledgerBalance.ToString().IndexOf(".")));

                        // The ledger amount gets the same treatment: fraction cut, then zeros
                        // added until 12 digits.
                        if (ledgerBalance.ToString().Trim(minus).Length < 12)
                        {
                            for (int zeroCount = 0; zeroCount < 12 - ledgerBalance.ToString().Trim(minus).Length; zeroCount++)
                                AT3 += "0";

                        }
                        AT3 += ledgerBalance;

                        if (AT1.Contains("."))
                            AT1 = AT1.Substring(0, AT1.IndexOf("."));

                        // AT1 is padded the same way, e.g. 2500 becomes 000000002500.
                        int uCleaLength = AT1.Length;
                        if (uCleaLength < 12)
                        {
                            for (int zeroCount = 0; zeroCount < 12 - uCleaLength; zeroCount++)
                                AT1 = "0" + AT1;
                        }

                        // 060 is the three-digit length prefix of field 54: three blocks of
                        // account type (2), amount type (2), currency (3), sign (1) and amount
                        // (12), 20 characters each. The total only matches when field 49 has three
                        // characters and the processing code supplied two for typeAS.
                        bitHexa += "060";

                        if (balanceType == EBALANCE.BalCashWithdrawalCoop || balanceType == EBALANCE.BalCashWithdrawalVisa)
                        {
                            // ATM withdrawals label the three blocks with amount types 11, 12 and
                            // 13; every other reply uses 01, 02 and 03.
                            bitHexa = bitHexa + typeAS + "11" + currencyS + typeWTHS + AT2 + typeAS + "12" + currencyS + typeLS + AT3 + typeAS + "13" + currencyS + typeUS + AT1;
                        }
                        else
                        {

                            bitHexa = bitHexa + typeAS + "01" + currencyS + typeWTHS + AT2 + typeAS + "02" + currencyS + typeLS + AT3 + typeAS + "03" + currencyS + typeUS + AT1;
                        }

                        ledger = !ledger;

                    }

                    if (balanceType == EBALANCE.BalMPesaWithdrawal || balanceType == EBALANCE.BalAirtimeTopup)
                    {
                        // Fields 50, 98, 103 and 104 are left out of these replies to match the
                        // bits cleared above.
                        if (fieldsPresent[i, 0] != "50" &&
                            fieldsPresent[i, 0] != "98" &&
                            fieldsPresent[i, 0] != "103" &&
                            fieldsPresent[i, 0] != "104")
                        {

                            // For a variable field, writes its length prefix back: the stored
                            // length text left-padded with zeros to the prefix width, e.g. length
                            // 5 with a two-digit prefix gives 05.
                            if (Convert.ToBoolean(fieldsPresent[i, 2]))
                            {
                                int bitlen = fieldsPresent[i, 1].Length;
                                int maxlen = Convert.ToInt32(fieldsPresent[i, 3]);

                                if (maxlen > bitlen)
                                {
                                    for (int zeroCount = 0; zeroCount < maxlen - bitlen; zeroCount++)
                                        bitHexa += "0";
                                }
                                bitHexa += fieldsPresent[i, 1];
                            }


                            // Cuts the fractions off the returned balances before they are written
                            // into the field 44 text.
                            if (freeFundsAT.ToString().Contains("."))
                                freeFundsAT = Convert.ToDouble(freeFundsAT.ToString().Substring(0, freeFundsAT.ToString().IndexOf(".")));

                            if (ledgerBalanceAT.ToString().Contains("."))
                                ledgerBalanceAT = Convert.ToDouble(ledgerBalanceAT.ToString().Substring(0, ledgerBalanceAT.ToString().IndexOf(".")));

                            // Field 44 is replaced by balance text. The two characters just
                            // appended as its old length prefix are cut off and replaced by the
                            // new text's length in two digits; text of 100 characters or more
                            // would give three digits instead.
                            if (fieldsPresent[i, 0] == "44")
                            {
                                fieldsPresent[i, 4] = "Balance Available: " + ledgerBalanceAT.ToString() + "\nLedger Amount: " + freeFundsAT.ToString();
                                bitHexa = bitHexa.Substring(0, bitHexa.Length - 2) + fieldsPresent[i, 4].Length.ToString("00");
                            }

                            // Every other field is copied back with its original value, so the
                            // reply repeats the request's data.
                            bitHexa += fieldsPresent[i, 4];
                        }
                    }
                    else
                    {
                        // Same copy as above for every other reply type: length prefix for
                        // variable fields, field 44 rewritten, then the value.
                        if (Convert.ToBoolean(fieldsPresent[i, 2]))
                        {
                            int bitlen = fieldsPresent[i, 1].Length;
                            int maxlen = Convert.ToInt32(fieldsPresent[i, 3]);

                            if (maxlen > bitlen)
                            {
                                for (int zeroCount = 0; zeroCount < maxlen - bitlen; zeroCount++)
                                    bitHexa += "0";
                            }
                            bitHexa += fieldsPresent[i, 1];
                        }

                        if (freeFundsAT.ToString().Contains("."))
                            freeFundsAT = Convert.ToDouble(freeFundsAT.ToString().Substring(0, freeFundsAT.ToString().IndexOf(".")));

                        if (ledgerBalanceAT.ToString().Contains("."))
                            ledgerBalanceAT = Convert.ToDouble(ledgerBalanceAT.ToString().Substring(0, ledgerBalanceAT.ToString().IndexOf(".")));

                        if (fieldsPresent[i, 0] == "44")
                        {
                            fieldsPresent[i, 4] = "Balance Available: " + ledgerBalanceAT.ToString() + "\nLedger Amount: " + freeFundsAT.ToString();
                            bitHexa = bitHexa.Substring(0, bitHexa.Length - 2) + fieldsPresent[i, 4].Length.ToString("00");
                        }

                        bitHexa += fieldsPresent[i, 4];
                    }
                }
                // The body follows the MTI, and the four-digit prefix counts MTI, bitmap and
                // fields, e.g. 150 characters give 0150.
                mtid += bitHexa;


                string totalLengthS = mtid.Length.ToString();
                if (totalLengthS.Length < 4)
                {                                       
                    for (int zeroCount = 0; zeroCount < 4 - totalLengthS.Length; zeroCount++)
                        totalLengthS = "0" + totalLengthS;
                }
                
                mtid = totalLengthS + mtid;
            }
            catch (Exception ex)
            {
                // Any failure in the try is logged and yields an empty reply; postings already
                // made by then are not undone here.
                CommonFunctions.Logexception(ex);
                ex.Data.Clear();
                mtid = "";
            }
            return mtid;
        }

        /// <summary>
        /// Builds a mini-statement reply: sets bit 124, copies every decoded field back unchanged,
        /// and appends field 124 made from the account's statement lines and available balance. The
        /// charge and audit trail run after the reply text is built, and an exception anywhere
        /// returns an empty string.
        /// </summary>
        private string ResponseMiniStatement(string request, string oldBinary, string[,] fieldsPresent)
        {
            var mtid = MtidResponseMiniStatement;

            try
            {
                var amountS = "";
                var docNoS = "";
                var mLen = "";
                var cardNo = "";
                var type = "";
                // Currency text written into each statement line.
                var currencyS = "KES";
                var statementS = "";
                var returnValue = "";

                // Bit 124 sits at index 123 of the zero-based bit string.
                int bit124Start = 124;
                oldBinary = oldBinary.Substring(0, bit124Start - 1) + "1" + oldBinary.Substring(bit124Start, oldBinary.Length - bit124Start);

                var bitHexa = "";
                for (int i = 0; i < oldBinary.Length; i = i + 4)
                {
                    bitHexa += BinaryToHex(oldBinary.Substring(i, 4));
                }

                int fieldCount = fieldsPresent.GetUpperBound(0);
                for (int i = 0; i < fieldCount; i++)
                {
                    // The statement and book balance are looked up by the field 2 card number,
                    // while uncleared effects use the linked account number from _lci.
                    if (fieldsPresent[i, 0] == "2")
                        cardNo = fieldsPresent[i, 4];

                    // Fields are copied unchanged, each variable field with its length prefix
                    // padded to the prefix width.
                    if (Convert.ToBoolean(fieldsPresent[i, 2]))
                    {
                        int bitlen = fieldsPresent[i, 1].Length;
                        int maxlen = Convert.ToInt32(fieldsPresent[i, 3]);

                        if (maxlen > bitlen)
                        {
                            for (int zeroCount = 0; zeroCount < maxlen - bitlen; zeroCount++)
                                bitHexa += "0";
                        }
                        bitHexa += fieldsPresent[i, 1];
                    }
                    bitHexa += fieldsPresent[i, 4];
                }

                var savingsAcc = _lci.LinkedAccountNumber;
                var c = 0;
                // Field 124 is built only when the statement has at least one line; otherwise
                // returnValue stays empty and nothing follows the copied fields.
                var ministatement = crbf.GetAccountMinistatement(cardNo);

                if (ministatement.TransactionsList.Count > 0)
                {
                    foreach (AccountMinistatement ministatementline in ministatement.TransactionsList)
                    {
                        mLen = "";

                        // Amounts get .00 appended and lose their minus sign, e.g. -250 becomes
                        // 250.00; the sign moves into the type code, 21 for a negative amount and
                        // 01 otherwise.
                        amountS = ministatementline.amount.ToString() + ".00";

                        if (amountS.Contains("-"))
                            amountS = amountS.Substring(1);

                        docNoS = ministatementline.transactionID;

                        if (ministatementline.amount < 0)
                            type = "21";
                        else
                            type = "01";

                        // Right-pads the amount with spaces to 12 characters, e.g. 250.00 followed
                        // by six spaces.
                        int paddinglen = amountS.Length;
                        if (paddinglen < 12)
                        {
                            var sb = new StringBuilder();
                            sb.Append(amountS);
                            for (var i = 0; i < 12 - paddinglen; i++)
                            {
                                sb.Append(" ");
                            }
                            amountS = sb.ToString();
                        }

                        // Document numbers are cut or space-padded to exactly 40 characters.
                        if (docNoS.Length > 40)
                            docNoS = docNoS.Substring(0, 40);
                        paddinglen = docNoS.Length;
                        if (paddinglen < 40)
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append(docNoS);
                            for (int i = 0; i < 40 - paddinglen; i++)
                            {
                                sb.Append(" ");
                            }
                            docNoS = sb.ToString();
                        }

                        // One line joins the date, type, amount, currency, document number, F, T,
                        // amount again and currency, separated by |.
                        statementS = CommonFunctions.FormatDateWithoutSymbols(Convert.ToDateTime(ministatementline.postingDate)) + "|" + type + "|" + amountS + "|" + currencyS + "|" + docNoS + "|F|T" +
                            "|" + amountS + "|" + currencyS;

                        // Each line is prefixed with its length in three digits, e.g. 78
                        // characters give 078.
                        var paddingLenS = statementS.Length.ToString().Length;
                        if (paddingLenS < 3)
                        {
                            for (var i = 0; i < 3 - paddingLenS; i++)
                            {
                                mLen += "0";
                            }
                        }
                        mLen += statementS.Length.ToString();

                        statementS = mLen + statementS;

                        //COUNT THEM TO KEEP TRACK
                        mLen = "";
                        // Then M and a two-digit running index starting at 00, so the third line
                        // begins M02.
                        if (c.ToString().Length < 2)
                        {
                            for (var i = 0; i < 2 - c.ToString().Length; i++)
                                mLen += "0";
                        }
                        mLen += c.ToString();

                        statementS = "M" + mLen + statementS;

                        returnValue += statementS;
                        c++;
                    }

                    // After the lines come the fixed text OTB016 and the available balance.
                    returnValue += "OTB016";
                    // Available balance is book balance minus uncleared effects, rounded to a
                    // whole number by Convert.ToInt32, with 00 appended and left-padded to 12
                    // digits, e.g. 1234.6 gives 000000123500.
                    var balanceAvailable = crbf.BookBalance(cardNo) - crbf.UnclearedEffects(savingsAcc);

                    amountS = Convert.ToInt32(balanceAvailable).ToString() + "00";

                    int amountLen = amountS.Length;
                    if (amountLen < 12)
                    {
                        for (int i = 0; i < 12 - amountLen; i++)
                            amountS = "0" + amountS;
                    }

                    returnValue = returnValue + amountS + "|KES";

                    // The content gets a fixed CNT00208 header, then a three-digit prefix with its
                    // length, so field 124 reads as a variable field with a three-digit width.
                    returnValue = "CNT00208" + returnValue;

                    string padding = "";
                    if (returnValue.Length.ToString().Length < 3)
                    {
                        for (var i = 0; i < 3 - returnValue.Length.ToString().Length; i++)
                            padding += "0";
                    }
                    returnValue = padding + returnValue.Length + returnValue;
                }

                bitHexa += returnValue;
                mtid += bitHexa;

                // Four-digit total length prefix, computed the same way as in ResponseBalance.
                string totalLengthS = mtid.Length.ToString();
                if (totalLengthS.Length < 4)
                {
                    for (int i = 0; i < 4 - totalLengthS.Length; i++)
                        totalLengthS = "0" + totalLengthS;
                }

                mtid = totalLengthS + mtid;

                // Type 1 is recorded for a mini statement, or 17 when field 94 carries the
                // 40401PISO marker, in which case a charge with code 18 is also posted.
                _transactionTypeX = 1;

                if (_fld94.Contains("40401PISO"))
                {
                    _transactionTypeX = 17;
                    double ledgerBalanceAT = 0, freeFundsAT = 0;
                    int facility = 0, transactionTypeX = 0;
                    string transactionComments = "", tranFeeS = "";
                    crbf.Withdraw(_lci, crbf.ChargesTotalAmount(18, _atmAmount), "AW", "1.00", DateDDMMYY, TimeHHMMSS, _atmUnitId.ToUpper(), _atmTraceId.ToUpper(), _atmTraceIdRev.ToUpper(), _atmCardNo.ToUpper(), "", "POS-MINI STATEMENT", _atmAmount, _atmLocation, _cardAcceptorTerminalId, ref ledgerBalanceAT, ref freeFundsAT, ref tranFeeS, ref facility, ref transactionTypeX, ref transactionComments, false, 17, IsCoopBank, _retrievalReferenceNo);
                }

                // The audit trail always runs for a reply that got this far, with the type chosen
                // just above.
                crbf.LogRequestAuditTrail(savingsAcc, _atmCardNo.ToUpper(), _atmAmount, _atmUnitId.ToUpper(), _atmLocation.ToUpper(), _transactionTypeX, _atmTraceId.ToUpper());
            }
            catch (Exception ex)
            {
                CommonFunctions.Logexception(ex);
                ex.Data.Clear();
                mtid = "";
            }
            return mtid;
        }

        /// <summary>
        /// Tries the processing-code classifier first and the MTI classifier (MTI at characters 4
        /// to 7) only when that returns MtUnknown, so a matching POS rule takes precedence over any
        /// MTI rule.
        /// </summary>
        private EMSGTYPE GetThisRequestMessageType(string clientRequest)
        {
            var msgType = GetMessageType(_procCode.Substring(0, 2), _fld41, _fld42, _fld94);
            if (msgType == EMSGTYPE.MtUnknown)
            {
                msgType = GetMessageType(clientRequest.Substring(4, 4), _procCode.Substring(0, 2), _fld41, _fld42, _fld94);
            }

            return msgType;
        }

        /// <summary>
        /// Writes one message to the console and the log file: the raw text, then type, time, card,
        /// account, name and amount. The log also lists every decoded field as XML-like lines with
        /// masked values, and for a non-request the console spells out field 39. Request text
        /// prints in green, other text in yellow, and the previous colour is restored.
        /// </summary>
        private void EchoToOutputDevices(string clientRequest, bool request, string[,] fieldsPresent, EMSGTYPE mSGTYPE, LinkedCardInfo lci)
        {
            var consoleOut = new StringBuilder();
            var logFile = new StringBuilder();

            // Card number is masked like the raw text; account number and name come from the
            // linked card record as given.
            var cardNo = Masked(_atmCardNo);
            var accNo = lci.LinkedAccountNumber;
            var names = lci.CardHolderName;
            var date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff");
            var mtDesc = "Response";

            if (request)
                mtDesc = "Request";

            var mtdesc = RequestDescription(mSGTYPE) + mtDesc;

            logFile.AppendLine(Masked(clientRequest));
            consoleOut.AppendLine(Masked(clientRequest));

            logFile.AppendLine("<Transaction name=\"" + mtdesc + "\">");
            logFile.AppendLine("\t<Date>" + date + "</Date>");
            logFile.AppendLine("\t<CardNo>" + cardNo + "</CardNo>");
            logFile.AppendLine("\t<AccountNo>" + accNo + "</AccountNo>");
            logFile.AppendLine("\t<Names>" + names + "</Names>");
            logFile.AppendLine("\t<Amount>" + _atmAmount + "</Amount>");
            logFile.AppendLine("\t<fields>");

            consoleOut.AppendLine("Transaction\t" + mtdesc);
            consoleOut.AppendLine("\tDate\t" + date);
            consoleOut.AppendLine("\tCard\t" + cardNo);
            consoleOut.AppendLine("\tAccount\t" + accNo);
            consoleOut.AppendLine("\tNames\t" + names);
            consoleOut.AppendLine("\tAmount\t" + _atmAmount);

            // Reads _totalFields rows, the count set by the last DecodeRequest call.
            for (var i = 0; i < _totalFields; i++)
            {
                logFile.AppendLine("\t\t<field id= \"" + fieldsPresent[i, 0] + "\" value= \"" + Masked(fieldsPresent[i, 4]) + "\"/>");
                if (fieldsPresent[i, 0] == "39" && !request)
                {
                    var sts = "";
                    // Status texts match the codes Encode writes: 000 or 400 approved, 118, 116,
                    // and 111 or any other code shown as a system error.
                    switch (fieldsPresent[i, 4])
                    {
                        case "400":
                        case "000":
                            sts = "Approved";
                            break;
                        case "118":
                            sts = "No records or Blocked account";
                            break;
                        case "116":
                            sts = "Insufficient amount";
                            break;
                        case "111":
                            sts = "System error";
                            break;
                        default:
                            sts = "System error";
                            break;
                    }

                    consoleOut.AppendLine("\tStatus\t" + fieldsPresent[i, 4] + ": " + sts);
                }
            }
            logFile.AppendLine("\t</fields>");
            logFile.AppendLine("</Transaction>\n\n\n");

            var prevConsColor = Console.ForegroundColor;

            Console.ForegroundColor = request ? ConsoleColor.Green : ConsoleColor.Yellow;
            Console.WriteLine(consoleOut.ToString());
            Console.ForegroundColor = prevConsColor;

            CommonFunctions.WriteLog(CommonFunctions.LogFileName, logFile.ToString());
        }

        // The text as the log shows it: the card number as its first six and last four digits, the track data hidden.
        private string Masked(string text)
        {
            if (text != null && _transaction2Data.Length > 0)
                text = text.Replace(_transaction2Data, new string('*', _transaction2Data.Length));
            // Only card numbers longer than ten characters are masked; a 16-digit number keeps its
            // first six and last four digits with six stars between.
            if (text != null && _atmCardNo.Length > 10)
                text = text.Replace(_atmCardNo, _atmCardNo.Substring(0, 6) + new string('*', _atmCardNo.Length - 10) + _atmCardNo.Substring(_atmCardNo.Length - 4));
            return text;
        }

        /// <summary>
        /// Splits a message into a rows-by-5 array of field number, length, variable flag, prefix
        /// width and value, then copies values into instance fields, looks up the card and
        /// classifies a request, logs it and writes the request audit trail. Text under 60
        /// characters is logged as an echo reply and returns null without the second stage. A parse
        /// failure also returns null, but the second stage still runs on whatever rows were filled.
        /// </summary>
        public string[,] DecodeRequest(string clientRequest, bool request)
        {
            string[,] returnValue = null;
            Console.ForegroundColor = ConsoleColor.Blue;
            string[,] decodedFields = null;
            Double decodedAmount = 0;
            try
            {
                if (clientRequest.Length < 60)
                {
                    CommonFunctions.WriteLog(CommonFunctions.LogFileName, "Received Echo Reply From Transmaster: " + clientRequest + "\n");
                    return returnValue;
                }

                var tempBit = "";
                // Characters 0 to 3 are the length and 4 to 7 the MTI; the bitmap is the 32 hex
                // digits from character 8, i.e. 128 bits, e.g. F2 expands to 11110010.
                _bitmapHexa = clientRequest.Substring(8, 32);
                for (var i = 0; i < 32; i++)
                {
                    tempBit += HexToBinary(_bitmapHexa.Substring(i, 1));
                }

                _bitmapBinary = tempBit;
                _totalFields = 0;

                // Counts set bits, bit 1 included, to size the field array.
                for (var i = 0; i < tempBit.Length; i++)
                    if (tempBit.Substring(i, 1) == "1") _totalFields += 1;

                decodedFields = new string[_totalFields, 5];
                // Row 0 first holds the bitmap as field 1, with length 32 and no prefix.
                decodedFields[0, 0] = "1";
                decodedFields[0, 1] = "32";
                decodedFields[0, 2] = "FALSE";
                decodedFields[0, 3] = "0";
                decodedFields[0, 4] = clientRequest.Substring(8, 32);

                var fieldLength = 0;
                var arrayPosition = -1;
                // Field data starts right after the bitmap at character 40; offset moves past each
                // length prefix and each value.
                int offset = 40;

                // Walks bits 2 to 128, where index i is bit i + 1; bit 1 only says the bitmap has
                // 128 bits, so it is never read as data.
                for (var i = 1; i < tempBit.Length; i++)
                {

                    fieldLength = 0;
                    var byteDecision = tempBit.Substring(i, 1);
                    if (byteDecision == "1")
                    {
                        arrayPosition += 1;
                        // Fixed fields take their length from the table; variable fields read it
                        // from the message.
                        if (FieldIsVariable(i + 1) == false)
                            fieldLength = FieldLength(i + 1);
                        else
                        {
                            // A variable field starts with its length in 1 to 3 digits, e.g. for
                            // field 43 the text 12 means 12 characters follow. When IsNumberValid
                            // rejects those digits, a FormatException ends decoding.
                            var tempFieldLength = clientRequest.Substring(offset, VariableFieldLength(i + 1));

                            if (CommonFunctions.IsNumberValid(tempFieldLength))
                                fieldLength = Convert.ToInt32(tempFieldLength);
                            else
                                throw new FormatException("Field " + (i + 1) + " has no length: " + tempFieldLength);

                            // The prefix digits are consumed before the value is read.
                            offset += VariableFieldLength(i + 1);
                        }

                        decodedFields[arrayPosition, 0] = (i + 1).ToString();
                        decodedFields[arrayPosition, 1] = fieldLength.ToString();
                        decodedFields[arrayPosition, 2] = (FieldIsVariable(Convert.ToInt32(decodedFields[arrayPosition, 0]))).ToString();
                        decodedFields[arrayPosition, 3] = (VariableFieldLength(Convert.ToInt32(decodedFields[arrayPosition, 0]))).ToString();

                        // A field running past the end of the text ends decoding with a
                        // FormatException naming the field.
                        if (clientRequest.Length >= offset + fieldLength)
                        {
                            decodedFields[arrayPosition, 4] = clientRequest.Substring(offset, fieldLength);
                        }
                        else
                        {
                            throw new FormatException("Field " + (i + 1) + " runs past the end of the message");
                        }


                        offset += fieldLength;
                        // returnValue is set only once a field has been read, so a bitmap with no
                        // data bits returns null.
                        returnValue = decodedFields;
                    }
                }
            }
            catch (Exception ex)
            {
                // The message is printed and logged; instance fields keep whatever the earlier
                // steps set.
                Console.WriteLine(ex.Message + "Request : " + clientRequest);
                CommonFunctions.Logexception(ex);
                ex.Data.Clear();
                returnValue = null;

            }
            
            try
            {
                // Traffic fields are cleared before each copy; fields not listed here keep the
                // previous message's values when the new message lacks them.
                _atmTraceId = string.Empty;
                _atmUnitId = string.Empty;
                _atmPostingS = string.Empty;
                _atmCardNo = string.Empty;
                _atmDescription = string.Empty;
                _atmAmount = 0;
                _atmTransTime = "";
                _atmLocation = string.Empty;
                _atmMpesaPhoneNumber = string.Empty;
                _atmMpesaTransactionDescription = string.Empty;

                for (var i = 0; i < _totalFields; i++)
                {
                    // Rows never filled are null and skipped.
                    if (decodedFields[i, 0] != null)
                    {
                        if (decodedFields[i, 0] == "2")
                        {
                            _atmCardNo = decodedFields[i, 4];
                            _atmDescription = _atmCardNo;
                        }
                        if (decodedFields[i, 0] == "3")
                        {
                            _processingCode = decodedFields[i, 4];
                            _procCode = decodedFields[i, 4];
                        }
                        if (decodedFields[i, 0] == "4")
                        {
                            // Amounts arrive in minor units, e.g. 000000150000 becomes 1500. When
                            // both fields 4 and 6 are present, field 6 wins because its row comes
                            // later.
                            decodedAmount = Convert.ToDouble(decodedFields[i, 4]) / 100;
                            _atmAmount = decodedAmount;

                        }
                        if (decodedFields[i, 0] == "6")
                        {
                            _cardholderBilling = decodedFields[i, 4];
                            decodedAmount = Convert.ToDouble(decodedFields[i, 4]) / 100;
                            _atmAmount = decodedAmount;
                        }
                        if (decodedFields[i, 0] == "7")
                        {
                            _transmissionDateTime = decodedFields[i, 4];
                            // _atmPostingS records the local receive time, not the field 7 value.
                            _atmPostingS = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffff");
                        }
                        if (decodedFields[i, 0] == "10")
                        {
                            _conversionRate = decodedFields[i, 4];
                        }
                        if (decodedFields[i, 0] == "11")
                        {
                            _systemTraceAuditNo = decodedFields[i, 4];
                            _atmTraceId = _systemTraceAuditNo;
                        }
                        if (decodedFields[i, 0] == "56")
                        {
                            // Takes the six characters at positions 4 to 9; a value under ten
                            // characters throws, which ends this stage before logging and the
                            // audit trail.
                            _atmTraceIdRev = decodedFields[i, 4].Substring(4, 6);
                        }
                        if (decodedFields[i, 0] == "12")
                        {
                            _dateTimeLocal = decodedFields[i, 4];
                            _atmTransTime = _dateTimeLocal;
                        }
                        if (decodedFields[i, 0] == "14")
                        {
                            _expiryDate = decodedFields[i, 4];
                        }
                        if (decodedFields[i, 0] == "22")
                        {
                            _posEntryMode = decodedFields[i, 4];
                        }
                        if (decodedFields[i, 0] == "24")
                        {
                            _functionCode = decodedFields[i, 4];
                        }
                        if (decodedFields[i, 0] == "26")
                        {
                            _posCaptureCode = decodedFields[i, 4];
                            _fld26 = _posCaptureCode;
                        }

                        if (decodedFields[i, 0] == "28")
                        {
                            _transactionFee = decodedFields[i, 4];
                        }
                        if (decodedFields[i, 0] == "29")
                        {
                            _settlementFee = decodedFields[i, 4];
                        }
                        if (decodedFields[i, 0] == "31")
                        {
                            _settlementProcessingFee = decodedFields[i, 4];
                        }

                        if (decodedFields[i, 0] == "50")
                        {
                            _settlementCurrencyCode = decodedFields[i, 4];
                        }
                        if (decodedFields[i, 0] == "32")
                        {
                            _acquiringInstitutionIdCode = decodedFields[i, 4];
                        }
                        if (decodedFields[i, 0] == "33")
                        {
                            _forwardingInstitutionIdCode = decodedFields[i, 4];
                        }
                        if (decodedFields[i, 0] == "35")
                        {
                            _transaction2Data = decodedFields[i, 4];
                        }
                        if (decodedFields[i, 0] == "37")
                        {
                            _retrievalReferenceNo = decodedFields[i, 4];
                        }
                        if (decodedFields[i, 0] == "38")
                        {
                            _authorisationIdResponse = decodedFields[i, 4];
                        }
                        if (decodedFields[i, 0] == "39")
                        {
                            _responseCode = decodedFields[i, 4];
                        }
                        if (decodedFields[i, 0] == "41")
                        {
                            _cardAcceptorTerminalId = decodedFields[i, 4];
                            _fld41 = _cardAcceptorTerminalId;
                            // _atmUnitId stays empty; the terminal id lives in
                            // _cardAcceptorTerminalId.
                            _atmUnitId = "";
                        }

                        if (decodedFields[i, 0] == "42")
                        {
                            _cardAcceptorIdCode = decodedFields[i, 4];
                            _fld42 = _cardAcceptorIdCode;
                            // Vendor and flag reset first, then set from substrings tested in
                            // order: POSBR gives PvCoopBranch with flag 1, POSSA gives PvSaccoPos,
                            // POSAG or POSMR gives PvAgentBanking.
                            IsCoopBank = "0";
                            PosVendor = EPOSVENDOR.PvAtmLobby;

                            if (_fld42.Contains("POSBR"))
                            {
                                PosVendor = EPOSVENDOR.PvCoopBranch;
                                IsCoopBank = "1";
                            }
                            else if (_fld42.Contains("POSSA"))
                            {
                                PosVendor = EPOSVENDOR.PvSaccoPos;
                                IsCoopBank = "0";
                            }
                            else if (_fld42.Contains("POSAG") || _fld42.Contains("POSMR"))
                            {
                                PosVendor = EPOSVENDOR.PvAgentBanking;
                                IsCoopBank = "0";
                            }
                        }
                        if (decodedFields[i, 0] == "43")
                        {
                            _cardAcceptorNameLocation = decodedFields[i, 4];
                            _atmLocation = _cardAcceptorNameLocation;
                        }
                        if (decodedFields[i, 0] == "48")
                        {
                            _additionalDataPrivate = decodedFields[i, 4];
                        }
                        if (decodedFields[i, 0] == "49")
                        {
                            _transactionCurrencyCode = decodedFields[i, 4];
                        }
                        if (decodedFields[i, 0] == "51")
                        {
                            _cardholderBillingCurCode = decodedFields[i, 4];
                        }
                        if (decodedFields[i, 0] == "93")
                        {
                            _responseIndicator = decodedFields[i, 4];
                        }
                        if (decodedFields[i, 0] == "94")
                        {
                            _serviceIndicator = decodedFields[i, 4];
                            _fld94 = _serviceIndicator;
                        }
                        if (decodedFields[i, 0] == "95")
                        {
                            _replacementAmounts = decodedFields[i, 4];
                        }
                        if (decodedFields[i, 0] == "98")
                        {
                            _atmMpesaPhoneNumber = decodedFields[i, 4];
                            _fld98 = _atmMpesaPhoneNumber;
                            // Field 98 is split on commas and the second part kept only when there
                            // are exactly two parts, e.g. A,B gives B; other values leave the
                            // number empty, while _fld98 keeps the raw text.
                            var split = _atmMpesaPhoneNumber.Split(',');
                            if (split.GetUpperBound(0) == 1)
                                _atmMpesaPhoneNumber = split[1];
                            else
                                _atmMpesaPhoneNumber = "";
                        }
                        // Field 41 is also stored as the description that ResponseBalance tests
                        // for MPMOBILE or MOBILE.
                        if (decodedFields[i, 0] == "41")
                        {
                            _atmMpesaTransactionDescription = decodedFields[i, 4];
                        }
                        if (decodedFields[i, 0] == "100")
                        {
                            _receivingInstitutionIdCode = decodedFields[i, 4];
                        }
                        if (decodedFields[i, 0] == "103")
                        {
                            _accountIdentification2 = decodedFields[i, 4];
                        }
                    }
                }

                // Needs field 3 with at least two characters; otherwise Substring throws, and the
                // card lookup, logging and audit trail below are skipped.
                _transactionType = MessageTypeNumber(clientRequest.Substring(4, 4), _procCode.Substring(0, 2)).ToString();
                

                // Card lookup and classification happen only for requests; a non-request decode
                // keeps the previous _lci and _isoMessageType.
                if (request)
                {
                    _lci = crbf.GetLinkedCardInfo(_atmCardNo);
                    _isoMessageType = GetThisRequestMessageType(clientRequest);
                    
                }


                // Logging runs before any posting, with the card and type just found.
                EchoToOutputDevices(clientRequest, request, decodedFields, _isoMessageType, _lci);


                // Every decoded value goes to the audit trail, including the amount as text and
                // both bitmap forms.
                crbf.RequestAuditTrail(_processingCode, decodedAmount.ToString(), _cardholderBilling, _transmissionDateTime, _conversionRate, _systemTraceAuditNo, _dateTimeLocal, _expiryDate, _posEntryMode, _functionCode, _posCaptureCode, _transactionFee, _settlementFee, _settlementProcessingFee, _acquiringInstitutionIdCode, _forwardingInstitutionIdCode, _transaction2Data, _retrievalReferenceNo, _authorisationIdResponse, _responseCode, _cardAcceptorTerminalId, _cardAcceptorIdCode, _cardAcceptorNameLocation, _additionalDataPrivate, _transactionCurrencyCode, _settlementCurrencyCode, _cardholderBillingCurCode, _responseIndicator, _serviceIndicator, _replacementAmounts, _receivingInstitutionIdCode, _accountIdentification2, _accountNo, _transactionType, _bitmapHexa, _bitmapBinary);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                CommonFunctions.Logexception(ex);
                ex.Data.Clear();
            }
            return returnValue;
        }

        /// <summary>
        /// Answers one fixed request text with a fixed reply and no decoding; every other message
        /// is decoded as a request and passed to Encode, which depends on the state that decode
        /// leaves.
        /// </summary>
        public string EncodeResponse(string clientRequest)
        {
            try
            {
                if (clientRequest == "004718040030011000000000000002061015053113831061015")
                {
                    return "004418140030010002000000000002061015053113831800";
                }
            }
            catch (Exception ex)
            {
                CommonFunctions.Logexception(ex);
                ex.Data.Clear();
            }

            return Encode(clientRequest, DecodeRequest(clientRequest, true));
        }

        /// <summary>
        /// Turns the state left by DecodeRequest into the reply: rebuilds the 128-bit string from
        /// the request's bitmap, restores the full processing code from field 3 and dispatches on
        /// _isoMessageType. MTIs 1420 and 1421 always take the reversal path. The posting code is
        /// then mapped to the response code that replaces the *** placeholder. A null field array
        /// gives an empty reply.
        /// </summary>
        protected string Encode(string clientRequest, string[,] fieldsPresent)
        {
            var returnValue = "";
            try
            {
                if (fieldsPresent == null)
                    return "";

                var tempBit = "";
                for (var i = 0; i < 32; i++)
                {
                    tempBit += HexToBinary(clientRequest.Substring(8, 32).Substring(i, 1));
                }
                for (var i = 0; i < fieldsPresent.GetUpperBound(0); i++)
                {
                    // Restores _procCode to the full field 3 value, which ResponseBalance cuts to
                    // two digits while it builds a reply.
                    if (fieldsPresent[i, 0] == "3")
                        _procCode = fieldsPresent[i, 4];
                }

                if (clientRequest.Substring(4, 4) != "1420" && clientRequest.Substring(4, 4) != "1421")
                {
                    // _isoMessageType must come from DecodeRequest with request true for the same
                    // message; MtUnknown matches no case and leaves the reply empty.
                    switch (_isoMessageType)
                    {
                        case EMSGTYPE.MtRequestCheckBalance:
                            returnValue = ResponseBalance(clientRequest, tempBit, EBALANCE.BalBalance, fieldsPresent);
                            break;
                        case EMSGTYPE.MtRequestMiniStatement:
                            _transactionTypeX = 1;
                            returnValue = ResponseMiniStatement(clientRequest, tempBit, fieldsPresent);
                            break;
                        case EMSGTYPE.MtRequestCashWithdrawalCoop:
                            returnValue = ResponseBalance(clientRequest, tempBit, EBALANCE.BalCashWithdrawalCoop, fieldsPresent);
                            break;
                        case EMSGTYPE.MtRequestCashWithdrawalVisa:
                            returnValue = ResponseBalance(clientRequest, tempBit, EBALANCE.BalCashWithdrawalVisa, fieldsPresent);
                            break;
                        case EMSGTYPE.MtRequestReversal:
                            returnValue = ResponseBalance(clientRequest, tempBit, EBALANCE.BalReversal, fieldsPresent);
                            break;
                        case EMSGTYPE.MtRequestMPesaWd:
                            // MtRequestMPesaWd splits again on whether the raw message contains
                            // MOBILE anywhere; without it the request is posted as a utility
                            // payment.
                            if (clientRequest.Contains("MOBILE"))
                                returnValue = ResponseBalance(clientRequest, tempBit, EBALANCE.BalMPesaWithdrawal, fieldsPresent);
                            else
                                returnValue = ResponseBalance(clientRequest, tempBit, EBALANCE.BalUtilityPayment, fieldsPresent);
                            break;
                        case EMSGTYPE.MtRequestAirtimeTopup:
                            returnValue = ResponseBalance(clientRequest, tempBit, EBALANCE.BalAirtimeTopup, fieldsPresent);
                            break;
                        case EMSGTYPE.MtUtilityPayment:
                            returnValue = ResponseBalance(clientRequest, tempBit, EBALANCE.BalUtilityPayment, fieldsPresent);
                            break;
                        case EMSGTYPE.MtPosBenefitCashWithdrawal:
                            returnValue = ResponseBalance(clientRequest, tempBit, EBALANCE.BalPosBenefitCashWithdrawal, fieldsPresent);
                            break;
                        case EMSGTYPE.MtPosCashDeposit:
                            returnValue = ResponseBalance(clientRequest, tempBit, EBALANCE.BalPosCashDeposit, fieldsPresent);
                            break;
                        case EMSGTYPE.MtPosCashDepositToCard:
                            returnValue = ResponseBalance(clientRequest, tempBit, EBALANCE.BalPosCashDepositToCard, fieldsPresent);
                            break;
                        case EMSGTYPE.MtPosmBanking:
                            returnValue = ResponseBalance(clientRequest, tempBit, EBALANCE.BalPosmBanking, fieldsPresent);
                            break;
                        case EMSGTYPE.MtPosPurchaseWithCashBack:
                            returnValue = ResponseBalance(clientRequest, tempBit, EBALANCE.BalPosPurchaseWithCashBack, fieldsPresent);
                            break;
                        case EMSGTYPE.MtPosSchoolPayment:
                            returnValue = ResponseBalance(clientRequest, tempBit, EBALANCE.BalPosSchoolPayment, fieldsPresent);
                            break;
                        case EMSGTYPE.MtPosCashWithdrawal:
                            returnValue = ResponseBalance(clientRequest, tempBit, EBALANCE.BalPosCashWithdrawal, fieldsPresent);
                            break;
                        case EMSGTYPE.MtRequestPos:
                            returnValue = ResponseBalance(clientRequest, tempBit, EBALANCE.BalPosNormalPurchase, fieldsPresent);
                            break;
                        case EMSGTYPE.MtPosBalanceEnquiry:
                            returnValue = ResponseBalance(clientRequest, tempBit, EBALANCE.BalPosBalance, fieldsPresent);
                            break;
                        case EMSGTYPE.MtPosMiniStatement:
                            returnValue = ResponseMiniStatement(clientRequest, tempBit, fieldsPresent);
                            break;
                    }
                }
                else
                {
                    returnValue = ResponseBalance(clientRequest, tempBit, EBALANCE.BalReversal, fieldsPresent);
                }

                // Posting codes map to response codes: 22 gives 000, or 400 for MTI 1420 or 1421;
                // 9, 23 and 76 give 118; 51 gives 116; 96 and anything else, an empty code
                // included, give 111. E.g. posting code 51 puts 116 into field 39.
                switch (_finalReturnValue)
                {
                    case "22":
                        if (clientRequest.Substring(4, 4) == "1420" || clientRequest.Substring(4, 4) == "1421")
                            _finalReturnValue = "400";
                        else
                            _finalReturnValue = "000";
                        break;
                    case "9":
                        _finalReturnValue = "118";
                        break;
                    case "23":
                        _finalReturnValue = "118";
                        break;
                    case "51":
                        _finalReturnValue = "116";
                        break;
                    case "76":
                        _finalReturnValue = "118";
                        break;
                    case "96":
                        _finalReturnValue = "111";
                        break;
                    default:
                        _finalReturnValue = "111";
                        break;
                }

                // The placeholder has three characters like every mapped code, so field 39 keeps
                // its length and the reply's length prefix stays correct.
                if (_finalReturnValue.Length > 0)
                    returnValue = returnValue.Replace("***", _finalReturnValue);
                else
                    returnValue = returnValue.Replace("***", "118");
            }
            catch (Exception ex)
            {
                CommonFunctions.Logexception(ex);
                ex.Data.Clear();
            }
            return returnValue;
        }

        /// <summary>
        /// Recognises an echo by MTI 1804 at characters 4 to 7 and the three characters 831
        /// starting nine from the end. Text too short for either Substring throws inside and counts
        /// as false.
        /// </summary>
        public bool EchoRequest(string echoRequest)
        {
            var returnValue = false;
            try
            {
                returnValue = echoRequest.Substring(4, 4) == "1804" && echoRequest.Substring(echoRequest.Length - 9, 3) == "831";
            }
            catch (Exception ex)
            {
                CommonFunctions.Logexception(ex);
                ex.Data.Clear();
            }
            return returnValue;
        }

        /// <summary>
        /// Builds the echo answer: MTI 1814, the request's bitmap and fields up to nine characters
        /// from the end, 830 where the request had 831, and the last six characters unchanged.
        /// Output length equals input length, so the prefix is the input length minus 4, e.g. a
        /// 60-character request gets 0056; on failure the reply is empty.
        /// </summary>
        public string EchoReply(string echoRequest)
        {
            var returnValue = "";
            try
            {
                returnValue = (echoRequest.Length - 4).ToString("0000") + "1814" + echoRequest.Substring(8, echoRequest.Length - 17) + "830" + echoRequest.Substring(echoRequest.Length - 6);
            }
            catch (Exception ex)
            {
                CommonFunctions.Logexception(ex);
                ex.Data.Clear();
            }
            return returnValue;
        }

        /// <summary>
        /// Fixed sign-on message text followed by today's date from DateYYMMDD, so the message
        /// changes each day.
        /// </summary>
        public string AuthenticationRequest()
        {
            return "004718040030011000000000000002061015053113801" + DateYYMMDD;
        }
    }
}
