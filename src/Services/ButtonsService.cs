/*
 * Adds an entry to the host's plugins menu that opens the plugin settings editor. The handle
 * returned by the host for that entry goes into a CompositeDisposable, so Dispose removes the
 * entry only if CreateButtons ran first. When the menu entry is used, the handler gets the
 * concrete ConfigService and sets two parameters to use the boolean chooser options. It then opens
 * the editor over every parameter and checks what was modified. Any exception is logged and shown
 * to the user as an error popup.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using PluginInstance.Abstractions;
using PluginInstance.Helpers;
using PluginInstance.Properties;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace PluginInstance.Services
{
    /// <summary>
    /// Сервис добавления кнопок в iikoFront
    /// </summary>
    public class ButtonsService : IButtonsController, IDisposable
    {
        private readonly IPluginLogger _log;
        private CompositeDisposable _subs;

        public ButtonsService(IPluginLogger log)
        {
            _log = log;
        }

        /// <summary>
        /// Создает кнопку-шестерню для открытия настроек плагина
        /// </summary>
        public void CreateButtons()
        {
            var subs = new CompositeDisposable();

            #region Шестеренка настроек

            // The menu caption is the instance name, then ": ", then the localized settings text.
            subs.Add(PluginContext.Operations.AddButtonToPluginsMenu(PluginConfigHelper.InstanceName + ": " + Resources.Settings, ShowPluginSettings));

            #endregion Шестеренка настроек
            
            _subs = subs;
        }

        public void ShowPluginSettings((IViewManager ViewManager, IReceiptPrinter ReceiptPrinter) tuple)
        {
            try
            {
                // The cast to the concrete type is needed because ConfigManager is a field on
                // ConfigService, not on the interface. Any other implementation throws here, and
                // the catch below handles it.
                var configService = (ConfigService)DependencyInjectionHelper.GetService<IConfigService>();
                var parametersToChange = configService.ConfigManager.GetAllParameters<Get.Component.PluginConfigManager.IBaseParameter>()
                    .Where(x => x.Name.Equals(PluginConfigHelper.FullLogParamName) || x.Name.Equals(PluginConfigHelper.IsMainCashDeskName)).ToList();
                // The options are assigned before the editor opens, so these two parameters appear
                // as choosers and not as free values.
                foreach (var param in parametersToChange) 
                    param.SelectionOptions = PluginSettingsHelper.DefaultChooserForBoolean;
                configService.ConfigManager.OpenEditorView(
                    configService.ConfigManager.GetAllParameters<Get.Component.PluginConfigManager.IBaseParameter>());
                // This runs only after OpenEditorView returns.
                PluginSettingsHelper.CheckModifiedParams();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                // The popup is shown through the view manager that the host passed in with the
                // tuple.
                tuple.ViewManager.ShowErrorPopup(Resources.SettingsOpenEditError);
            }
        }

        #region Dispose

        public void Dispose()
        {
                _subs?.Dispose();
        }

        #endregion Dispose
    }
}
