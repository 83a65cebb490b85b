namespace Marketplace.RicardoSellerAccount {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://ricardo.contracts", ConfigurationName="RicardoSellerAccount.ISellerAccountService")]
    public interface ISellerAccountService {
    }
    
    public partial class SellerAccountServiceClient : System.ServiceModel.ClientBase<ISellerAccountService> {
    }
}
