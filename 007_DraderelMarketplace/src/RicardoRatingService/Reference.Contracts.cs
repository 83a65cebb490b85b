namespace Draderel.Marketplace.RicardoRatingService {
    using System.Runtime.Serialization;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class RatingServiceClient : System.ServiceModel.ClientBase<IRatingService> {
        
        public RatingServiceClient() {
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Namespace="http://ricardo.contracts")]
    [System.SerializableAttribute()]
    public partial class BaseFault : object, System.ComponentModel.INotifyPropertyChanged {
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class TechnicalFault : BaseFault { }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class BusinessFaultAdditionalInfo { }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class GetRatingsCountersParameter { }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class GetRatingsOverviewParameter { }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class GetRatingsOverviewResult { }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class GetRatingsParameter { }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class GetRatingsResult { }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class GetRatingsToGiveParameter { }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class GetRatingsToGiveResult { }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class GetRatingsToReceiveParameter { }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class GetRatingsToReceiveResult { }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class InsertRatingParameter { }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class InsertRatingResult { }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class GetDetailedBrandingRatingsParameter { }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class GetDetailedBrandingRatingsResult { }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class GetBrandingRatingsParameter { }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class GetBrandingRatingsResult { }
}
