using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Xml.Serialization;

namespace WELRANO.V1.PROD;

[DebuggerStepThrough]
[GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
[XmlType(Namespace = "http://www.melteren.com/")]
public class Credentials
{
	private string sAccountIDField;

	private string sAuthCodeField;

	private bool isAuthCodeEncryptedField;

	private bool areParametersEncryptedField;

	private string[] encryptedParameterNamesField;

	private bool requireEncryptedResponseField;

	private string encryptionMethodField;

	private KeyInformation keyInfoField;

	private string publicAuthKeyField;

	[XmlElement(Order = 0)]
	public string sAccountID
	{
		get
		{
			return sAccountIDField;
		}
		set
		{
			sAccountIDField = value;
		}
	}

	[XmlElement(Order = 1)]
	public string sAuthCode
	{
		get
		{
			return sAuthCodeField;
		}
		set
		{
			sAuthCodeField = value;
		}
	}

	[XmlElement(Order = 2)]
	public bool isAuthCodeEncrypted
	{
		get
		{
			return isAuthCodeEncryptedField;
		}
		set
		{
			isAuthCodeEncryptedField = value;
		}
	}

	[XmlElement(Order = 3)]
	public bool areParametersEncrypted
	{
		get
		{
			return areParametersEncryptedField;
		}
		set
		{
			areParametersEncryptedField = value;
		}
	}

	[XmlArray(Order = 4)]
	public string[] encryptedParameterNames
	{
		get
		{
			return encryptedParameterNamesField;
		}
		set
		{
			encryptedParameterNamesField = value;
		}
	}

	[XmlElement(Order = 5)]
	public bool requireEncryptedResponse
	{
		get
		{
			return requireEncryptedResponseField;
		}
		set
		{
			requireEncryptedResponseField = value;
		}
	}

	[XmlElement(Order = 6)]
	public string encryptionMethod
	{
		get
		{
			return encryptionMethodField;
		}
		set
		{
			encryptionMethodField = value;
		}
	}

	[XmlElement(Order = 7)]
	public KeyInformation keyInfo
	{
		get
		{
			return keyInfoField;
		}
		set
		{
			keyInfoField = value;
		}
	}

	[XmlElement(Order = 8)]
	public string publicAuthKey
	{
		get
		{
			return publicAuthKeyField;
		}
		set
		{
			publicAuthKeyField = value;
		}
	}
}
