using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;

namespace WELRANO.V1.PROD;

[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[EditorBrowsable(EditorBrowsableState.Advanced)]
[MessageContract(WrapperName = "GetContractsResponse", WrapperNamespace = "http://www.melteren.com/", IsWrapped = true)]
public class GetContractsResponse
{
	[MessageBodyMember(Namespace = "http://www.melteren.com/", Order = 0)]
	public GetContractsResponseGetContractsResult GetContractsResult;

	public GetContractsResponse()
	{
	}

	public GetContractsResponse(GetContractsResponseGetContractsResult GetContractsResult)
	{
		this.GetContractsResult = GetContractsResult;
	}
}
