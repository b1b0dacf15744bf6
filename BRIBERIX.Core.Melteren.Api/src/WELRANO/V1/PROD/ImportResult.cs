using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Xml.Serialization;

namespace WELRANO.V1.PROD;

[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[XmlType(Namespace = "http://www.melteren.com/")]
public class ImportResult
{
	private string[] exceptionListField;

	private int ticketsImportedField;

	private int exceptionsField;

	[XmlArray(Order = 0)]
	public string[] ExceptionList
	{
		get
		{
			return exceptionListField;
		}
		set
		{
			exceptionListField = value;
		}
	}

	[XmlElement(Order = 1)]
	public int TicketsImported
	{
		get
		{
			return ticketsImportedField;
		}
		set
		{
			ticketsImportedField = value;
		}
	}

	[XmlElement(Order = 2)]
	public int Exceptions
	{
		get
		{
			return exceptionsField;
		}
		set
		{
			exceptionsField = value;
		}
	}
}
