namespace Resto.Front.Api.LogisticsConnectorPlugin.Extensions
{
	public static class BoolExtensions
	{
		/// <summary>
		/// Shared boxes, so every conversion returns one of these two instances.
		/// </summary>
		private static readonly object TrueValue = true;
		private static readonly object FalseValue = false;

		/// <summary>
		/// Returns an already boxed constant instead of performing boxing.
		/// </summary>
		public static object ToBoxedBool(this bool value) => value ? TrueValue : FalseValue;
	}
}
