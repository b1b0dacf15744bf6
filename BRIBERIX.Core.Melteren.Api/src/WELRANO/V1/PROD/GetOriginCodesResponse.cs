using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;

namespace WELRANO.V1.PROD;

[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[EditorBrowsable(EditorBrowsableState.Advanced)]
[MessageContract(WrapperName = "GetOriginCodesResponse", WrapperNamespace = "http://www.melteren.com/", IsWrapped = true)]
public class GetOriginCodesResponse
{
	[MessageBodyMember(Namespace = "http://www.melteren.com/", Order = 0)]
	public GetOriginCodesResponseGetOriginCodesResult GetOriginCodesResult;

	public GetOriginCodesResponse()
	{
	}

	public GetOriginCodesResponse(GetOriginCodesResponseGetOriginCodesResult GetOriginCodesResult)
	{
		this.GetOriginCodesResult = GetOriginCodesResult;
	}
}
