using Resto.Front.Api.LogisticsConnectorPlugin.Data;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces
{
    public interface IConfigService
    {
        /// <summary>
        /// The config loaded at start; edits to it are written by SaveConfig.
        /// </summary>
        IConfig Config { get; }

        void SaveConfig();
    }
}
