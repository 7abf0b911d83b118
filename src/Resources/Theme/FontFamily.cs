/*
 * Theme entry read from a "FontFamily" element of a Theme.
 */
namespace Resto.Front.Api.LogisticsConnectorPlugin.Resources.Theme
{
	public sealed class FontFamily : Resource
	{
		public FontFamily() {}

		public FontFamily(string name, string value) : base(name, value) {}
	}
}
