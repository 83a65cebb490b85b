namespace Marketplace.RicardoSystem {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://ricardo.contracts", ConfigurationName="RicardoSystem.ISystemService")]
    public interface ISystemService {
    }
    
    public partial class SystemServiceClient : System.ServiceModel.ClientBase<ISystemService> {
    }
}
