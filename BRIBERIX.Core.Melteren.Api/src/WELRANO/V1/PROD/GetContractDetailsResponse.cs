using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;

namespace WELRANO.V1.PROD;

[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[EditorBrowsable(EditorBrowsableState.Advanced)]
[MessageContract(WrapperName = "GetContractDetailsResponse", WrapperNamespace = "http://www.melteren.com/", IsWrapped = true)]
public class GetContractDetailsResponse
{
	[MessageBodyMember(Namespace = "http://www.melteren.com/", Order = 0)]
	public GetContractDetailsResponseGetContractDetailsResult GetContractDetailsResult;

	public GetContractDetailsResponse()
	{
	}

	public GetContractDetailsResponse(GetContractDetailsResponseGetContractDetailsResult GetContractDetailsResult)
	{
		this.GetContractDetailsResult = GetContractDetailsResult;
	}
}
