/*
 * Converts a DataSet or DataTable to a two-element XmlElement array and back, so tabular data can
 * travel as plain XML nodes. Each To method writes the schema and then the DiffGram data, each to
 * its own memory stream, and loads each stream into an XmlDocument. Each From method takes the two
 * elements back in that same order: schema first, then data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml;

namespace BRIBERIX.Core.Melteren.Api.Extensions;

public static class WelviNorExtensions
{
	/// <summary>
	/// Index 0 of the result holds the schema and index 1 holds the DiffGram. FromXmlElementArray
	/// relies on this order.
	/// </summary>
	public static XmlElement[] ToXmlElementArray(this DataSet dataSet)
	{
		if (dataSet == null)
		{
			throw new ArgumentNullException("dataSet");
		}
		XmlDocument xmlDocument = new XmlDocument();
		List<XmlElement> list = new List<XmlElement>();
		using (MemoryStream schemaStream = new MemoryStream())
		{
			// The writer is disposed before the stream is rewound so that its buffered output is
			// flushed into the stream before it is read.
			using (XmlWriter schemaWriter = XmlWriter.Create(schemaStream))
			{
				dataSet.WriteXmlSchema(schemaWriter);
			}
			// Writing leaves the stream positioned at its end. Without this rewind, Load would
			// start reading at the end and find no content.
			schemaStream.Position = 0L;
			xmlDocument.Load(schemaStream);
			list.Add(xmlDocument.DocumentElement);
		}
		using (MemoryStream dataStream = new MemoryStream())
		{
			using (XmlWriter dataWriter = XmlWriter.Create(dataStream))
			{
				// DiffGram mode writes each row's state and original values, not only its current
				// values.
				dataSet.WriteXml(dataWriter, XmlWriteMode.DiffGram);
			}
			dataStream.Position = 0L;
			xmlDocument.Load(dataStream);
			list.Add(xmlDocument.DocumentElement);
		}
		return list.ToArray();
	}

	/// <summary>
	/// Fills the given DataSet and returns that same instance. The schema is read first so that the
	/// tables and columns exist before the DiffGram rows are loaded into them.
	/// </summary>
	public static DataSet FromXmlElementArray(this DataSet dataSet, XmlElement[] xmlElements)
	{
		if (xmlElements == null)
		{
			throw new ArgumentNullException("xmlElements");
		}
		// An array of any other length, such as a single data element, is rejected before any
		// reading starts.
		if (xmlElements.Length != 2)
		{
			throw new ArgumentException("xmlElements should have exactly 2 elements.", "xmlElements");
		}
		using (MemoryStream schemaStream = new MemoryStream())
		{
			using (XmlWriter schemaWriter = XmlWriter.Create(schemaStream))
			{
				xmlElements[0].WriteTo(schemaWriter);
			}
			schemaStream.Position = 0L;
			dataSet.ReadXmlSchema(schemaStream);
		}
		using (MemoryStream dataStream = new MemoryStream())
		{
			using (XmlWriter dataWriter = XmlWriter.Create(dataStream))
			{
				xmlElements[1].WriteTo(dataWriter);
			}
			dataStream.Position = 0L;
			dataSet.ReadXml(dataStream, XmlReadMode.DiffGram);
		}
		return dataSet;
	}

	/// <summary>
	/// Does the same as the DataSet version above, for a single table.
	/// </summary>
	public static XmlElement[] ToXmlElementArray(this DataTable dataTable)
	{
		if (dataTable == null)
		{
			throw new ArgumentNullException("dataTable");
		}
		XmlDocument xmlDocument = new XmlDocument();
		List<XmlElement> list = new List<XmlElement>();
		using (MemoryStream schemaStream = new MemoryStream())
		{
			using (XmlWriter xmlWriter = XmlWriter.Create(schemaStream))
			{
				dataTable.WriteXmlSchema(xmlWriter);
			}
			schemaStream.Position = 0L;
			xmlDocument.Load(schemaStream);
			list.Add(xmlDocument.DocumentElement);
		}
		using (MemoryStream dataStream = new MemoryStream())
		{
			using (XmlWriter xmlWriter2 = XmlWriter.Create(dataStream))
			{
				dataTable.WriteXml(xmlWriter2, XmlWriteMode.DiffGram);
			}
			dataStream.Position = 0L;
			xmlDocument.Load(dataStream);
			list.Add(xmlDocument.DocumentElement);
		}
		return list.ToArray();
	}

	/// <summary>
	/// Reads the schema first, as the DataSet version does, but reads the data element with
	/// ReadXml's default mode.
	/// </summary>
	public static DataTable FromXmlElementArray(this DataTable dataTable, XmlElement[] xmlElements)
	{
		if (xmlElements == null)
		{
			throw new ArgumentNullException("xmlElements");
		}
		if (xmlElements.Length != 2)
		{
			throw new ArgumentException("xmlElements should have exactly 2 elements.", "xmlElements");
		}
		using (MemoryStream schemaStream = new MemoryStream())
		{
			using (XmlWriter schemaWriter = XmlWriter.Create(schemaStream))
			{
				xmlElements[0].WriteTo(schemaWriter);
			}
			schemaStream.Position = 0L;
			dataTable.ReadXmlSchema(schemaStream);
		}
		using (MemoryStream dataStream = new MemoryStream())
		{
			using (XmlWriter dataWriter = XmlWriter.Create(dataStream))
			{
				xmlElements[1].WriteTo(dataWriter);
			}
			dataStream.Position = 0L;
			dataTable.ReadXml(dataStream);
		}
		return dataTable;
	}
}
