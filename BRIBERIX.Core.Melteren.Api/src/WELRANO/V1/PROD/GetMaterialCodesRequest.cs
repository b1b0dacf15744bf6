using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;

namespace WELRANO.V1.PROD;

[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[EditorBrowsable(EditorBrowsableState.Advanced)]
[MessageContract(WrapperName = "GetMaterialCodes", WrapperNamespace = "http://www.melteren.com/", IsWrapped = true)]
public class GetMaterialCodesRequest
{
	[MessageHeader(Namespace = "http://www.melteren.com/")]
	public Credentials Credentials;

	[MessageBodyMember(Namespace = "http://www.melteren.com/", Order = 0)]
	public string companyCode;

	[MessageBodyMember(Namespace = "http://www.melteren.com/", Order = 1)]
	public int customerNumber;

	public GetMaterialCodesRequest()
	{
	}

	public GetMaterialCodesRequest(Credentials Credentials, string companyCode, int customerNumber)
	{
		this.Credentials = Credentials;
		this.companyCode = companyCode;
		this.customerNumber = customerNumber;
	}
}
