/*
 * Authenticates with the PIN from plugin settings, turning any failure into an on-screen error
 * instead of an exception.
 */
using PluginInstance.Helpers;
using PluginInstance.Properties;
using Resto.Front.Api;
using System;
using Resto.Front.Api.Data.Security;

namespace PluginInstance.Handlers
{
    internal static class OperationsServiceExtensions
    {
        internal static ICredentials TryGetCredentials(this IOperationService operationService)
        {
            try
            {
                return operationService.AuthenticateByPin(PluginSettingsHelper.IikoUserPin);
            }
            catch (Exception)
            {
                // The plugin instance name is used as the message title.
                operationService.AddErrorMessage(Resources.IncorrectPinInConfig, PluginConfigHelper.InstanceName);
                // Returns null, so callers must check the credentials before use.
                return default;
            }
        }
    }
}
