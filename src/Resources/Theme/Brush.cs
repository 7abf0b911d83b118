/*
 * Theme entry read from a "Brush" element of a Theme.
 */
namespace Resto.Front.Api.LogisticsConnectorPlugin.Resources.Theme
{
	public sealed class Brush : Resource
	{
		public Brush() {}

		public Brush(string name, string value) : base(name, value) {}
	}
}
