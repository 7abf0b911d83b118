/*
 * Root holding all themes, each read from a "Theme" element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Resources.Theme
{
	public sealed class Themes
	{
		[XmlElement("Theme", typeof(Theme))]
		public List<Theme> Items { get; set; }
	}
}
