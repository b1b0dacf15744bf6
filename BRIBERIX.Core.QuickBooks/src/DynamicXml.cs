using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml.Linq;

namespace BRIBERIX.Core.QuickBooks
{
	/// <summary>
	/// A dynamic XML wrapper implementation
	/// </summary>
	public class DynamicXml : DynamicObject, IEnumerable<DynamicXml>
	{
		/// <summary>
		/// Each instance wraps a list of elements; single-element members read and write only
		/// _elements[0], while Count and descendant lookups use the whole list.
		/// </summary>
		private readonly List<XElement> _elements;
		/// <summary>
		/// Holds the first result found per member name, so later reads return that object even if
		/// the XML has changed since, until the entry is removed or ClearCache runs.
		/// </summary>
		private readonly Dictionary<string, object> _memberCache;
		private readonly object _lockObject = new object(); // Add thread safety

		/// <summary>
		/// Initializes a new instance from XML string
		/// </summary>
		/// <param name="text">The XML string to parse</param>
		/// <exception cref="ArgumentException">Thrown when text is null or empty</exception>
		/// <exception cref="InvalidOperationException">Thrown when XML parsing fails</exception>
		public DynamicXml(string text)
		{
			if (string.IsNullOrWhiteSpace(text))
				throw new ArgumentException("XML text cannot be null or empty", nameof(text));

			try
			{
				// A document with no root element fails to parse, so _elements[0] here is never
				// null.
				XDocument xDocument = XDocument.Parse(text);
				_elements = new List<XElement> { xDocument.Root };
				_memberCache = new Dictionary<string, object>();
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException("Failed to parse XML text", ex);
			}
		}

		/// <summary>
		/// Initializes a new instance from XML element
		/// </summary>
		/// <param name="element">The XML element</param>
		/// <exception cref="ArgumentNullException">Thrown when element is null</exception>
		protected DynamicXml(XElement element)
		{
			if (element == null)
				throw new ArgumentNullException(nameof(element));

			_elements = new List<XElement> { element };
			_memberCache = new Dictionary<string, object>();
		}

		/// <summary>
		/// Initializes a new instance from multiple XML elements
		/// </summary>
		/// <param name="elements">The collection of XML elements</param>
		/// <exception cref="ArgumentNullException">Thrown when elements is null</exception>
		protected DynamicXml(IEnumerable<XElement> elements)
		{
			if (elements == null)
				throw new ArgumentNullException(nameof(elements));

			_elements = new List<XElement>(elements);
			_memberCache = new Dictionary<string, object>();
		}

		/// <summary>
		/// Returns an enumerator that iterates through the collection
		/// </summary>
		public IEnumerator<DynamicXml> GetEnumerator()
		{
			foreach (var element in _elements)
			{
				yield return new DynamicXml(element);
			}
		}

		/// <summary>
		/// Returns an enumerator that iterates through the collection
		/// </summary>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Provides the implementation for indexing operations
		/// </summary>
		public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
		{
			result = null;
			if (indexes == null || indexes.Length == 0)
				return false;

			// Only an int index is accepted; a long, string or out-of-range index returns false,
			// which the runtime reports as a binding error.
			if (indexes[0] is int index && index >= 0 && index < _elements.Count)
			{
				result = new DynamicXml(_elements[index]);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Provides the implementation for getting member values
		/// </summary>
		public override bool TryGetMember(GetMemberBinder binder, out object result)
		{
			if (binder == null)
				throw new ArgumentNullException(nameof(binder));

			result = null;

			// Check cache first
			if (_memberCache.TryGetValue(binder.Name, out result))
			{
				return true;
			}

			// Add thread safety for cache operations
			lock (_lockObject)
			{
				// Double-check cache under lock
				if (_memberCache.TryGetValue(binder.Name, out result))
				{
					return true;
				}

				// Special XML-specific cases
				if (binder.Name == "Value")
				{
					// Value joins the text of all descendant text nodes of the first element, not
					// only its direct text.
					result = _elements[0].Value;
				}
				else if (binder.Name == "Count")
				{
					result = _elements.Count;
				}
				else
				{
					// Handle attributes
					var attribute = _elements[0].Attribute(XName.Get(binder.Name));
					if (attribute != null)
					{
						// The XAttribute itself is returned, not its string value; callers convert
						// it or read its Value.
						result = attribute;
					}
					else
					{
						// Handle child elements
						var childElements = _elements.Descendants(XName.Get(binder.Name));
						if (childElements == null || !childElements.Any())
							return false;
						result = new DynamicXml(childElements);
					}
				}

				// Cache the result
				_memberCache[binder.Name] = result;
				return true;
			}
		}

		/// <summary>
		/// Provides the implementation for setting member values
		/// </summary>
		public override bool TrySetMember(SetMemberBinder binder, object value)
		{
			if (binder == null)
				throw new ArgumentNullException(nameof(binder));

			if (_elements.Count == 0)
				return false;

			try
			{
				var element = _elements[0];
				var attribute = element.Attribute(XName.Get(binder.Name));
				if (attribute != null)
				{
					// Null becomes an empty string, so the attribute is kept with an empty value
					// rather than removed.
					attribute.Value = value?.ToString() ?? string.Empty;
				}
				else
				{
					var childElement = element.Element(XName.Get(binder.Name));
					if (childElement != null)
					{
						childElement.Value = value?.ToString() ?? string.Empty;
					}
					else
					{
						// A new child is added only to the first element, and XElement turns a
						// null value into an empty element.
						element.Add(new XElement(XName.Get(binder.Name), value));
					}
				}

				// Clear cache for the modified member
				lock (_lockObject)
				{
					// Only this name is removed; cached child wrappers and Value under other names
					// keep the old results.
					_memberCache.Remove(binder.Name);
				}

				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Returns the string representation of the first element
		/// </summary>
		public override string ToString()
		{
			return _elements.Count > 0 ? _elements[0].ToString() : string.Empty;
		}

		/// <summary>
		/// Returns the XML string representation
		/// </summary>
		public string ToXmlString()
		{
			return _elements.Count > 0 ? _elements[0].ToString() : string.Empty;
		}

		/// <summary>
		/// Clears the member cache. Thread-safe.
		/// </summary>
		public void ClearCache()
		{
			lock (_lockObject)
			{
				_memberCache.Clear();
			}
		}
	}
}
