/*
 * Theme entry read from a "Size" element of a Theme.
 */
namespace Resto.Front.Api.LogisticsConnectorPlugin.Resources.Theme
{
	public sealed class Size : Resource
	{
		public Size() {}

		public Size(string name, string value) : base(name, value) {}
	}
}
