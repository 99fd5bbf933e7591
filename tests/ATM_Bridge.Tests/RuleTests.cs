using System;
using System.IO;
using Xunit;
using static ATM_Bridge.ISO8583;

namespace ATM_Bridge.Tests
{
    // The rules and error paths that the jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void ReversalOfATraceThatWasNeverPostedCreditsNothing()
        {
            Bank.Start();
            // The reversal is sent under another card, so it points at a trace that card never
            // had; 400 and an untouched balance of 50000 show nothing was credited.
            Reply reply = Bank.Process(Samples.Reversal.Replace("4299347600009663", "1234567891011121"));
            Assert.Equal("400", reply.Field(39));
            Assert.Equal(50000, Bank.Balance("1234567891011121"));
        }

        [Fact]
        public void ARequestThatEndsInsideAFieldOrHasNoFieldLengthGetsNoReplyAndIsNotPosted()
        {
            Bank.Start();
            // Dropping the last 10 characters ends the message inside a field.
            Assert.Equal("", Bank.Process(Samples.WithdrawalCoopAtm.Substring(0, Samples.WithdrawalCoopAtm.Length - 10)).Text);
            // An X in the length digits leaves the field without a readable length.
            Assert.Equal("", Bank.Process(Samples.WithdrawalCoopAtm.Replace("40BANDARI001", "4XBANDARI001")).Text);
            Assert.Equal(50000, Bank.Balance("1234567891011121"));
        }

        [Fact]
        public void TraceLookupsThatFailAreNotTakenAsNotPosted()
        {
            // Core banking unreachable: "not found" would let the withdrawal or the reversal be posted again.
            Bank.Start();
            // Index 7 is the core banking port; a port that FreePort has just released refuses
            // connections, so both lookups must throw rather than report the trace as absent.
            Bank.Setting(7, Bank.FreePort().ToString());
            CoreBankingFunctions bank = new CoreBankingFunctions();
            Assert.ThrowsAny<Exception>(() => bank.TraceIdExists("271537", "0101000123", 1500));
            Assert.ThrowsAny<Exception>(() => bank.ReversalTraceIdExists("244890", "0101000456", 10000));
        }

        [Fact]
        public void GetConfigsOnAMissingFileFailsTheStart()
        {
            Assert.Throws<FileNotFoundException>(() => new AtmProxySetup().GetConfigs("no-such-settings.txt"));
        }

        [Fact]
        public void MessageTypeRoutingWhereTwoRulesMeet()
        {
            // The processing-code rules (agency POS, field 94 40401PISO) come before the MTI rules.
            Assert.Equal(EMSGTYPE.MtPosBalanceEnquiry, GetMessageType("31", "POS00418", "POSAG000192", "40401PISO"));
            Assert.Equal(EMSGTYPE.MtUnknown, GetMessageType("31", "0052    ", "KCBK", "RTPSVISDIF"));
            // The same values that give MtUnknown without an MTI route to a balance check when MTI
            // 1100 is given.
            Assert.Equal(EMSGTYPE.MtRequestCheckBalance, GetMessageType("1100", "31", "0052    ", "KCBK", "RTPSVISDIF"));
            Assert.Equal(EMSGTYPE.MtRequestPos, GetMessageType("00", "00000902", "7235690", "40401PISO"));
            // 1200 / 00: utility at an ATM on the bank's network, else M-Pesa and airtime.
            Assert.Equal(EMSGTYPE.MtUtilityPayment, GetMessageType("1200", "00", "ATM0346 ", "00351001", "RTPSID9900"));
            Assert.Equal(EMSGTYPE.MtRequestMPesaWd, GetMessageType("1200", "00", "MOBILE  ", "1000002", "RTPSID9900"));
        }
    }
}
