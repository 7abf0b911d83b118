/*
 * Base of every theme entry. Name is read from an XML attribute and Value from the element's text.
 * XmlSerializer needs the empty constructors.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Resources.Theme
{
	public class Resource
	{
		[XmlAttribute] public string Name { get; set; }
		[XmlText] public string Value { get; set; }

		public Resource() {}

		public Resource(string name, string value)
		{
			Name = name;
			Value = value;
		}
	}
}
