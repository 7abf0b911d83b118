/*
 * Formats a phone for display. Returns the number alone when the extension is null or empty, and
 * otherwise fills the localized PhoneExtensionFormat with the number and extension.
 */
using Resto.Front.Api.LogisticsConnectorPlugin.Extensions;
using Resto.Front.Api.LogisticsConnectorPlugin.Localization;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Helpers
{
    internal class PhoneHelper
    {
        internal static string GetPhoneString(string phone, string phoneExtension)
        {
            return phoneExtension.IsNullOrEmpty() ? phone : string.Format(UIResources.PhoneExtensionFormat, phone, phoneExtension);
        }
    }
}
