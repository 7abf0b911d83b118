using System.Windows;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Common
{
    /// <summary>
    /// Metadata of the properties registered through DependencyPropertyHelper: a default value and
    /// the callback that handles its changes.
    /// </summary>
    public class HandleChangesPropertyMetadata : PropertyMetadata
    {
        public HandleChangesPropertyMetadata(object defaultValue)
            : base(defaultValue)
        {
        }

        public HandleChangesPropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
            : base(defaultValue, propertyChangedCallback)
        {
        }
    }
}
