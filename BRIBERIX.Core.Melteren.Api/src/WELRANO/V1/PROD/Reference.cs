namespace WELRANO.V1.PROD {
    using System;
    
    
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetMaterialCodesResponse", WrapperNamespace="http://www.melteren.com/", IsWrapped=true)]
    public partial class GetMaterialCodesResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.melteren.com/", Order=0)]
        public WELRANO.V1.PROD.GetMaterialCodesResponseGetMaterialCodesResult GetMaterialCodesResult;
        
        public GetMaterialCodesResponse() {
        }
        
        public GetMaterialCodesResponse(WELRANO.V1.PROD.GetMaterialCodesResponseGetMaterialCodesResult GetMaterialCodesResult) {
            this.GetMaterialCodesResult = GetMaterialCodesResult;
        }
    }

    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetVehicles", WrapperNamespace="http://www.melteren.com/", IsWrapped=true)]
    public partial class GetVehiclesRequest {

        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://www.melteren.com/")]
        public WELRANO.V1.PROD.Credentials Credentials;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.melteren.com/", Order=0)]
        public string companyCode;
        
        public GetVehiclesRequest() {
        }
        
        public GetVehiclesRequest(WELRANO.V1.PROD.Credentials Credentials, string companyCode) {
            this.Credentials = Credentials;
            this.companyCode = companyCode;
        }
    }

    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetVehiclesResponse", WrapperNamespace="http://www.melteren.com/", IsWrapped=true)]
    public partial class GetVehiclesResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.melteren.com/", Order=0)]
        public WELRANO.V1.PROD.GetVehiclesResponseGetVehiclesResult GetVehiclesResult;
        
        public GetVehiclesResponse() {
        }
        
        public GetVehiclesResponse(WELRANO.V1.PROD.GetVehiclesResponseGetVehiclesResult GetVehiclesResult) {
            this.GetVehiclesResult = GetVehiclesResult;
        }
    }

    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetContainers", WrapperNamespace="http://www.melteren.com/", IsWrapped=true)]
    public partial class GetContainersRequest {

        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://www.melteren.com/")]
        public WELRANO.V1.PROD.Credentials Credentials;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.melteren.com/", Order=0)]
        public string companyCode;
        
        public GetContainersRequest() {
        }
        
        public GetContainersRequest(WELRANO.V1.PROD.Credentials Credentials, string companyCode) {
            this.Credentials = Credentials;
            this.companyCode = companyCode;
        }
    }

    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetContainersResponse", WrapperNamespace="http://www.melteren.com/", IsWrapped=true)]
    public partial class GetContainersResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.melteren.com/", Order=0)]
        public WELRANO.V1.PROD.GetContainersResponseGetContainersResult GetContainersResult;
        
        public GetContainersResponse() {
        }
        
        public GetContainersResponse(WELRANO.V1.PROD.GetContainersResponseGetContainersResult GetContainersResult) {
            this.GetContainersResult = GetContainersResult;
        }
    }

    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetFacilityCodes", WrapperNamespace="http://www.melteren.com/", IsWrapped=true)]
    public partial class GetFacilityCodesRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://www.melteren.com/")]
        public WELRANO.V1.PROD.Credentials Credentials;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.melteren.com/", Order=0)]
        public string sLoginComp;
        
        public GetFacilityCodesRequest() {
        }
        
        public GetFacilityCodesRequest(WELRANO.V1.PROD.Credentials Credentials, string sLoginComp) {
            this.Credentials = Credentials;
            this.sLoginComp = sLoginComp;
        }
    }

    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetFacilityCodesResponse", WrapperNamespace="http://www.melteren.com/", IsWrapped=true)]
    public partial class GetFacilityCodesResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.melteren.com/", Order=0)]
        public WELRANO.V1.PROD.GetFacilityCodesResponseGetFacilityCodesResult GetFacilityCodesResult;
        
        public GetFacilityCodesResponse() {
        }
        
        public GetFacilityCodesResponse(WELRANO.V1.PROD.GetFacilityCodesResponseGetFacilityCodesResult GetFacilityCodesResult) {
            this.GetFacilityCodesResult = GetFacilityCodesResult;
        }
    }

    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    public partial class WSScaling_UnattendedSoapClient : System.ServiceModel.ClientBase<WELRANO.V1.PROD.WSScaling_UnattendedSoap>, WELRANO.V1.PROD.WSScaling_UnattendedSoap {
        
        /// <summary>
        /// Implement this partial method to configure the service endpoint.
        /// </summary>
        /// <param name="serviceEndpoint">The endpoint to configure</param>
        /// <param name="clientCredentials">The client credentials</param>
        static partial void ConfigureEndpoint(System.ServiceModel.Description.ServiceEndpoint serviceEndpoint, System.ServiceModel.Description.ClientCredentials clientCredentials);
        
        public WSScaling_UnattendedSoapClient(WSScaling_UnattendedSoapClient.EndpointConfiguration endpointConfiguration) : 
                base(WSScaling_UnattendedSoapClient.GetBindingForEndpoint(endpointConfiguration), WSScaling_UnattendedSoapClient.GetEndpointAddress(endpointConfiguration)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
            ConfigureEndpoint(this.Endpoint, this.ClientCredentials);
        }
        
        public WSScaling_UnattendedSoapClient(WSScaling_UnattendedSoapClient.EndpointConfiguration endpointConfiguration, string remoteAddress) : 
                base(WSScaling_UnattendedSoapClient.GetBindingForEndpoint(endpointConfiguration), new System.ServiceModel.EndpointAddress(remoteAddress)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
            ConfigureEndpoint(this.Endpoint, this.ClientCredentials);
        }
        
        public WSScaling_UnattendedSoapClient(WSScaling_UnattendedSoapClient.EndpointConfiguration endpointConfiguration, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(WSScaling_UnattendedSoapClient.GetBindingForEndpoint(endpointConfiguration), remoteAddress) {
            this.Endpoint.Name = endpointConfiguration.ToString();
            ConfigureEndpoint(this.Endpoint, this.ClientCredentials);
        }
        
        public WSScaling_UnattendedSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<WELRANO.V1.PROD.ImportTicketsResponse> WELRANO.V1.PROD.WSScaling_UnattendedSoap.ImportTicketsAsync(WELRANO.V1.PROD.ImportTicketsRequest request) {
            return base.Channel.ImportTicketsAsync(request);
        }
        
        public System.Threading.Tasks.Task<WELRANO.V1.PROD.ImportTicketsResponse> ImportTicketsAsync(WELRANO.V1.PROD.Credentials Credentials, string companyCode, WELRANO.V1.PROD.ImportTicketsTickets tickets) {
            WELRANO.V1.PROD.ImportTicketsRequest inValue = new WELRANO.V1.PROD.ImportTicketsRequest();
            inValue.Credentials = Credentials;
            inValue.companyCode = companyCode;
            inValue.tickets = tickets;
            return ((WELRANO.V1.PROD.WSScaling_UnattendedSoap)(this)).ImportTicketsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<WELRANO.V1.PROD.GetOriginCodesResponse> WELRANO.V1.PROD.WSScaling_UnattendedSoap.GetOriginCodesAsync(WELRANO.V1.PROD.GetOriginCodesRequest request) {
            return base.Channel.GetOriginCodesAsync(request);
        }
        
        public System.Threading.Tasks.Task<WELRANO.V1.PROD.GetOriginCodesResponse> GetOriginCodesAsync(WELRANO.V1.PROD.Credentials Credentials, string companyCode) {
            WELRANO.V1.PROD.GetOriginCodesRequest inValue = new WELRANO.V1.PROD.GetOriginCodesRequest();
            inValue.Credentials = Credentials;
            inValue.companyCode = companyCode;
            return ((WELRANO.V1.PROD.WSScaling_UnattendedSoap)(this)).GetOriginCodesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<WELRANO.V1.PROD.GetCustomersResponse> WELRANO.V1.PROD.WSScaling_UnattendedSoap.GetCustomersAsync(WELRANO.V1.PROD.GetCustomersRequest request) {
            return base.Channel.GetCustomersAsync(request);
        }
        
        public System.Threading.Tasks.Task<WELRANO.V1.PROD.GetCustomersResponse> GetCustomersAsync(WELRANO.V1.PROD.Credentials Credentials, string companyCode, string firstCustomer, string lastCustomer) {
            WELRANO.V1.PROD.GetCustomersRequest inValue = new WELRANO.V1.PROD.GetCustomersRequest();
            inValue.Credentials = Credentials;
            inValue.companyCode = companyCode;
            inValue.firstCustomer = firstCustomer;
            inValue.lastCustomer = lastCustomer;
            return ((WELRANO.V1.PROD.WSScaling_UnattendedSoap)(this)).GetCustomersAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<WELRANO.V1.PROD.GetWasteGeneratorCodesResponse> WELRANO.V1.PROD.WSScaling_UnattendedSoap.GetWasteGeneratorCodesAsync(WELRANO.V1.PROD.GetWasteGeneratorCodesRequest request) {
            return base.Channel.GetWasteGeneratorCodesAsync(request);
        }
        
        public System.Threading.Tasks.Task<WELRANO.V1.PROD.GetWasteGeneratorCodesResponse> GetWasteGeneratorCodesAsync(WELRANO.V1.PROD.Credentials Credentials, string companyCode) {
            WELRANO.V1.PROD.GetWasteGeneratorCodesRequest inValue = new WELRANO.V1.PROD.GetWasteGeneratorCodesRequest();
            inValue.Credentials = Credentials;
            inValue.companyCode = companyCode;
            return ((WELRANO.V1.PROD.WSScaling_UnattendedSoap)(this)).GetWasteGeneratorCodesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<WELRANO.V1.PROD.GetContractsResponse> WELRANO.V1.PROD.WSScaling_UnattendedSoap.GetContractsAsync(WELRANO.V1.PROD.GetContractsRequest request) {
            return base.Channel.GetContractsAsync(request);
        }
        
        public System.Threading.Tasks.Task<WELRANO.V1.PROD.GetContractsResponse> GetContractsAsync(WELRANO.V1.PROD.Credentials Credentials, string companyCode) {
            WELRANO.V1.PROD.GetContractsRequest inValue = new WELRANO.V1.PROD.GetContractsRequest();
            inValue.Credentials = Credentials;
            inValue.companyCode = companyCode;
            return ((WELRANO.V1.PROD.WSScaling_UnattendedSoap)(this)).GetContractsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<WELRANO.V1.PROD.GetContractDetailsResponse> WELRANO.V1.PROD.WSScaling_UnattendedSoap.GetContractDetailsAsync(WELRANO.V1.PROD.GetContractDetailsRequest request) {
            return base.Channel.GetContractDetailsAsync(request);
        }
        
        public System.Threading.Tasks.Task<WELRANO.V1.PROD.GetContractDetailsResponse> GetContractDetailsAsync(WELRANO.V1.PROD.Credentials Credentials, string companyCode, int contractId) {
            WELRANO.V1.PROD.GetContractDetailsRequest inValue = new WELRANO.V1.PROD.GetContractDetailsRequest();
            inValue.Credentials = Credentials;
            inValue.companyCode = companyCode;
            inValue.contractId = contractId;
            return ((WELRANO.V1.PROD.WSScaling_UnattendedSoap)(this)).GetContractDetailsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<WELRANO.V1.PROD.GetMaterialCodesResponse> WELRANO.V1.PROD.WSScaling_UnattendedSoap.GetMaterialCodesAsync(WELRANO.V1.PROD.GetMaterialCodesRequest request) {
            return base.Channel.GetMaterialCodesAsync(request);
        }
        
        public System.Threading.Tasks.Task<WELRANO.V1.PROD.GetMaterialCodesResponse> GetMaterialCodesAsync(WELRANO.V1.PROD.Credentials Credentials, string companyCode, int customerNumber) {
            WELRANO.V1.PROD.GetMaterialCodesRequest inValue = new WELRANO.V1.PROD.GetMaterialCodesRequest();
            inValue.Credentials = Credentials;
            inValue.companyCode = companyCode;
            inValue.customerNumber = customerNumber;
            return ((WELRANO.V1.PROD.WSScaling_UnattendedSoap)(this)).GetMaterialCodesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<WELRANO.V1.PROD.GetVehiclesResponse> WELRANO.V1.PROD.WSScaling_UnattendedSoap.GetVehiclesAsync(WELRANO.V1.PROD.GetVehiclesRequest request) {
            return base.Channel.GetVehiclesAsync(request);
        }
        
        public System.Threading.Tasks.Task<WELRANO.V1.PROD.GetVehiclesResponse> GetVehiclesAsync(WELRANO.V1.PROD.Credentials Credentials, string companyCode) {
            WELRANO.V1.PROD.GetVehiclesRequest inValue = new WELRANO.V1.PROD.GetVehiclesRequest();
            inValue.Credentials = Credentials;
            inValue.companyCode = companyCode;
            return ((WELRANO.V1.PROD.WSScaling_UnattendedSoap)(this)).GetVehiclesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<WELRANO.V1.PROD.GetContainersResponse> WELRANO.V1.PROD.WSScaling_UnattendedSoap.GetContainersAsync(WELRANO.V1.PROD.GetContainersRequest request) {
            return base.Channel.GetContainersAsync(request);
        }
        
        public System.Threading.Tasks.Task<WELRANO.V1.PROD.GetContainersResponse> GetContainersAsync(WELRANO.V1.PROD.Credentials Credentials, string companyCode) {
            WELRANO.V1.PROD.GetContainersRequest inValue = new WELRANO.V1.PROD.GetContainersRequest();
            inValue.Credentials = Credentials;
            inValue.companyCode = companyCode;
            return ((WELRANO.V1.PROD.WSScaling_UnattendedSoap)(this)).GetContainersAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<WELRANO.V1.PROD.GetFacilityCodesResponse> WELRANO.V1.PROD.WSScaling_UnattendedSoap.GetFacilityCodesAsync(WELRANO.V1.PROD.GetFacilityCodesRequest request) {
            return base.Channel.GetFacilityCodesAsync(request);
        }
        
        public System.Threading.Tasks.Task<WELRANO.V1.PROD.GetFacilityCodesResponse> GetFacilityCodesAsync(WELRANO.V1.PROD.Credentials Credentials, string sLoginComp) {
            WELRANO.V1.PROD.GetFacilityCodesRequest inValue = new WELRANO.V1.PROD.GetFacilityCodesRequest();
            inValue.Credentials = Credentials;
            inValue.sLoginComp = sLoginComp;
            return ((WELRANO.V1.PROD.WSScaling_UnattendedSoap)(this)).GetFacilityCodesAsync(inValue);
        }
        
        public virtual System.Threading.Tasks.Task OpenAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginOpen(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndOpen));
        }
        
        private static System.ServiceModel.Channels.Binding GetBindingForEndpoint(EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == EndpointConfiguration.WSScaling_UnattendedSoap)) {
                System.ServiceModel.BasicHttpBinding result = new System.ServiceModel.BasicHttpBinding();
                result.MaxBufferSize = int.MaxValue;
                result.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
                result.MaxReceivedMessageSize = 2147483647;
                result.AllowCookies = true;
                result.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
                return result;
            }
            if ((endpointConfiguration == EndpointConfiguration.WSScaling_UnattendedSoap12)) {
                System.ServiceModel.Channels.CustomBinding result = new System.ServiceModel.Channels.CustomBinding();
                System.ServiceModel.Channels.TextMessageEncodingBindingElement textBindingElement = new System.ServiceModel.Channels.TextMessageEncodingBindingElement();
                textBindingElement.MessageVersion = System.ServiceModel.Channels.MessageVersion.CreateVersion(System.ServiceModel.EnvelopeVersion.Soap12, System.ServiceModel.Channels.AddressingVersion.None);
                result.Elements.Add(textBindingElement);
                System.ServiceModel.Channels.HttpsTransportBindingElement httpsBindingElement = new System.ServiceModel.Channels.HttpsTransportBindingElement();
                httpsBindingElement.AllowCookies = true;
                httpsBindingElement.MaxBufferSize = int.MaxValue;
                httpsBindingElement.MaxReceivedMessageSize = 2147483647;
                result.Elements.Add(httpsBindingElement);
                return result;
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.EndpointAddress GetEndpointAddress(EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == EndpointConfiguration.WSScaling_UnattendedSoap)) {
                return new System.ServiceModel.EndpointAddress("https://portal.wastehauler.example/Unattended/WSScaling_Unattended/WSScaling_Una" +
                        "ttended.asmx");
            }
            if ((endpointConfiguration == EndpointConfiguration.WSScaling_UnattendedSoap12)) {
                return new System.ServiceModel.EndpointAddress("https://portal.wastehauler.example/Unattended/WSScaling_Unattended/WSScaling_Una" +
                        "ttended.asmx");
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        public enum EndpointConfiguration {
            
            WSScaling_UnattendedSoap,
            
            WSScaling_UnattendedSoap12,
        }
    }
}
namespace WELRANO.V1.PROD {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.melteren.com/", ConfigurationName="WELRANO.V1.PROD.WSScaling_UnattendedSoap")]
    public interface WSScaling_UnattendedSoap {

        [System.ServiceModel.OperationContractAttribute(Action="http://www.melteren.com/ImportTickets", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<WELRANO.V1.PROD.ImportTicketsResponse> ImportTicketsAsync(WELRANO.V1.PROD.ImportTicketsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.melteren.com/GetOriginCodes", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<WELRANO.V1.PROD.GetOriginCodesResponse> GetOriginCodesAsync(WELRANO.V1.PROD.GetOriginCodesRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.melteren.com/GetCustomers", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<WELRANO.V1.PROD.GetCustomersResponse> GetCustomersAsync(WELRANO.V1.PROD.GetCustomersRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.melteren.com/GetWasteGeneratorCodes", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<WELRANO.V1.PROD.GetWasteGeneratorCodesResponse> GetWasteGeneratorCodesAsync(WELRANO.V1.PROD.GetWasteGeneratorCodesRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.melteren.com/GetContracts", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<WELRANO.V1.PROD.GetContractsResponse> GetContractsAsync(WELRANO.V1.PROD.GetContractsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.melteren.com/GetContractDetails", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<WELRANO.V1.PROD.GetContractDetailsResponse> GetContractDetailsAsync(WELRANO.V1.PROD.GetContractDetailsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.melteren.com/GetMaterialCodes", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<WELRANO.V1.PROD.GetMaterialCodesResponse> GetMaterialCodesAsync(WELRANO.V1.PROD.GetMaterialCodesRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.melteren.com/GetVehicles", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<WELRANO.V1.PROD.GetVehiclesResponse> GetVehiclesAsync(WELRANO.V1.PROD.GetVehiclesRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.melteren.com/GetContainers", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<WELRANO.V1.PROD.GetContainersResponse> GetContainersAsync(WELRANO.V1.PROD.GetContainersRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.melteren.com/GetFacilityCodes", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<WELRANO.V1.PROD.GetFacilityCodesResponse> GetFacilityCodesAsync(WELRANO.V1.PROD.GetFacilityCodesRequest request);
    }
}
