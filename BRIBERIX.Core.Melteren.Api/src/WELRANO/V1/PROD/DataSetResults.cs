using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Xml;
using System.Xml.Serialization;

namespace WELRANO.V1.PROD;

/// <summary>
/// The DataSet a lookup returns: its schema in Any and its rows as a diffgram in Any1. Each
/// Get…Result type below is this shape under its own name.
/// </summary>
[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[XmlType(Namespace = "http://www.melteren.com/")]
public class DataSetResult
{
	private XmlElement[] anyField;

	private XmlElement any1Field;

	[XmlAnyElement(Namespace = "http://www.w3.org/2001/XMLSchema", Order = 0)]
	public XmlElement[] Any
	{
		get
		{
			return anyField;
		}
		set
		{
			anyField = value;
		}
	}

	[XmlAnyElement(Namespace = "urn:schemas-microsoft-com:xml-diffgram-v1", Order = 1)]
	public XmlElement Any1
	{
		get
		{
			return any1Field;
		}
		set
		{
			any1Field = value;
		}
	}
}

[XmlType(AnonymousType = true, Namespace = "http://www.melteren.com/")]
public class GetMaterialCodesResponseGetMaterialCodesResult : DataSetResult
{
}

[XmlType(AnonymousType = true, Namespace = "http://www.melteren.com/")]
public class GetVehiclesResponseGetVehiclesResult : DataSetResult
{
}

[XmlType(AnonymousType = true, Namespace = "http://www.melteren.com/")]
public class GetContainersResponseGetContainersResult : DataSetResult
{
}

[XmlType(AnonymousType = true, Namespace = "http://www.melteren.com/")]
public class GetFacilityCodesResponseGetFacilityCodesResult : DataSetResult
{
}

[XmlType(AnonymousType = true, Namespace = "http://www.melteren.com/")]
public class GetOriginCodesResponseGetOriginCodesResult : DataSetResult
{
}

[XmlType(AnonymousType = true, Namespace = "http://www.melteren.com/")]
public class GetCustomersResponseGetCustomersResult : DataSetResult
{
}

[XmlType(AnonymousType = true, Namespace = "http://www.melteren.com/")]
public class GetWasteGeneratorCodesResponseGetWasteGeneratorCodesResult : DataSetResult
{
}

[XmlType(AnonymousType = true, Namespace = "http://www.melteren.com/")]
public class GetContractsResponseGetContractsResult : DataSetResult
{
}

[XmlType(AnonymousType = true, Namespace = "http://www.melteren.com/")]
public class GetContractDetailsResponseGetContractDetailsResult : DataSetResult
{
}

[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[XmlType(AnonymousType = true, Namespace = "http://www.melteren.com/")]
public class ImportTicketsTickets
{
	private XmlElement[] anyField;

	[XmlAnyElement(Order = 0)]
	public XmlElement[] Any
	{
		get
		{
			return anyField;
		}
		set
		{
			anyField = value;
		}
	}
}
