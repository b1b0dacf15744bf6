using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;

namespace WELRANO.V1.PROD;

[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[EditorBrowsable(EditorBrowsableState.Advanced)]
[MessageContract(WrapperName = "ImportTicketsResponse", WrapperNamespace = "http://www.melteren.com/", IsWrapped = true)]
public class ImportTicketsResponse
{
	[MessageBodyMember(Namespace = "http://www.melteren.com/", Order = 0)]
	public ImportResult ImportTicketsResult;

	public ImportTicketsResponse()
	{
	}

	public ImportTicketsResponse(ImportResult ImportTicketsResult)
	{
		this.ImportTicketsResult = ImportTicketsResult;
	}
}
