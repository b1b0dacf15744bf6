using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;

namespace WELRANO.V1.PROD;

[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[EditorBrowsable(EditorBrowsableState.Advanced)]
[MessageContract(WrapperName = "GetContractDetails", WrapperNamespace = "http://www.melteren.com/", IsWrapped = true)]
public class GetContractDetailsRequest
{
	[MessageHeader(Namespace = "http://www.melteren.com/")]
	public Credentials Credentials;

	[MessageBodyMember(Namespace = "http://www.melteren.com/", Order = 0)]
	public string companyCode;

	[MessageBodyMember(Namespace = "http://www.melteren.com/", Order = 1)]
	public int contractId;

	public GetContractDetailsRequest()
	{
	}

	public GetContractDetailsRequest(Credentials Credentials, string companyCode, int contractId)
	{
		this.Credentials = Credentials;
		this.companyCode = companyCode;
		this.contractId = contractId;
	}
}
