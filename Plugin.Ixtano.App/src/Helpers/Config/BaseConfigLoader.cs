/*
 * Loads and saves a settings object as XML, trying sources in a fixed order: the file in the
 * host's configs directory, then a base file next to the plugin assembly, then GetDefaultConfig.
 * Derived loaders supply only the two file names and the defaults. Whatever Load falls back to is
 * written to the configs directory through the virtual Save, so the next Load reads that file.
 */
using System.IO;
using System.Reflection;
using Plugin.Ixtano.App.Extensions;
using Serilog;

namespace Plugin.Ixtano.App.Helpers.Config
{
    /// <summary>
    ///     Загрузчик настроек.
    /// </summary>
    /// <typeparam name="TConfig"></typeparam>
    public abstract class BaseConfigLoader<TConfig>
        where TConfig : class
    {
        /// <summary>
        ///     Файл с базовой конфигурацией.
        /// </summary>
        protected abstract string BaseConfigFileName { get; }

        /// <summary>
        ///     Файл с конфигурацией.
        /// </summary>
        protected abstract string ConfigFileName { get; }

        /// <summary>
        ///     Возвращает настройки по умолчанию.
        /// </summary>
        public abstract TConfig GetDefaultConfig();

        /// <summary>
        ///     Преобразует экземпляр <see cref="TConfig" /> в строку (<see cref="string" />).
        /// </summary>
        /// <param name="config"></param>
        /// <returns><see cref="string"/>.</returns>
        protected virtual string GetConfigAsString(TConfig config)
        {
            return config.ToXml();
        }

        /// <summary>
        ///     Преобразует строку в экземпляр <see cref="TConfig" />.
        /// </summary>
        /// <param name="config"></param>
        /// <returns><see cref="string"/>.</returns>
        protected virtual TConfig GetConfigAsObject(string config)
        {
            return config.FromXml<TConfig>();
        }

        /// <summary>
        ///     Возвращает путь к файлу с базовой конфигурацией.
        /// </summary>
        /// <returns><see cref="string"/>.</returns>
        protected virtual string GetBaseConfigFilePath()
        {
            // The base file sits in the folder holding the plugin assembly, and Save never writes
            // to it.
            return Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                BaseConfigFileName);
        }

        /// <summary>
        ///     Возвращает путь к файлу с конфигурацией.
        /// </summary>
        /// <returns><see cref="string"/>.</returns>
        protected virtual string GetConfigFilePath()
        {
            return Path.Combine(
                PluginContext.Integration.GetConfigsDirectoryPath(),
                ConfigFileName);
        }

        /// <summary>
        ///     Выполняет загрузку конфигурации. В случае отсутствия конфигурации в файле - создает файл конфигурации.
        /// </summary>
        /// <returns><see cref="TConfig"/>.</returns>
        public virtual TConfig Load()
        {
            var defaultConfig = GetDefaultConfig();

            var configFilePath = GetConfigFilePath();
            if (File.Exists(configFilePath))
            {
                // An existing configs-directory file wins and is returned without saving. A parse
                // failure is not caught here and reaches the caller.
                return GetConfigAsObject(File.ReadAllText(configFilePath));
            }

            configFilePath = GetBaseConfigFilePath();
            if (File.Exists(configFilePath))
            {
                // The base file replaces the defaults and is copied into the configs directory, so
                // later loads skip this branch.
                defaultConfig = GetConfigAsObject(File.ReadAllText(configFilePath));
                Save(defaultConfig);
                return defaultConfig;
            }

            // With neither file present, the defaults are written out, which leaves an editable
            // file for the next load.
            Save(defaultConfig);
            return defaultConfig;
        }
        
        /// <summary>
        ///     Выполняет сохранение конфигурации.
        /// </summary>
        /// <param name="config"></param>
        public virtual void Save(TConfig config)
        {
            // Overwrites the whole file, creating it if absent.
            File.WriteAllText(GetConfigFilePath(), config.ToXml());
        }
    }
}
