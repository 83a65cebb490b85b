namespace Marketplace.RicardoSecurity {
    using System;
    using System.Runtime.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://ricardo.contracts", ConfigurationName="RicardoSecurity.ISecurityService")]
    public interface ISecurityService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ricardo.contracts/ISecurityService/CreateTemporaryCredential", ReplyAction="http://ricardo.contracts/ISecurityService/CreateTemporaryCredentialResponse")]
        CreateTemporaryCredentialResult CreateTemporaryCredential(CreateTemporaryCredentialParameter createTemporaryCredentialParameter);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://ricardo.contracts/ISecurityService/CreateTokenCredential", ReplyAction="http://ricardo.contracts/ISecurityService/CreateTokenCredentialResponse")]
        CreateTokenCredentialResult CreateTokenCredential(CreateTokenCredentialParameter createTokenCredentialParameter);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class SecurityServiceClient : System.ServiceModel.ClientBase<ISecurityService>, ISecurityService {
        
        public SecurityServiceClient() {
        }
        
        public CreateTemporaryCredentialResult CreateTemporaryCredential(CreateTemporaryCredentialParameter createTemporaryCredentialParameter) {
            return base.Channel.CreateTemporaryCredential(createTemporaryCredentialParameter);
        }
        
        public CreateTokenCredentialResult CreateTokenCredential(CreateTokenCredentialParameter createTokenCredentialParameter) {
            return base.Channel.CreateTokenCredential(createTokenCredentialParameter);
        }
    }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class CreateTemporaryCredentialParameter { }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class CreateTemporaryCredentialResult { [DataMember] public TemporaryCredential TemporaryCredential { get; set; } }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class CreateTokenCredentialParameter { [DataMember] public Guid TemporaryCredentialKey { get; set; } }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class CreateTokenCredentialResult { [DataMember] public TokenCredential TokenCredential { get; set; } }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class TemporaryCredential {
        [DataMember] public Guid TemporaryCredentialKey { get; set; }
        [DataMember] public string ValidationUrl { get; set; }
        [DataMember] public DateTime ExpirationDate { get; set; }
    }
    
    [DataContract(Namespace="http://ricardo.contracts")]
    public partial class TokenCredential {
        [DataMember] public Guid TokenCredentialKey { get; set; }
        [DataMember] public DateTime TokenExpirationDate { get; set; }
        [DataMember] public short SessionDuration { get; set; }
    }
}
