using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace WELRANO.V1.PROD;

[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[XmlType(Namespace = "http://www.melteren.com/")]
public class KeyInformation
{
	private string encryptedKeyField;

	private string encryptionPublicKeyField;

	[XmlElement(Order = 0)]
	public string encryptedKey
	{
		get
		{
			return encryptedKeyField;
		}
		set
		{
			encryptedKeyField = value;
		}
	}

	[XmlElement(Order = 1)]
	[DefaultValue("<RSAKeyValue><Modulus>nue0abSX4moX7DQh3v/lmanFy6Aty9ua1/PlKiz3VgRiK/BX8CH/7GxoKvozlnk39/feQAEvhn8Rn4kUYhulvfJEXa3GOoxq28Ija5Oe439goErK7VekNbIS52pF7y0f6xtNeR7ocfwqLazOUbMfpM+05BbmKTmplzvtj9AqLWE=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>")]
	public string encryptionPublicKey
	{
		get
		{
			return encryptionPublicKeyField;
		}
		set
		{
			encryptionPublicKeyField = value;
		}
	}

	public KeyInformation()
	{
		encryptionPublicKeyField = "<RSAKeyValue><Modulus>nue0abSX4moX7DQh3v/lmanFy6Aty9ua1/PlKiz3VgRiK/BX8CH/7GxoKvozlnk39/feQAEvhn8Rn4kUYhulvfJEXa3GOoxq28Ija5Oe439goErK7VekNbIS52pF7y0f6xtNeR7ocfwqLazOUbMfpM+05BbmKTmplzvtj9AqLWE=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
	}
}
