namespace Marketplace.RicardoArticle {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="PaymentMethods", Namespace="http://ricardo.contracts")]
    [System.Flags()]
    public enum PaymentMethods : int {
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Other = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Visa = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        KreditkarteViaSeller = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AmericanExpress = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Switch = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Solo = 32,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Delta = 64,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Kreditkarte = 2048,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Moneybookers = 4096,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PostBankzahlung = 8192,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Ewire = 16384,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Payback = 32768,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ricardopay = 262144,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TSPaymentLight = 524288,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unknown = 2097152,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        KreditkarteViaRicardo = 4194304,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IndiaSpecific = 536870912,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Bankzahlung = 1073741824,
    }
}
