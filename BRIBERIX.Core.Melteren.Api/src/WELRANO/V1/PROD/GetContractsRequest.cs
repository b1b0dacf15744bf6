using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;

namespace WELRANO.V1.PROD;

[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[EditorBrowsable(EditorBrowsableState.Advanced)]
[MessageContract(WrapperName = "GetContracts", WrapperNamespace = "http://www.melteren.com/", IsWrapped = true)]
public class GetContractsRequest
{
	[MessageHeader(Namespace = "http://www.melteren.com/")]
	public Credentials Credentials;

	[MessageBodyMember(Namespace = "http://www.melteren.com/", Order = 0)]
	public string companyCode;

	public GetContractsRequest()
	{
	}

	public GetContractsRequest(Credentials Credentials, string companyCode)
	{
		this.Credentials = Credentials;
		this.companyCode = companyCode;
	}
}
