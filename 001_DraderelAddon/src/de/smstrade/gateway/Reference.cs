namespace Draderel.Addon.de.smstrade.gateway {
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Threading;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;


    /// <remarks>
    /// Web reference proxy of the smstrade SOAP gateway (URL from the setting
    /// Addon_de_smstrade_gateway_Smstrade). Setting names the parameters; the service keeps them
    /// per session, so the caller gives the proxy a CookieContainer.
    /// </remarks>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="SmstradeBinding", Namespace="urn:smstrade")]
    public partial class Smstrade : System.Web.Services.Protocols.SoapHttpClientProtocol {
        private System.Threading.SendOrPostCallback sendSMSOperationCompleted;
        private System.Threading.SendOrPostCallback setOptionalParamOperationCompleted;
        private System.Threading.SendOrPostCallback clearOptionalParamsOperationCompleted;
        private System.Threading.SendOrPostCallback getAccountBalanceOperationCompleted;
        private System.Threading.SendOrPostCallback getHLROperationCompleted;
        private System.Threading.SendOrPostCallback getResponseCodeOperationCompleted;
        private System.Threading.SendOrPostCallback getSessionIdOperationCompleted;

        private bool useDefaultCredentialsSetExplicitly;

        /// <remarks/>
        public Smstrade() {
            this.Url = global::Draderel.Addon.Properties.Settings.Default.Addon_de_smstrade_gateway_Smstrade;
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
        public event sendSMSCompletedEventHandler sendSMSCompleted;

        /// <remarks/>
        public event setOptionalParamCompletedEventHandler setOptionalParamCompleted;

        /// <remarks/>
        public event clearOptionalParamsCompletedEventHandler clearOptionalParamsCompleted;

        /// <remarks/>
        public event getAccountBalanceCompletedEventHandler getAccountBalanceCompleted;

        /// <remarks/>
        public event getHLRCompletedEventHandler getHLRCompleted;

        /// <remarks/>
        public event getResponseCodeCompletedEventHandler getResponseCodeCompleted;

        /// <remarks/>
        public event getSessionIdCompletedEventHandler getSessionIdCompleted;

        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:smstrade#sendSMS", RequestNamespace="urn:smstrade", ResponseNamespace="urn:smstrade")]
        [return: System.Xml.Serialization.SoapElementAttribute("return")]
        public string[] sendSMS(string key, string to, string message, string route, string from) {
            object[] results = this.Invoke("sendSMS", new object[] {key, to, message, route, from});
            return ((string[])(results[0]));
        }

        /// <remarks/>
        public void sendSMSAsync(string key, string to, string message, string route, string from) {
            this.sendSMSAsync(key, to, message, route, from, null);
        }

        /// <remarks/>
        public void sendSMSAsync(string key, string to, string message, string route, string from, object userState) {
            if ((this.sendSMSOperationCompleted == null)) {
                this.sendSMSOperationCompleted = new System.Threading.SendOrPostCallback(this.OnsendSMSOperationCompleted);
            }
            this.InvokeAsync("sendSMS", new object[] {key, to, message, route, from}, this.sendSMSOperationCompleted, userState);
        }

        private void OnsendSMSOperationCompleted(object arg) {
            if ((this.sendSMSCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.sendSMSCompleted(this, new sendSMSCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:smstrade#setOptionalParam", RequestNamespace="urn:smstrade", ResponseNamespace="urn:smstrade")]
        [return: System.Xml.Serialization.SoapElementAttribute("return")]
        public string setOptionalParam(string name, string value) {
            object[] results = this.Invoke("setOptionalParam", new object[] {name, value});
            return ((string)(results[0]));
        }

        /// <remarks/>
        public void setOptionalParamAsync(string name, string value) {
            this.setOptionalParamAsync(name, value, null);
        }

        /// <remarks/>
        public void setOptionalParamAsync(string name, string value, object userState) {
            if ((this.setOptionalParamOperationCompleted == null)) {
                this.setOptionalParamOperationCompleted = new System.Threading.SendOrPostCallback(this.OnsetOptionalParamOperationCompleted);
            }
            this.InvokeAsync("setOptionalParam", new object[] {name, value}, this.setOptionalParamOperationCompleted, userState);
        }

        private void OnsetOptionalParamOperationCompleted(object arg) {
            if ((this.setOptionalParamCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.setOptionalParamCompleted(this, new setOptionalParamCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:smstrade#clearOptionalParams", RequestNamespace="urn:smstrade", ResponseNamespace="urn:smstrade")]
        [return: System.Xml.Serialization.SoapElementAttribute("return")]
        public string clearOptionalParams() {
            object[] results = this.Invoke("clearOptionalParams", new object[0]);
            return ((string)(results[0]));
        }

        /// <remarks/>
        public void clearOptionalParamsAsync() {
            this.clearOptionalParamsAsync(null);
        }

        /// <remarks/>
        public void clearOptionalParamsAsync(object userState) {
            if ((this.clearOptionalParamsOperationCompleted == null)) {
                this.clearOptionalParamsOperationCompleted = new System.Threading.SendOrPostCallback(this.OnclearOptionalParamsOperationCompleted);
            }
            this.InvokeAsync("clearOptionalParams", new object[0], this.clearOptionalParamsOperationCompleted, userState);
        }

        private void OnclearOptionalParamsOperationCompleted(object arg) {
            if ((this.clearOptionalParamsCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.clearOptionalParamsCompleted(this, new clearOptionalParamsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:smstrade#getAccountBalance", RequestNamespace="urn:smstrade", ResponseNamespace="urn:smstrade")]
        [return: System.Xml.Serialization.SoapElementAttribute("return")]
        public string getAccountBalance(string key) {
            object[] results = this.Invoke("getAccountBalance", new object[] {key});
            return ((string)(results[0]));
        }

        /// <remarks/>
        public void getAccountBalanceAsync(string key) {
            this.getAccountBalanceAsync(key, null);
        }

        /// <remarks/>
        public void getAccountBalanceAsync(string key, object userState) {
            if ((this.getAccountBalanceOperationCompleted == null)) {
                this.getAccountBalanceOperationCompleted = new System.Threading.SendOrPostCallback(this.OngetAccountBalanceOperationCompleted);
            }
            this.InvokeAsync("getAccountBalance", new object[] {key}, this.getAccountBalanceOperationCompleted, userState);
        }

        private void OngetAccountBalanceOperationCompleted(object arg) {
            if ((this.getAccountBalanceCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.getAccountBalanceCompleted(this, new getAccountBalanceCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:smstrade#getHLR", RequestNamespace="urn:smstrade", ResponseNamespace="urn:smstrade")]
        [return: System.Xml.Serialization.SoapElementAttribute("return")]
        public string[] getHLR(string key, string to) {
            object[] results = this.Invoke("getHLR", new object[] {key, to});
            return ((string[])(results[0]));
        }

        /// <remarks/>
        public void getHLRAsync(string key, string to) {
            this.getHLRAsync(key, to, null);
        }

        /// <remarks/>
        public void getHLRAsync(string key, string to, object userState) {
            if ((this.getHLROperationCompleted == null)) {
                this.getHLROperationCompleted = new System.Threading.SendOrPostCallback(this.OngetHLROperationCompleted);
            }
            this.InvokeAsync("getHLR", new object[] {key, to}, this.getHLROperationCompleted, userState);
        }

        private void OngetHLROperationCompleted(object arg) {
            if ((this.getHLRCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.getHLRCompleted(this, new getHLRCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:smstrade#getResponseCode", RequestNamespace="urn:smstrade", ResponseNamespace="urn:smstrade")]
        [return: System.Xml.Serialization.SoapElementAttribute("return")]
        public string getResponseCode(string key, string messageId) {
            object[] results = this.Invoke("getResponseCode", new object[] {key, messageId});
            return ((string)(results[0]));
        }

        /// <remarks/>
        public void getResponseCodeAsync(string key, string messageId) {
            this.getResponseCodeAsync(key, messageId, null);
        }

        /// <remarks/>
        public void getResponseCodeAsync(string key, string messageId, object userState) {
            if ((this.getResponseCodeOperationCompleted == null)) {
                this.getResponseCodeOperationCompleted = new System.Threading.SendOrPostCallback(this.OngetResponseCodeOperationCompleted);
            }
            this.InvokeAsync("getResponseCode", new object[] {key, messageId}, this.getResponseCodeOperationCompleted, userState);
        }

        private void OngetResponseCodeOperationCompleted(object arg) {
            if ((this.getResponseCodeCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.getResponseCodeCompleted(this, new getResponseCodeCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:smstrade#getSessionId", RequestNamespace="urn:smstrade", ResponseNamespace="urn:smstrade")]
        [return: System.Xml.Serialization.SoapElementAttribute("return")]
        public string getSessionId(string key) {
            object[] results = this.Invoke("getSessionId", new object[] {key});
            return ((string)(results[0]));
        }

        /// <remarks/>
        public void getSessionIdAsync(string key) {
            this.getSessionIdAsync(key, null);
        }

        /// <remarks/>
        public void getSessionIdAsync(string key, object userState) {
            if ((this.getSessionIdOperationCompleted == null)) {
                this.getSessionIdOperationCompleted = new System.Threading.SendOrPostCallback(this.OngetSessionIdOperationCompleted);
            }
            this.InvokeAsync("getSessionId", new object[] {key}, this.getSessionIdOperationCompleted, userState);
        }

        private void OngetSessionIdOperationCompleted(object arg) {
            if ((this.getSessionIdCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.getSessionIdCompleted(this, new getSessionIdCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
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
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class sendSMSCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {

        private object[] results;

        internal sendSMSCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
            this.results = results;
        }

        /// <remarks/>
        public string[] Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string[])(this.results[0]));
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class setOptionalParamCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {

        private object[] results;

        internal setOptionalParamCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
            this.results = results;
        }

        /// <remarks/>
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class clearOptionalParamsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {

        private object[] results;

        internal clearOptionalParamsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
            this.results = results;
        }

        /// <remarks/>
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class getAccountBalanceCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {

        private object[] results;

        internal getAccountBalanceCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
            this.results = results;
        }

        /// <remarks/>
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class getHLRCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {

        private object[] results;

        internal getHLRCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
            this.results = results;
        }

        /// <remarks/>
        public string[] Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string[])(this.results[0]));
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class getResponseCodeCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {

        private object[] results;

        internal getResponseCodeCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
            this.results = results;
        }

        /// <remarks/>
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class getSessionIdCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {

        private object[] results;

        internal getSessionIdCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
            this.results = results;
        }

        /// <remarks/>
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
}
