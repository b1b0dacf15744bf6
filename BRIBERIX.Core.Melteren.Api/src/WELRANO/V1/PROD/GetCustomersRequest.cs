using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;

namespace WELRANO.V1.PROD;

[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[EditorBrowsable(EditorBrowsableState.Advanced)]
[MessageContract(WrapperName = "GetCustomers", WrapperNamespace = "http://www.melteren.com/", IsWrapped = true)]
public class GetCustomersRequest
{
	[MessageHeader(Namespace = "http://www.melteren.com/")]
	public Credentials Credentials;

	[MessageBodyMember(Namespace = "http://www.melteren.com/", Order = 0)]
	public string companyCode;

	[MessageBodyMember(Namespace = "http://www.melteren.com/", Order = 1)]
	public string firstCustomer;

	[MessageBodyMember(Namespace = "http://www.melteren.com/", Order = 2)]
	public string lastCustomer;

	public GetCustomersRequest()
	{
	}

	public GetCustomersRequest(Credentials Credentials, string companyCode, string firstCustomer, string lastCustomer)
	{
		this.Credentials = Credentials;
		this.companyCode = companyCode;
		this.firstCustomer = firstCustomer;
		this.lastCustomer = lastCustomer;
	}
}
