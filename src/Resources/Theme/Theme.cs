/*
 * One named theme for XML serialization. BasedOn, an attribute, names another theme.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Resources.Theme
{
	public sealed class Theme
	{
		[XmlAttribute] public string Name { get; set; }

		/// <summary>
		/// The element name picks the subclass, so mixed FontSize, Brush, FontFamily and Size
		/// elements land in this one list in document order.
		/// </summary>
		[XmlElement("FontSize", typeof(FontSize))]
		[XmlElement("Brush", typeof(Brush))]
		[XmlElement("FontFamily", typeof(FontFamily))]
		[XmlElement("Size", typeof(Size))]
		public List<Resource> Resources { get; set; }

		[XmlAttribute] public string BasedOn { get; set; }

		public Theme() {}

		public Theme(string name, List<Resource> resources)
		{
			Name = name;
			Resources = resources;
		}
	}
}
