/*
 * Loads the plugin settings from config.xml in the configs directory when constructed and writes
 * them back as XML on request. A missing or undeserializable file is replaced by a default Config,
 * which is saved at once, so Config is set once the constructor returns. SaveConfig takes the
 * static SyncRoot lock that callers also hold while changing Config. Save failures are logged, not
 * thrown.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Resto.Front.Api.LogisticsConnectorPlugin.Data;
using Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services
{
    public class ConfigService : IConfigService
    {
        /// <summary>
        /// Static, so every ConfigService instance and outside code, such as the banner click
        /// handler, lock on the same object.
        /// </summary>
        public static readonly object SyncRoot = new object();
        private const string ConfigName = "config.xml";
        private readonly string configPath;
        
        /// <summary>
        /// Built for the concrete Config type; each deserialized object is then cast to IConfig.
        /// </summary>
        private readonly XmlSerializer serializer = new XmlSerializer(typeof(Config));
        private readonly ILog log;
        public IConfig Config { get; }


        public ConfigService(ILog log)
        {
            this.log = log;
            // Путь до config файла.
            configPath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), ConfigName);
            
            // Загрузить или создать конфиг.
            Config = LoadOrCreateConfig();
        }


        private IConfig LoadOrCreateConfig()
        {
            // Создать конфиг в случае его отсутствия.
            if (!File.Exists(configPath))
            {
                log.Info($"File “{configPath}” doesn't exist. Creating default...");
                IConfig config = CreateDefaultConfig();
                SaveConfigInternal(config);
                return config;
            }
            
            // Либо попытаться загрузить содержимое config.xml.
            try
            {
                log.Info("Trying to deserialize config from " + configPath);
                using (var file = new FileStream(configPath, FileMode.Open))
                {
                    // A null result is turned into an exception so it takes the same
                    // default-and-save path as a parse error.
                    var config = (IConfig) serializer.Deserialize(file);

                    if (config == null)
                    {
                        throw new InvalidOperationException($"File “{configPath}” is corrupted.");
                    }
                    
                    return config;
                }
            }
            catch (Exception e)
            {
                log.Error("Couldn't deserialize config. Creating default...", e);
                IConfig config = CreateDefaultConfig();
                SaveConfigInternal(config);
                return config;
            }
        }
        
        
        public void SaveConfig()
        {
            lock (SyncRoot)
            {
                SaveConfigInternal(Config);
            }
        }
        
        
        private void SaveConfigInternal(IConfig config)
        {
            // The null check sits outside the try, so a null config throws to the caller while I/O
            // and serialization errors are only logged.
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }
            
            // Сохранить настройки на диск.
            try
            { 
                log.Info("Saving config to " + configPath);
                // FileMode.Create truncates an existing file before writing.
                using (var file = new FileStream(configPath, FileMode.Create))
                {
                    serializer.Serialize(file, config);
                }
            }
            catch (Exception e)
            {
                log.Error("Failed to save config.", e);
            }
        }

        private static IConfig CreateDefaultConfig()
        {
            return new Config();
        }
    }
}
