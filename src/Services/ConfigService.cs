/*
 * Declares the plugin's configuration parameters with their defaults and registers them with a
 * ConfigManager that stores them under the configured path. Initialize must run first, because it
 * creates ConfigManager, fills the static ParameterNames and subscribes to the manager's log and
 * change events. UpdateConfigFile copies values sent by the server onto the matching parameters
 * through reflection, then saves once. OnConfigurationChanged records which parameters changed and
 * uses their names to decide what to refresh: the HTTP client, one of two timers, or the cached
 * payment types.
 */
using System;
using System.Linq;
using System.Reflection;
using Get.Component.PluginConfigManager;
using Get.Component.PluginConfigManager.Events;
using Get.Front.BindlPlugin.Dtos;
using PluginInstance.Abstractions;
using PluginInstance.Helpers;
using PluginInstance.Timers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;

namespace PluginInstance.Services
{
    public class ConfigService : IConfigService
    {
        /// <summary>
        /// Null until Initialize assigns it. Other code, such as the settings menu handler, reaches
        /// the manager through this field.
        /// </summary>
        public ConfigManager ConfigManager;
        public readonly ConfigParameter<string> IikoUserPin =
            new ConfigParameter<string>(PluginConfigHelper.PinParamName, defaultValue: PluginConfigHelper.DefaultPin);

        /// <summary>
        /// The default is the last entry of the shared boolean chooser list, the same list
        /// IsMainCashDesk uses for its default.
        /// </summary>
        public readonly ConfigParameter<ConfigOption> FullLog = new ConfigParameter<ConfigOption>(
            PluginConfigHelper.FullLogParamName, 
            PluginSettingsHelper.DefaultChooserForBoolean.Last());

        public readonly ConfigParameter<string> ApiToken = 
            new ConfigParameter<string>(PluginConfigHelper.ApiTokenName, defaultValue: "");

        /// <summary>
        /// Holds the default of 30. A change to this parameter rebuilds the HTTP client in
        /// OnConfigurationChanged.
        /// </summary>
        public readonly ConfigParameter<int> RequestsTimeoutFromSec =
            new ConfigParameter<int>(PluginConfigHelper.RequestsTimeoutFromSecName, 30);

        public readonly ConfigParameter<ConfigOption> IsMainCashDesk =
            new ConfigParameter<ConfigOption>(PluginConfigHelper.IsMainCashDeskName, PluginSettingsHelper.DefaultChooserForBoolean.Last(),
                ConfigParameter<ConfigOption>.GetDefaultBooleanOptions());

        public readonly ConfigParameter<int> SendNomenclatureTimeoutFromMin =
            new ConfigParameter<int>(PluginConfigHelper.SendNomenclatureTimeoutFromMinName, 1);
        
        public readonly ConfigParameter<string> Endpoint =
        new ConfigParameter<string>(PluginConfigHelper.EndpointName, PluginConfigHelper.DefaultEndpoint);
        
        public readonly ConfigParameter<int> UpdateOrdersTimeoutFromSec =
            new ConfigParameter<int>(PluginConfigHelper.UpdateOrdersTimeoutFromSecName, 10);
        
        /// <summary>
        /// No default is passed for this parameter or for the other Guid parameters below.
        /// </summary>
        public readonly ConfigParameter<Guid> BonusPaymentId =
            new ConfigParameter<Guid>(PluginConfigHelper.BonusPaymentIdName);
        
        public readonly ConfigParameter<Guid> ExternalBonusPaymentId =
            new ConfigParameter<Guid>(PluginConfigHelper.ExternalBonusPaymentIdName);
        
        public readonly ConfigParameter<Guid> ExternalPaymentId =
            new ConfigParameter<Guid>(PluginConfigHelper.ExternalPaymentIdName);
        
        public readonly ConfigParameter<Guid> FlexibleDiscountId =
            new ConfigParameter<Guid>(PluginConfigHelper.FlexibleDiscountIdName);

        public System.Collections.Generic.List<IBaseParameter> BaseParameters;
        /// <summary>
        /// This list is static, so every instance shares it and each Initialize call overwrites it.
        /// UpdateConfigFile uses it to match names.
        /// </summary>
        public static System.Collections.Generic.List<string> ParameterNames;

        public void Initialize()
        {
            // The manager receives the parameters in the order of this list.
            BaseParameters = new System.Collections.Generic.List<IBaseParameter>
            {
                IikoUserPin, 
                FullLog,
                ApiToken,
                RequestsTimeoutFromSec,
                IsMainCashDesk,
                SendNomenclatureTimeoutFromMin,
                Endpoint,
                UpdateOrdersTimeoutFromSec,
                BonusPaymentId,
                ExternalBonusPaymentId,
                ExternalPaymentId,
                FlexibleDiscountId
            };
            ParameterNames = BaseParameters.Select(i => i.Name).ToList();
            ConfigManager = new ConfigManager(PluginConfigHelper.ConfigPath, PluginConfigHelper.InstanceName, BaseParameters);
            ConfigManager.LogMessage += OnLogMessagePrint;
            ConfigManager.ConfigurationChanged += OnConfigurationChanged;
        }

        public void UpdateConfigFile(InstanceConfigurations updatedConfig)
        {
            PluginContext.Log.Info("Trying to update config file with new values from server...");
            // Returns before anything is saved if there is no config or no Main section.
            if (updatedConfig?.Main == null)
            {
                return;
            }
            foreach (var modifiedParameter in updatedConfig.Main)
            {
                // The match ignores case and returns the registered spelling. For example, a
                // server key "apitoken" resolves to the name registered for ApiToken. Keys with no
                // match are skipped.
                var parameterKey = ParameterNames.FirstOrDefault(p =>
                    string.Equals(p, modifiedParameter.Key, StringComparison.InvariantCultureIgnoreCase));
                if (!string.IsNullOrEmpty(parameterKey))
                {
                    // The runtime type of the incoming value becomes the generic argument of
                    // GetParameter, so the parameter is looked up by that type. A null value
                    // throws here, nothing in this method catches it, and the save below is then
                    // skipped.
                    var valueType = modifiedParameter.Value.GetType();
                    var parameter = typeof(ConfigManager).GetMethod("GetParameter")
                        .MakeGenericMethod(valueType)
                        .Invoke(ConfigManager, new object[] { parameterKey });
                    // The Value property is set through reflection because the parameter's type is
                    // only known at runtime.
                    parameter.GetType().GetProperty("Value").SetValue(parameter, modifiedParameter.Value);
                }
            }
            // Saves once, after every matched key has been applied.
            ConfigManager.SaveParametersToJson();
        }
        
        public void OnLogMessagePrint(object sender, (LogLevel level, string message, Exception exs) e)
        {
            // Debug and Info messages go to the Info log. Every other level is logged as an error,
            // together with its exception.
            if (e.level == LogLevel.Debug || e.level == LogLevel.Info)
            {
                PluginContext.Log.Info($"[{nameof(ConfigService)}] - {e.message}");
                return;
            }

            PluginContext.Log.Error($"[{nameof(ConfigService)}] - {e.message}", e.exs);
        }

        public void OnConfigurationChanged(object sender, ConfigurationSavedEventArgs e)
        {
            e.ModifiedParameters.ForEach(item =>
            {
                PluginContext.Log.Warn($"[{nameof(ConfigService)}] - Update parameter {item}");
            });
            // Stores the modified parameters for PluginSettingsHelper, which the settings menu
            // handler then checks.
            PluginSettingsHelper.ModifiedParameters = e.ModifiedParameters.ToList();
            // Groups the changes by name, so if one name appears twice the last new value wins.
            // Values are turned into strings, and null stays null.
            var parameters = e.ModifiedParameters.GroupBy(p => p.Name).ToDictionary(g=> g.Key,g=>g.Last().NewValue?.ToString());

            // A change to the endpoint, the API token or the request timeout each rebuilds the
            // HTTP client.
            if (parameters.TryGetValue(PluginConfigHelper.EndpointName, out _) || 
                parameters.TryGetValue(PluginConfigHelper.ApiTokenName, out _) || 
                parameters.TryGetValue(PluginConfigHelper.RequestsTimeoutFromSecName, out _))
            {
                PluginInstance.ApiClient.UpdateHttpClient();
            }

            if (parameters.ContainsKey(PluginConfigHelper.SendNomenclatureTimeoutFromMinName))
            {
                BindlTimer.UpdateSendProductInfoTimer();
            }

            if (parameters.ContainsKey(PluginConfigHelper.UpdateOrdersTimeoutFromSecName))
            {
                BindlTimer.UpdateUpdateBindlOrdersTimer();
            }
            
            // Only these three names trigger a payment refresh. FlexibleDiscountId is not among
            // them.
            var bindlPaymentTypes = new[] { 
                PluginConfigHelper.BonusPaymentIdName, 
                PluginConfigHelper.ExternalBonusPaymentIdName, 
                PluginConfigHelper.ExternalPaymentIdName
            };
            
            if (parameters.Keys.Any(k => bindlPaymentTypes.Contains(k)))
            {
                // Local candidates are payment types that are enabled, not hidden and can be
                // processed externally.
                var paymentTypes = PluginContext.Operations.GetPaymentTypes()
                    .Where(p => p.IsEnabled && !p.IsHidden && p.CanBeExternalProcessed)
                    .ToList();

                var serverPaymentTypes = new System.Collections.Generic.List<IPaymentType>(PluginContext.Operations
                    .GetActivePaymentTypes("Bindl Payment API"));

                // The lookups use the ids held by PluginSettingsHelper, not the values from this
                // event. If no type matches, the field becomes null.
                PluginInstance.BindlPayment =
                    paymentTypes.FirstOrDefault(p => p.Id == PluginSettingsHelper.ExternalPaymentId);
            
                PluginInstance.BindlExternalBonusPayment =
                    paymentTypes.FirstOrDefault(p => p.Id == PluginSettingsHelper.ExternalBonusPaymentId);
            
                // The loyalty payment is taken from the active types returned for "Bindl Payment
                // API", not from the filtered local list.
                PluginInstance.BindlLoyaltyPayment =
                    serverPaymentTypes.FirstOrDefault(p => p.Id == PluginSettingsHelper.BonusPaymentId);
            }
        }
    }
}
