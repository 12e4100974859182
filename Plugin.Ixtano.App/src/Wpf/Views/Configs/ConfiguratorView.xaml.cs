/*
 * Generic settings window. Create loads a config through its loader and lists each public property
 * that can be both read and written as a name with an editable text value. On save it writes the
 * same object back through the loader and drops the config's app-cache entry. Edits change the
 * loaded object at once through ConfigField; only Save persists them, and Cancel just closes the
 * window.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using Plugin.Ixtano.App.Helpers.Config;
using Resto.Front.Api.UI;

namespace Plugin.Ixtano.App.Wpf.Views.Configs
{
    /// <summary>
    /// Окно правки всех полей конфига, загруженного его загрузчиком
    /// </summary>
    public partial class ConfiguratorView : Window
    {
        private Action _save;
        private IViewManager _viewManager;

        public ConfiguratorView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Сохранение пишет конфиг тем же загрузчиком и убирает его из кэша приложения, чтобы плагин прочёл новые значения
        /// </summary>
        internal static Window Create<TConfig>(string title, BaseConfigLoader<TConfig> loader, string cacheKey, IViewManager viewManager)
            where TConfig : class
        {
            // The config is loaded once; every field edits this one instance, and the save action
            // captures the same instance.
            var config = loader.Load();
            var view = new ConfiguratorView { Title = title, _viewManager = viewManager };
            // Properties come from TConfig, not from the runtime type of config.
            view.Fields.ItemsSource = typeof(TConfig).GetProperties()
                .Where(property => property.CanRead && property.CanWrite)
                .Select(property => new ConfigField(config, property))
                .ToList();
            view._save = () =>
            {
                loader.Save(config);
                PluginContext.AppCache.Remove(cacheKey);
            };
            return view;
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            try
            {
                // The window closes only when saving succeeds. On an exception it stays open and
                // shows an error popup, so the values can be corrected and saved again.
                _save();
                Close();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, ex.Message);
                _viewManager.ShowErrorPopup($"Не удалось сохранить настройки: {ex.Message}");
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Поле конфига: имя и значение в виде текста
        /// </summary>
        public sealed class ConfigField
        {
            private readonly object _config;
            private readonly PropertyInfo _property;

            public ConfigField(object config, PropertyInfo property)
            {
                _config = config;
                _property = property;
            }

            public string Name => _property.Name;

            /// <summary>
            /// Text is converted with the invariant culture in both directions, and a null value
            /// reads as an empty string. Setting converts the text to the property type, for
            /// example "15" becomes 15 for an int property, and throws when the text does not
            /// convert.
            /// </summary>
            public string Value
            {
                get => Convert.ToString(_property.GetValue(_config), CultureInfo.InvariantCulture);
                set => _property.SetValue(_config, Convert.ChangeType(value, _property.PropertyType, CultureInfo.InvariantCulture));
            }
        }
    }
}
