namespace Marketplace.RicardoSell {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://ricardo.contracts", ConfigurationName="RicardoSell.ISellService")]
    public interface ISellService {
    }
    
    public partial class SellServiceClient : System.ServiceModel.ClientBase<ISellService> {
    }
}
