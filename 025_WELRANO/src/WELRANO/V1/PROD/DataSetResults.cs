using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Xml;
using System.Xml.Serialization;

namespace WELRANO.V1.PROD;

[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[XmlType(AnonymousType = true, Namespace = "http://www.melteren.com/")]
public class GetMaterialCodesResponseGetMaterialCodesResult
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

[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[XmlType(AnonymousType = true, Namespace = "http://www.melteren.com/")]
public class GetVehiclesResponseGetVehiclesResult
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

[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[XmlType(AnonymousType = true, Namespace = "http://www.melteren.com/")]
public class GetContainersResponseGetContainersResult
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

[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[XmlType(AnonymousType = true, Namespace = "http://www.melteren.com/")]
public class GetFacilityCodesResponseGetFacilityCodesResult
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

[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[XmlType(AnonymousType = true, Namespace = "http://www.melteren.com/")]
public class GetOriginCodesResponseGetOriginCodesResult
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

[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[XmlType(AnonymousType = true, Namespace = "http://www.melteren.com/")]
public class GetCustomersResponseGetCustomersResult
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

[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[XmlType(AnonymousType = true, Namespace = "http://www.melteren.com/")]
public class GetWasteGeneratorCodesResponseGetWasteGeneratorCodesResult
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

[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[XmlType(AnonymousType = true, Namespace = "http://www.melteren.com/")]
public class GetContractsResponseGetContractsResult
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

[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[XmlType(AnonymousType = true, Namespace = "http://www.melteren.com/")]
public class GetContractDetailsResponseGetContractDetailsResult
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
