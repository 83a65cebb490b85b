namespace Draderel.Marketplace.RicardoRatingService {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://ricardo.contracts", ConfigurationName="RicardoRatingService.IRatingService")]
    public interface IRatingService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ricardo.contracts/IRatingService/GetRatingsCounters", ReplyAction="http://ricardo.contracts/IRatingService/GetRatingsCountersResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(BusinessFault), Action="BaseFaultAction", Name="BusinessFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(TechnicalFault), Action="BaseFaultAction", Name="TechnicalFault")]
        GetRatingsCountersResult GetRatingsCounters(GetRatingsCountersParameter getRatingCountersParameter);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ricardo.contracts/IRatingService/GetRatingsOverview", ReplyAction="http://ricardo.contracts/IRatingService/GetRatingsOverviewResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(BusinessFault), Action="BaseFaultAction", Name="BusinessFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(TechnicalFault), Action="BaseFaultAction", Name="TechnicalFault")]
        GetRatingsOverviewResult GetRatingsOverview(GetRatingsOverviewParameter getRatingOverviewParameter);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ricardo.contracts/IRatingService/GetRatings", ReplyAction="http://ricardo.contracts/IRatingService/GetRatingsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(BusinessFault), Action="BaseFaultAction", Name="BusinessFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(TechnicalFault), Action="BaseFaultAction", Name="TechnicalFault")]
        GetRatingsResult GetRatings(GetRatingsParameter getRatingsParameter);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ricardo.contracts/IRatingService/GetRatingsToGive", ReplyAction="http://ricardo.contracts/IRatingService/GetRatingsToGiveResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(BusinessFault), Action="BaseFaultAction", Name="BusinessFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(TechnicalFault), Action="BaseFaultAction", Name="TechnicalFault")]
        GetRatingsToGiveResult GetRatingsToGive(GetRatingsToGiveParameter getRatingsToGiveParameter);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ricardo.contracts/IRatingService/GetRatingsToReceive", ReplyAction="http://ricardo.contracts/IRatingService/GetRatingsToReceiveResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(BusinessFault), Action="BaseFaultAction", Name="BusinessFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(TechnicalFault), Action="BaseFaultAction", Name="TechnicalFault")]
        GetRatingsToReceiveResult GetRatingsToReceive(GetRatingsToReceiveParameter getRatingsToReceiveParameter);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ricardo.contracts/IRatingService/InsertRating", ReplyAction="http://ricardo.contracts/IRatingService/InsertRatingResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(BusinessFault), Action="BaseFaultAction", Name="BusinessFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(TechnicalFault), Action="BaseFaultAction", Name="TechnicalFault")]
        InsertRatingResult InsertRating(InsertRatingParameter insertRatingParameter);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ricardo.contracts/IRatingService/GetDetailedBrandingRatings", ReplyAction="http://ricardo.contracts/IRatingService/GetDetailedBrandingRatingsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(BusinessFault), Action="BaseFaultAction", Name="BusinessFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(TechnicalFault), Action="BaseFaultAction", Name="TechnicalFault")]
        GetDetailedBrandingRatingsResult GetDetailedBrandingRatings(GetDetailedBrandingRatingsParameter getDetailedBrandingRatingsParameter);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ricardo.contracts/IRatingService/GetBrandingRatings", ReplyAction="http://ricardo.contracts/IRatingService/GetBrandingRatingsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(BusinessFault), Action="BaseFaultAction", Name="BusinessFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(TechnicalFault), Action="BaseFaultAction", Name="TechnicalFault")]
        GetBrandingRatingsResult GetBrandingRatings(GetBrandingRatingsParameter getBrandingRatingsParameter);
    }
}
