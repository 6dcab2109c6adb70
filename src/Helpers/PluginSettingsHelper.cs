/*
 * Exposes typed plugin settings, each read live from the ConfigManager of the ConfigService
 * singleton, which is obtained through DependencyInjectionHelper. Because of this,
 * DependencyInjectionHelper.Initialize must run before any property here is read; otherwise
 * GetService throws InvalidOperationException. Most accessors validate the stored value, and when
 * it is missing or invalid they show an error message in the front and return the matching default
 * held on ConfigService. Nothing is cached, so every read of a bad value raises the message again.
 * CheckModifiedParams rechecks the whole configuration for the entries in ModifiedParameters and
 * always empties that list.
 */
using Get.Component.PluginConfigManager;
using Get.Component.PluginConfigManager.Events;
using PluginInstance.Abstractions;
using PluginInstance.Handlers;
using PluginInstance.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Terminal;
using Resto.Front.Api.Data.View.Actions;
using Resto.Front.Api.Events;
using Resto.Front.Api.Events.SalesData;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.Nomenclature;
using Resto.Front.Api.Plugins;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using PluginInstance.Properties;
using PluginInstance.DTOs;

namespace PluginInstance.Helpers
{
    /// <summary>
    /// Помощник для работы с настройкой плагина.
    /// </summary>
    internal class PluginSettingsHelper
    {
        /// <summary>
        /// Сохраняет измененные при помощи конфигуратора параметры.
        /// </summary>
        internal static List<ModifiedParameter> ModifiedParameters { get; set; } = new List<ModifiedParameter>();

        /// <summary>
        ///  Менеджер конфигурации плагина
        /// </summary>
        public ConfigManager ConfigManager { get; }
        
        /// <summary>
        /// Список опций для выбора Да/Нет.
        /// </summary>
        internal static List<ConfigOption> DefaultChooserForBoolean
        {
            // A new two-item list is built on every read, pairing the texts of true and false with
            // the values "0" and "1".
            get
            {
                return new List<ConfigOption>
                {
                    new ConfigOption(true.ToString(), "0"),
                    new ConfigOption(false.ToString(), "1")
                };
            }
        }
        
        /// <summary>
        /// Возвращает признак полного логирования.
        /// </summary>
        internal static bool FullLog
        {
            // A missing parameter reads as false. The option's value goes through bool.Parse,
            // which accepts only true or false in any letter case and throws on anything else.
            get
            {
                var configService = (ConfigService)DependencyInjectionHelper.GetService<IConfigService>()!;
                var fullLog = configService.ConfigManager.GetParameter<ConfigOption>(PluginConfigHelper.FullLogParamName);
                return fullLog != null && bool.Parse(fullLog.Value.ToString());
            }
        }

        /// <summary>
        /// Возвращает пин-код для авторизации плагина.
        /// </summary>
        internal static string IikoUserPin
        {
            // Accepts the stored PIN only if every character is a digit. For example, 12a4 fails
            // the check, so an error message is shown and configService.IikoUserPin is returned
            // instead.
            get
            {
                var configService = (ConfigService)DependencyInjectionHelper.GetService<IConfigService>()!;
                var pin = configService.ConfigManager.GetParameter<string>(PluginConfigHelper.PinParamName);
                if (!pin.Value.All(char.IsDigit))
                {
                    PluginContext.Operations.AddErrorMessage(Resources.IncorrectPinInConfigSetDefault, PluginConfigHelper.InstanceName);
                    return configService.IikoUserPin.Value;
                }
                return pin.Value;
            }
        }

        /// <summary>
        /// Возвращает токен доступа к API.
        /// </summary>
        internal static string ApiToken
        {
            // A null parameter or an empty token triggers the error message and the default from
            // configService.ApiToken.
            get
            {
                var configService = (ConfigService)DependencyInjectionHelper.GetService<IConfigService>()!;
                var value = configService.ConfigManager.GetParameter<string>(PluginConfigHelper.ApiTokenName);
                if (value == null || string.IsNullOrEmpty(value.Value))
                {
                    PluginContext.Operations.AddErrorMessage(Resources.IncorrectConfigFile, PluginConfigHelper.InstanceName);
                    return configService.ApiToken.Value;
                }
                return value.Value;
            }
        }

        /// <summary>
        /// Возвращает таймаут запросов.
        /// </summary>
        internal static int RequestsTimeoutFromSec
        {
            // Any integer, including zero or a negative number, is returned as is.
            // CheckModifiedParams separately flags RequestsTimeoutFromSec values of 0 or less.
            get
            {
                var configService = (ConfigService)DependencyInjectionHelper.GetService<IConfigService>()!;
                var value = configService.ConfigManager.GetParameter<int>(PluginConfigHelper.RequestsTimeoutFromSecName);
                if (!int.TryParse(value.Value.ToString(), out _))
                {
                    PluginContext.Operations.AddErrorMessage(Resources.IncorrectConfigFile, PluginConfigHelper.InstanceName);
                    return configService.RequestsTimeoutFromSec.Value;
                }
                return value.Value;
            }
        }

        /// <summary>
        /// Возвращает true для МК, и false для СК.
        /// </summary>
        internal static bool IsMainCashDesk
        {
            // Same parsing as FullLog: a missing parameter gives false, and a value that is not a
            // boolean text throws.
            get
            {
                var configService = (ConfigService)DependencyInjectionHelper.GetService<IConfigService>()!;
                var mainCheck = configService.ConfigManager.GetParameter<ConfigOption>(PluginConfigHelper.IsMainCashDeskName);
                return mainCheck != null && bool.Parse(mainCheck.Value.ToString());
            }
        }

        /// <summary>
        /// Возвращает таймаут запросов отправки номенклатуры.
        /// </summary>
        internal static int SendNomenclatureTimeoutFromMin
        {
            // Same int handling as RequestsTimeoutFromSec, with
            // configService.SendNomenclatureTimeoutFromMin as the fallback.
            get
            {
                var configService = (ConfigService)DependencyInjectionHelper.GetService<IConfigService>()!;
                var value = configService.ConfigManager.GetParameter<int>(PluginConfigHelper.SendNomenclatureTimeoutFromMinName);
                if (!int.TryParse(value.Value.ToString(), out _))
                {
                    PluginContext.Operations.AddErrorMessage(Resources.IncorrectConfigFile, PluginConfigHelper.InstanceName);
                    return configService.SendNomenclatureTimeoutFromMin.Value;
                }
                return value.Value;
            }
        }

        /// <summary>
        /// Возвращает точку доступа взаимодействия с сервисом Bindl.
        /// </summary>
        internal static string Endpoint
        {
            // Same null-or-empty rule as ApiToken, with configService.Endpoint as the fallback.
            get
            {
                var configService = (ConfigService)DependencyInjectionHelper.GetService<IConfigService>()!;
                var value = configService.ConfigManager.GetParameter<string>(PluginConfigHelper.EndpointName);
                if (value == null || string.IsNullOrEmpty(value.Value))
                {
                    PluginContext.Operations.AddErrorMessage(Resources.IncorrectConfigFile, PluginConfigHelper.InstanceName);
                    return configService.Endpoint.Value;
                }
                return value.Value;
            }
        }

        /// <summary>
        /// Возвращает таймаут запросов заказов.
        /// </summary>
        internal static int UpdateOrdersTimeoutFromSec
        {
            // Same int handling as RequestsTimeoutFromSec, with
            // configService.UpdateOrdersTimeoutFromSec as the fallback.
            get
            {
                var configService = (ConfigService)DependencyInjectionHelper.GetService<IConfigService>()!;
                var value = configService.ConfigManager.GetParameter<int>(PluginConfigHelper.UpdateOrdersTimeoutFromSecName);
                if (!int.TryParse(value.Value.ToString(), out _))
                {
                    PluginContext.Operations.AddErrorMessage(Resources.IncorrectConfigFile, PluginConfigHelper.InstanceName);
                    return configService.UpdateOrdersTimeoutFromSec.Value;
                }
                return value.Value;
            }
        }
        
        /// <summary>
        /// Guid.Empty counts as invalid, just like unparsable text. In either case the error
        /// message is shown and configService.BonusPaymentId is returned.
        /// </summary>
        internal static Guid BonusPaymentId
        {
            get
            {
                var configService = (ConfigService)DependencyInjectionHelper.GetService<IConfigService>()!;
                var value = configService.ConfigManager.GetParameter<Guid>(PluginConfigHelper.BonusPaymentIdName);

                if (!Guid.TryParse(value.Value.ToString(), out var id) || id == Guid.Empty)
                {
                    PluginContext.Operations.AddErrorMessage(Resources.IncorrectConfigFile, PluginConfigHelper.InstanceName);
                    return configService.BonusPaymentId.Value;
                }
                return value.Value;
            }
        }
        
        /// <summary>
        /// Same empty-or-unparsable rule as BonusPaymentId, falling back to
        /// configService.ExternalBonusPaymentId.
        /// </summary>
        internal static Guid ExternalBonusPaymentId
        {
            get
            {
                var configService = (ConfigService)DependencyInjectionHelper.GetService<IConfigService>()!;
                var value = configService.ConfigManager.GetParameter<Guid>(PluginConfigHelper.ExternalBonusPaymentIdName);

                if (!Guid.TryParse(value.Value.ToString(), out var id) || id == Guid.Empty)
                {
                    PluginContext.Operations.AddErrorMessage(Resources.IncorrectConfigFile, PluginConfigHelper.InstanceName);
                    return configService.ExternalBonusPaymentId.Value;
                }
                return value.Value;
            }
        }
        
        /// <summary>
        /// Same empty-or-unparsable rule as BonusPaymentId, falling back to
        /// configService.ExternalPaymentId.
        /// </summary>
        internal static Guid ExternalPaymentId
        {
            get
            {
                var configService = (ConfigService)DependencyInjectionHelper.GetService<IConfigService>()!;
                var value = configService.ConfigManager.GetParameter<Guid>(PluginConfigHelper.ExternalPaymentIdName);

                if (!Guid.TryParse(value.Value.ToString(), out var id) || id == Guid.Empty)
                {
                    PluginContext.Operations.AddErrorMessage(Resources.IncorrectConfigFile, PluginConfigHelper.InstanceName);
                    return configService.ExternalPaymentId.Value;
                }
                return value.Value;
            }
        }
        
        /// <summary>
        /// Stricter than the payment ids: the parsed id must also name a discount type that
        /// TryGetDiscountTypeById finds in the front. Otherwise configService.FlexibleDiscountId is
        /// returned.
        /// </summary>
        internal static Guid FlexibleDiscountId
        {
            get
            {
                var configService = (ConfigService)DependencyInjectionHelper.GetService<IConfigService>()!;
                var value = configService.ConfigManager.GetParameter<Guid>(PluginConfigHelper.FlexibleDiscountIdName);

                if (!Guid.TryParse(value.Value.ToString(), out var id) || PluginContext.Operations.TryGetDiscountTypeById(id) is null)
                {
                    PluginContext.Operations.AddErrorMessage(Resources.IncorrectConfigFile, PluginConfigHelper.InstanceName);
                    return configService.FlexibleDiscountId.Value;
                }
                return value.Value;
            }
        }

        /// <summary>
        /// Проверяет ряд параметров на корректность, после изменения настроек плагина.
        /// </summary>
        internal static void CheckModifiedParams()
        {
            // For each recorded change, a PIN change with no obtainable credentials is only
            // logged. The combined check below then runs once per entry; for example, three
            // changed parameters run it three times and can show the error message three times.
            try
            {
                foreach (var item in ModifiedParameters)
                {
                    if (item.Name.Equals(PluginConfigHelper.PinParamName) && PluginContext.Operations.TryGetCredentials() == null)
                        PluginContext.Log.Error("Incorrect authorization data after updating data in configuration settings.");
                    
                    // The conditions short-circuit in order, so later ones are not evaluated once
                    // one fails. Reading Endpoint, ApiToken or FlexibleDiscountId here can itself
                    // show an error message and return a default.
                    if (string.IsNullOrEmpty(Endpoint) ||
                        string.IsNullOrEmpty(ApiToken) ||
                        RequestsTimeoutFromSec <= 0 ||
                        PluginInstance.BindlPayment == null ||
                        PluginInstance.BindlExternalBonusPayment == null ||
                        PluginInstance.BindlLoyaltyPayment == null ||
                        PluginContext.Operations.TryGetDiscountTypeById(PluginSettingsHelper.FlexibleDiscountId) == null)
                    {
                        PluginContext.Operations.AddErrorMessage(Resources.IncorrectConfigFile, PluginConfigHelper.InstanceName);
                        PluginContext.Log.Error("The configuration file is filled incorrectly");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the checks above is logged rather than passed to the caller.
                PluginContext.Log.Error("Error in CheckModifiedParams", ex);
            }
            finally
            {
                // Runs in finally, so the list is emptied even after an exception and the same
                // entries are never checked twice.
                ModifiedParameters.Clear();
            }
        }
    }
}
