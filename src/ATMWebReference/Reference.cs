namespace ATM_Bridge.ATMWebReference {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    using System.Web.Services.Protocols;
    using System.ComponentModel;
    using System.Web.Services;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ATMBridge_Binding", Namespace="urn:microsoft-dynamics-schemas/codeunit/ATMBridge")]
    public class ATMBridge : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback GetBookBalanceOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetAccountMinistatementOperationCompleted;

        private System.Threading.SendOrPostCallback WithdrawOperationCompleted;

        private System.Threading.SendOrPostCallback WithdrawMpesaOperationCompleted;

        private System.Threading.SendOrPostCallback LogAtmRequestOperationCompleted;

        private System.Threading.SendOrPostCallback GetUnclearedEffectsOperationCompleted;

        private System.Threading.SendOrPostCallback TraceIdExistsOperationCompleted;

        private System.Threading.SendOrPostCallback ReversalTraceIdExistsOperationCompleted;

        private System.Threading.SendOrPostCallback ChargesTotalAmountOperationCompleted;

        private System.Threading.SendOrPostCallback GetLinkedCardInfoOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        /// <remarks/>
        public ATMBridge() {
            this.Url = global::ATM_Bridge.Properties.Settings.Default.atmproxy_ATMWebReference_ATMBridge;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public event GetBookBalanceCompletedEventHandler GetBookBalanceCompleted;

        /// <remarks/>
        public event GetAccountMinistatementCompletedEventHandler GetAccountMinistatementCompleted;
        
        /// <remarks/>
        public event WithdrawCompletedEventHandler WithdrawCompleted;
        
        /// <remarks/>
        public event WithdrawMpesaCompletedEventHandler WithdrawMpesaCompleted;

        /// <remarks/>
        public event LogAtmRequestCompletedEventHandler LogAtmRequestCompleted;

        /// <remarks/>
        public event GetUnclearedEffectsCompletedEventHandler GetUnclearedEffectsCompleted;

        /// <remarks/>
        public event TraceIdExistsCompletedEventHandler TraceIdExistsCompleted;

        /// <remarks/>
        public event ReversalTraceIdExistsCompletedEventHandler ReversalTraceIdExistsCompleted;

        /// <remarks/>
        public event ChargesTotalAmountCompletedEventHandler ChargesTotalAmountCompleted;

        /// <remarks/>
        public event GetLinkedCardInfoCompletedEventHandler GetLinkedCardInfoCompleted;


        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:microsoft-dynamics-schemas/codeunit/ATMBridge:GetBookBalance", RequestNamespace="urn:microsoft-dynamics-schemas/codeunit/ATMBridge", ResponseElementName="GetBookBalance_Result", ResponseNamespace="urn:microsoft-dynamics-schemas/codeunit/ATMBridge", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void GetBookBalance(string cardNumber, ref string status, ref string statusDescription) {
            object[] results = this.Invoke("GetBookBalance", new object[] {
                        cardNumber,
                        status,
                        statusDescription});
            status = ((string)(results[0]));
            statusDescription = ((string)(results[1]));
        }
        
        /// <remarks/>
        public void GetBookBalanceAsync(string cardNumber, string status, string statusDescription) {
            this.GetBookBalanceAsync(cardNumber, status, statusDescription, null);
        }
        
        /// <remarks/>
        public void GetBookBalanceAsync(string cardNumber, string status, string statusDescription, object userState) {
            if ((this.GetBookBalanceOperationCompleted == null)) {
                this.GetBookBalanceOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetBookBalanceOperationCompleted);
            }
            this.InvokeAsync("GetBookBalance", new object[] {
                        cardNumber,
                        status,
                        statusDescription}, this.GetBookBalanceOperationCompleted, userState);
        }
        
        private void OnGetBookBalanceOperationCompleted(object arg) {
            if ((this.GetBookBalanceCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetBookBalanceCompleted(this, new GetBookBalanceCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:microsoft-dynamics-schemas/codeunit/ATMBridge:GetAccountMinistatement", RequestNamespace="urn:microsoft-dynamics-schemas/codeunit/ATMBridge", ResponseElementName="GetAccountMinistatement_Result", ResponseNamespace="urn:microsoft-dynamics-schemas/codeunit/ATMBridge", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void GetAccountMinistatement(string cardNumber, ref string status, ref string statusDescription) {
            object[] results = this.Invoke("GetAccountMinistatement", new object[] {
                        cardNumber,
                        status,
                        statusDescription});
            status = ((string)(results[0]));
            statusDescription = ((string)(results[1]));
        }
        
        /// <remarks/>
        public void GetAccountMinistatementAsync(string cardNumber, string status, string statusDescription) {
            this.GetAccountMinistatementAsync(cardNumber, status, statusDescription, null);
        }
        
        /// <remarks/>
        public void GetAccountMinistatementAsync(string cardNumber, string status, string statusDescription, object userState) {
            if ((this.GetAccountMinistatementOperationCompleted == null)) {
                this.GetAccountMinistatementOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetAccountMinistatementOperationCompleted);
            }
            this.InvokeAsync("GetAccountMinistatement", new object[] {
                        cardNumber,
                        status,
                        statusDescription}, this.GetAccountMinistatementOperationCompleted, userState);
        }
        
        private void OnGetAccountMinistatementOperationCompleted(object arg) {
            if ((this.GetAccountMinistatementCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetAccountMinistatementCompleted(this, new GetAccountMinistatementCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:microsoft-dynamics-schemas/codeunit/ATMBridge:Withdraw", RequestNamespace="urn:microsoft-dynamics-schemas/codeunit/ATMBridge", ResponseElementName="Withdraw_Result", ResponseNamespace="urn:microsoft-dynamics-schemas/codeunit/ATMBridge", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void Withdraw(ref string tranType, ref string processCode, ref string termId, ref string trace, ref string reversalTraceID, ref string reversed, ref string cardNumber, ref string transactionDescription, ref decimal amount, ref string atmLocation, ref string cardAcceptorterminalId, ref string iTransType, ref string isCoopBankAtm, ref string refNo, ref string cardAccountNumber) {
            object[] results = this.Invoke("Withdraw", new object[] {
                        tranType,
                        processCode,
                        termId,
                        trace,
                        reversalTraceID,
                        reversed,
                        cardNumber,
                        transactionDescription,
                        amount,
                        atmLocation,
                        cardAcceptorterminalId,
                        iTransType,
                        isCoopBankAtm,
                        refNo,
                        cardAccountNumber});
            tranType = ((string)(results[0]));
            processCode = ((string)(results[1]));
            termId = ((string)(results[2]));
            trace = ((string)(results[3]));
            reversalTraceID = ((string)(results[4]));
            reversed = ((string)(results[5]));
            cardNumber = ((string)(results[6]));
            transactionDescription = ((string)(results[7]));
            amount = ((decimal)(results[8]));
            atmLocation = ((string)(results[9]));
            cardAcceptorterminalId = ((string)(results[10]));
            iTransType = ((string)(results[11]));
            isCoopBankAtm = ((string)(results[12]));
            refNo = ((string)(results[13]));
            cardAccountNumber = ((string)(results[14]));
        }
        
        /// <remarks/>
        public void WithdrawAsync(string tranType, string processCode, string termId, string trace, string reversalTraceID, string reversed, string cardNumber, string transactionDescription, decimal amount, string atmLocation, string cardAcceptorterminalId, string iTransType, string isCoopBankAtm, string refNo, string cardAccountNumber) {
            this.WithdrawAsync(tranType, processCode, termId, trace, reversalTraceID, reversed, cardNumber, transactionDescription, amount, atmLocation, cardAcceptorterminalId, iTransType, isCoopBankAtm, refNo, cardAccountNumber, null);
        }
        
        /// <remarks/>
        public void WithdrawAsync(string tranType, string processCode, string termId, string trace, string reversalTraceID, string reversed, string cardNumber, string transactionDescription, decimal amount, string atmLocation, string cardAcceptorterminalId, string iTransType, string isCoopBankAtm, string refNo, string cardAccountNumber, object userState) {
            if ((this.WithdrawOperationCompleted == null)) {
                this.WithdrawOperationCompleted = new System.Threading.SendOrPostCallback(this.OnWithdrawOperationCompleted);
            }
            this.InvokeAsync("Withdraw", new object[] {
                        tranType,
                        processCode,
                        termId,
                        trace,
                        reversalTraceID,
                        reversed,
                        cardNumber,
                        transactionDescription,
                        amount,
                        atmLocation,
                        cardAcceptorterminalId,
                        iTransType,
                        isCoopBankAtm,
                        refNo,
                        cardAccountNumber}, this.WithdrawOperationCompleted, userState);
        }
        
        private void OnWithdrawOperationCompleted(object arg) {
            if ((this.WithdrawCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.WithdrawCompleted(this, new WithdrawCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:microsoft-dynamics-schemas/codeunit/ATMBridge:WithdrawMpesa", RequestNamespace="urn:microsoft-dynamics-schemas/codeunit/ATMBridge", ResponseElementName="WithdrawMpesa_Result", ResponseNamespace="urn:microsoft-dynamics-schemas/codeunit/ATMBridge", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void WithdrawMpesa(ref string tranType, ref string processCode, ref string termId, ref string trace, ref string cardNumber, ref string transactionDescription, ref decimal amount, ref string atmLocation, ref string cardAcceptorterminalId, ref string iTransType, ref string refNo, ref string reversed, ref string cardAccountNumber) {
            object[] results = this.Invoke("WithdrawMpesa", new object[] {
                        tranType,
                        processCode,
                        termId,
                        trace,
                        cardNumber,
                        transactionDescription,
                        amount,
                        atmLocation,
                        cardAcceptorterminalId,
                        iTransType,
                        refNo,
                        reversed,
                        cardAccountNumber});
            tranType = ((string)(results[0]));
            processCode = ((string)(results[1]));
            termId = ((string)(results[2]));
            trace = ((string)(results[3]));
            cardNumber = ((string)(results[4]));
            transactionDescription = ((string)(results[5]));
            amount = ((decimal)(results[6]));
            atmLocation = ((string)(results[7]));
            cardAcceptorterminalId = ((string)(results[8]));
            iTransType = ((string)(results[9]));
            refNo = ((string)(results[10]));
            reversed = ((string)(results[11]));
            cardAccountNumber = ((string)(results[12]));
        }
        
        /// <remarks/>
        public void WithdrawMpesaAsync(string tranType, string processCode, string termId, string trace, string cardNumber, string transactionDescription, decimal amount, string atmLocation, string cardAcceptorterminalId, string iTransType, string refNo, string reversed, string cardAccountNumber) {
            this.WithdrawMpesaAsync(tranType, processCode, termId, trace, cardNumber, transactionDescription, amount, atmLocation, cardAcceptorterminalId, iTransType, refNo, reversed, cardAccountNumber, null);
        }
        
        /// <remarks/>
        public void WithdrawMpesaAsync(string tranType, string processCode, string termId, string trace, string cardNumber, string transactionDescription, decimal amount, string atmLocation, string cardAcceptorterminalId, string iTransType, string refNo, string reversed, string cardAccountNumber, object userState) {
            if ((this.WithdrawMpesaOperationCompleted == null)) {
                this.WithdrawMpesaOperationCompleted = new System.Threading.SendOrPostCallback(this.OnWithdrawMpesaOperationCompleted);
            }
            this.InvokeAsync("WithdrawMpesa", new object[] {
                        tranType,
                        processCode,
                        termId,
                        trace,
                        cardNumber,
                        transactionDescription,
                        amount,
                        atmLocation,
                        cardAcceptorterminalId,
                        iTransType,
                        refNo,
                        reversed,
                        cardAccountNumber}, this.WithdrawMpesaOperationCompleted, userState);
        }
        
        private void OnWithdrawMpesaOperationCompleted(object arg) {
            if ((this.WithdrawMpesaCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.WithdrawMpesaCompleted(this, new WithdrawMpesaCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:microsoft-dynamics-schemas/codeunit/ATMBridge:LogAtmRequest", RequestNamespace="urn:microsoft-dynamics-schemas/codeunit/ATMBridge", ResponseElementName="LogAtmRequest_Result", ResponseNamespace="urn:microsoft-dynamics-schemas/codeunit/ATMBridge", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void LogAtmRequest(ref int balanceType, ref string successCode, ref string cardAccountNumber, ref string cardNumber, ref decimal atmAmount, ref string atmUnitID, ref string atmLocation, ref string transactionTypeX, ref string atmTraceId, ref string retrievalReferenceNo) {
            object[] results = this.Invoke("LogAtmRequest", new object[] {
                        balanceType,
                        successCode,
                        cardAccountNumber,
                        cardNumber,
                        atmAmount,
                        atmUnitID,
                        atmLocation,
                        transactionTypeX,
                        atmTraceId,
                        retrievalReferenceNo});
            balanceType = ((int)(results[0]));
            successCode = ((string)(results[1]));
            cardAccountNumber = ((string)(results[2]));
            cardNumber = ((string)(results[3]));
            atmAmount = ((decimal)(results[4]));
            atmUnitID = ((string)(results[5]));
            atmLocation = ((string)(results[6]));
            transactionTypeX = ((string)(results[7]));
            atmTraceId = ((string)(results[8]));
            retrievalReferenceNo = ((string)(results[9]));
        }
        
        /// <remarks/>
        public void LogAtmRequestAsync(int balanceType, string successCode, string cardAccountNumber, string cardNumber, decimal atmAmount, string atmUnitID, string atmLocation, string transactionTypeX, string atmTraceId, string retrievalReferenceNo) {
            this.LogAtmRequestAsync(balanceType, successCode, cardAccountNumber, cardNumber, atmAmount, atmUnitID, atmLocation, transactionTypeX, atmTraceId, retrievalReferenceNo, null);
        }
        
        /// <remarks/>
        public void LogAtmRequestAsync(int balanceType, string successCode, string cardAccountNumber, string cardNumber, decimal atmAmount, string atmUnitID, string atmLocation, string transactionTypeX, string atmTraceId, string retrievalReferenceNo, object userState) {
            if ((this.LogAtmRequestOperationCompleted == null)) {
                this.LogAtmRequestOperationCompleted = new System.Threading.SendOrPostCallback(this.OnLogAtmRequestOperationCompleted);
            }
            this.InvokeAsync("LogAtmRequest", new object[] {
                        balanceType,
                        successCode,
                        cardAccountNumber,
                        cardNumber,
                        atmAmount,
                        atmUnitID,
                        atmLocation,
                        transactionTypeX,
                        atmTraceId,
                        retrievalReferenceNo}, this.LogAtmRequestOperationCompleted, userState);
        }
        
        private void OnLogAtmRequestOperationCompleted(object arg) {
            if ((this.LogAtmRequestCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.LogAtmRequestCompleted(this, new LogAtmRequestCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:microsoft-dynamics-schemas/codeunit/ATMBridge:GetUnclearedEffects", RequestNamespace="urn:microsoft-dynamics-schemas/codeunit/ATMBridge", ResponseElementName="GetUnclearedEffects_Result", ResponseNamespace="urn:microsoft-dynamics-schemas/codeunit/ATMBridge", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void GetUnclearedEffects(string cardAccountNumber, ref string responseMessage) {
            object[] results = this.Invoke("GetUnclearedEffects", new object[] {
                        cardAccountNumber,
                        responseMessage});
            responseMessage = ((string)(results[0]));
        }
        
        /// <remarks/>
        public void GetUnclearedEffectsAsync(string cardAccountNumber, string responseMessage) {
            this.GetUnclearedEffectsAsync(cardAccountNumber, responseMessage, null);
        }
        
        /// <remarks/>
        public void GetUnclearedEffectsAsync(string cardAccountNumber, string responseMessage, object userState) {
            if ((this.GetUnclearedEffectsOperationCompleted == null)) {
                this.GetUnclearedEffectsOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetUnclearedEffectsOperationCompleted);
            }
            this.InvokeAsync("GetUnclearedEffects", new object[] {
                        cardAccountNumber,
                        responseMessage}, this.GetUnclearedEffectsOperationCompleted, userState);
        }
        
        private void OnGetUnclearedEffectsOperationCompleted(object arg) {
            if ((this.GetUnclearedEffectsCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetUnclearedEffectsCompleted(this, new GetUnclearedEffectsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:microsoft-dynamics-schemas/codeunit/ATMBridge:TraceIdExists", RequestNamespace="urn:microsoft-dynamics-schemas/codeunit/ATMBridge", ResponseElementName="TraceIdExists_Result", ResponseNamespace="urn:microsoft-dynamics-schemas/codeunit/ATMBridge", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("return_value")]
        public bool TraceIdExists(ref string traceIdx, ref string cardAccountNumber, ref decimal amount) {
            object[] results = this.Invoke("TraceIdExists", new object[] {
                        traceIdx,
                        cardAccountNumber,
                        amount});
            traceIdx = ((string)(results[1]));
            cardAccountNumber = ((string)(results[2]));
            amount = ((decimal)(results[3]));
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void TraceIdExistsAsync(string traceIdx, string cardAccountNumber, decimal amount) {
            this.TraceIdExistsAsync(traceIdx, cardAccountNumber, amount, null);
        }
        
        /// <remarks/>
        public void TraceIdExistsAsync(string traceIdx, string cardAccountNumber, decimal amount, object userState) {
            if ((this.TraceIdExistsOperationCompleted == null)) {
                this.TraceIdExistsOperationCompleted = new System.Threading.SendOrPostCallback(this.OnTraceIdExistsOperationCompleted);
            }
            this.InvokeAsync("TraceIdExists", new object[] {
                        traceIdx,
                        cardAccountNumber,
                        amount}, this.TraceIdExistsOperationCompleted, userState);
        }
        
        private void OnTraceIdExistsOperationCompleted(object arg) {
            if ((this.TraceIdExistsCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.TraceIdExistsCompleted(this, new TraceIdExistsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:microsoft-dynamics-schemas/codeunit/ATMBridge:ReversalTraceIdExists", RequestNamespace="urn:microsoft-dynamics-schemas/codeunit/ATMBridge", ResponseElementName="ReversalTraceIdExists_Result", ResponseNamespace="urn:microsoft-dynamics-schemas/codeunit/ATMBridge", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("return_value")]
        public bool ReversalTraceIdExists(string reversalTraceIdx, string cardAccountNumber, decimal amount) {
            object[] results = this.Invoke("ReversalTraceIdExists", new object[] {
                        reversalTraceIdx,
                        cardAccountNumber,
                        amount});
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void ReversalTraceIdExistsAsync(string reversalTraceIdx, string cardAccountNumber, decimal amount) {
            this.ReversalTraceIdExistsAsync(reversalTraceIdx, cardAccountNumber, amount, null);
        }
        
        /// <remarks/>
        public void ReversalTraceIdExistsAsync(string reversalTraceIdx, string cardAccountNumber, decimal amount, object userState) {
            if ((this.ReversalTraceIdExistsOperationCompleted == null)) {
                this.ReversalTraceIdExistsOperationCompleted = new System.Threading.SendOrPostCallback(this.OnReversalTraceIdExistsOperationCompleted);
            }
            this.InvokeAsync("ReversalTraceIdExists", new object[] {
                        reversalTraceIdx,
                        cardAccountNumber,
                        amount}, this.ReversalTraceIdExistsOperationCompleted, userState);
        }
        
        private void OnReversalTraceIdExistsOperationCompleted(object arg) {
            if ((this.ReversalTraceIdExistsCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ReversalTraceIdExistsCompleted(this, new ReversalTraceIdExistsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:microsoft-dynamics-schemas/codeunit/ATMBridge:ChargesTotalAmount", RequestNamespace="urn:microsoft-dynamics-schemas/codeunit/ATMBridge", ResponseElementName="ChargesTotalAmount_Result", ResponseNamespace="urn:microsoft-dynamics-schemas/codeunit/ATMBridge", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("return_value")]
        public decimal ChargesTotalAmount(int transactionType, decimal amount) {
            object[] results = this.Invoke("ChargesTotalAmount", new object[] {
                        transactionType,
                        amount});
            return ((decimal)(results[0]));
        }
        
        /// <remarks/>
        public void ChargesTotalAmountAsync(int transactionType, decimal amount) {
            this.ChargesTotalAmountAsync(transactionType, amount, null);
        }
        
        /// <remarks/>
        public void ChargesTotalAmountAsync(int transactionType, decimal amount, object userState) {
            if ((this.ChargesTotalAmountOperationCompleted == null)) {
                this.ChargesTotalAmountOperationCompleted = new System.Threading.SendOrPostCallback(this.OnChargesTotalAmountOperationCompleted);
            }
            this.InvokeAsync("ChargesTotalAmount", new object[] {
                        transactionType,
                        amount}, this.ChargesTotalAmountOperationCompleted, userState);
        }
        
        private void OnChargesTotalAmountOperationCompleted(object arg) {
            if ((this.ChargesTotalAmountCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ChargesTotalAmountCompleted(this, new ChargesTotalAmountCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("urn:microsoft-dynamics-schemas/codeunit/ATMBridge:GetLinkedCardInfo", RequestNamespace="urn:microsoft-dynamics-schemas/codeunit/ATMBridge", ResponseElementName="GetLinkedCardInfo_Result", ResponseNamespace="urn:microsoft-dynamics-schemas/codeunit/ATMBridge", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("return_value")]
        public long GetLinkedCardInfo(string cardNumber, ref string linkedAccountNumber, ref string accountCanWithdraw, ref string cardHolderName, ref string status) {
            object[] results = this.Invoke("GetLinkedCardInfo", new object[] {
                        cardNumber,
                        linkedAccountNumber,
                        accountCanWithdraw,
                        cardHolderName,
                        status});
            linkedAccountNumber = ((string)(results[1]));
            accountCanWithdraw = ((string)(results[2]));
            cardHolderName = ((string)(results[3]));
            status = ((string)(results[4]));
            return ((long)(results[0]));
        }
        
        /// <remarks/>
        public void GetLinkedCardInfoAsync(string cardNumber, string linkedAccountNumber, string accountCanWithdraw, string cardHolderName, string status) {
            this.GetLinkedCardInfoAsync(cardNumber, linkedAccountNumber, accountCanWithdraw, cardHolderName, status, null);
        }
        
        /// <remarks/>
        public void GetLinkedCardInfoAsync(string cardNumber, string linkedAccountNumber, string accountCanWithdraw, string cardHolderName, string status, object userState) {
            if ((this.GetLinkedCardInfoOperationCompleted == null)) {
                this.GetLinkedCardInfoOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetLinkedCardInfoOperationCompleted);
            }
            this.InvokeAsync("GetLinkedCardInfo", new object[] {
                        cardNumber,
                        linkedAccountNumber,
                        accountCanWithdraw,
                        cardHolderName,
                        status}, this.GetLinkedCardInfoOperationCompleted, userState);
        }
        
        private void OnGetLinkedCardInfoOperationCompleted(object arg) {
            if ((this.GetLinkedCardInfoCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetLinkedCardInfoCompleted(this, new GetLinkedCardInfoCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class GetBookBalanceCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetBookBalanceCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public string status {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
        
        /// <remarks/>
        public string statusDescription {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[1]));
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class GetAccountMinistatementCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetAccountMinistatementCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public string status {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
        
        /// <remarks/>
        public string statusDescription {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[1]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void GetBookBalanceCompletedEventHandler(object sender, GetBookBalanceCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void GetAccountMinistatementCompletedEventHandler(object sender, GetAccountMinistatementCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void WithdrawCompletedEventHandler(object sender, WithdrawCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class WithdrawCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal WithdrawCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void WithdrawMpesaCompletedEventHandler(object sender, WithdrawMpesaCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class WithdrawMpesaCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal WithdrawMpesaCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void LogAtmRequestCompletedEventHandler(object sender, LogAtmRequestCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class LogAtmRequestCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal LogAtmRequestCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void GetUnclearedEffectsCompletedEventHandler(object sender, GetUnclearedEffectsCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class GetUnclearedEffectsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal GetUnclearedEffectsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void TraceIdExistsCompletedEventHandler(object sender, TraceIdExistsCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class TraceIdExistsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal TraceIdExistsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void ReversalTraceIdExistsCompletedEventHandler(object sender, ReversalTraceIdExistsCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ReversalTraceIdExistsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal ReversalTraceIdExistsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void ChargesTotalAmountCompletedEventHandler(object sender, ChargesTotalAmountCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ChargesTotalAmountCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal ChargesTotalAmountCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void GetLinkedCardInfoCompletedEventHandler(object sender, GetLinkedCardInfoCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class GetLinkedCardInfoCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal GetLinkedCardInfoCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
}
