/*
 * Contract for a config service that is initialized, then receives log messages as level, text and
 * exception tuples, and configuration-saved events, through (sender, args) handlers.
 */
using Get.Component.PluginConfigManager.Events;
using System;
using Get.Component.PluginConfigManager;

namespace PluginInstance.Abstractions
{
    public interface IConfigService
    {
        void Initialize();

        void OnLogMessagePrint(object sender, (LogLevel level, string message, Exception exs) e);

        void OnConfigurationChanged(object sender, ConfigurationSavedEventArgs e);
    }
}
