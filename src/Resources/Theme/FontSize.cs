/*
 * Theme entry read from a "FontSize" element of a Theme.
 */
namespace Resto.Front.Api.LogisticsConnectorPlugin.Resources.Theme
{
	public sealed class FontSize : Resource
	{
		public FontSize() {}

		public FontSize(string name, string value) : base(name, value) {}
	}
}
