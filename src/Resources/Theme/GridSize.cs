/*
 * Named theme entry holding a grid size value as text.
 */
namespace Resto.Front.Api.LogisticsConnectorPlugin.Resources.Theme
{
	public sealed class GridSize : Resource
	{
		public GridSize() {}

		public GridSize(string name, string value) : base(name, value) {}
	}
}
