namespace Draderel.Marketplace.RicardoRatingService {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="GetRatingsCountersResult", Namespace="http://ricardo.contracts")]
    [System.SerializableAttribute()]
    public partial class GetRatingsCountersResult : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private RatingCountersResult[] RatingCountersField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public RatingCountersResult[] RatingCounters {
            get {
                return this.RatingCountersField;
            }
            set {
                if ((object.ReferenceEquals(this.RatingCountersField, value) != true)) {
                    this.RatingCountersField = value;
                    this.RaisePropertyChanged("RatingCounters");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RatingCountersResult", Namespace="http://ricardo.contracts")]
    [System.SerializableAttribute()]
    public partial class RatingCountersResult : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int AllCountField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int Last180DaysField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int Last360DaysField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int Last60DaysField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int Last90DaysField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int RatingMarkIdField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int AllCount {
            get {
                return this.AllCountField;
            }
            set {
                if ((this.AllCountField.Equals(value) != true)) {
                    this.AllCountField = value;
                    this.RaisePropertyChanged("AllCount");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Last180Days {
            get {
                return this.Last180DaysField;
            }
            set {
                if ((this.Last180DaysField.Equals(value) != true)) {
                    this.Last180DaysField = value;
                    this.RaisePropertyChanged("Last180Days");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Last360Days {
            get {
                return this.Last360DaysField;
            }
            set {
                if ((this.Last360DaysField.Equals(value) != true)) {
                    this.Last360DaysField = value;
                    this.RaisePropertyChanged("Last360Days");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Last60Days {
            get {
                return this.Last60DaysField;
            }
            set {
                if ((this.Last60DaysField.Equals(value) != true)) {
                    this.Last60DaysField = value;
                    this.RaisePropertyChanged("Last60Days");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Last90Days {
            get {
                return this.Last90DaysField;
            }
            set {
                if ((this.Last90DaysField.Equals(value) != true)) {
                    this.Last90DaysField = value;
                    this.RaisePropertyChanged("Last90Days");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int RatingMarkId {
            get {
                return this.RatingMarkIdField;
            }
            set {
                if ((this.RatingMarkIdField.Equals(value) != true)) {
                    this.RatingMarkIdField = value;
                    this.RaisePropertyChanged("RatingMarkId");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="BusinessFault", Namespace="http://ricardo.contracts")]
    [System.SerializableAttribute()]
    public partial class BusinessFault : BaseFault {
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Collections.Generic.Dictionary<int, BusinessFaultAdditionalInfo> ErrorCodesField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ErrorCodesTypeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ErrorTypeField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.Dictionary<int, BusinessFaultAdditionalInfo> ErrorCodes {
            get {
                return this.ErrorCodesField;
            }
            set {
                if ((object.ReferenceEquals(this.ErrorCodesField, value) != true)) {
                    this.ErrorCodesField = value;
                    this.RaisePropertyChanged("ErrorCodes");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ErrorCodesType {
            get {
                return this.ErrorCodesTypeField;
            }
            set {
                if ((object.ReferenceEquals(this.ErrorCodesTypeField, value) != true)) {
                    this.ErrorCodesTypeField = value;
                    this.RaisePropertyChanged("ErrorCodesType");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ErrorType {
            get {
                return this.ErrorTypeField;
            }
            set {
                if ((object.ReferenceEquals(this.ErrorTypeField, value) != true)) {
                    this.ErrorTypeField = value;
                    this.RaisePropertyChanged("ErrorType");
                }
            }
        }
    }
}
