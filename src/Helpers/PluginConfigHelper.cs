/*
 * Holds the plugin's configuration keys and derived locations. InstanceName comes from
 * SettingsHelper.PluginName, and ConfigName and ConfigPath are built from it, so the config file's
 * name follows the plugin name. The *Name properties are the parameter keys that
 * PluginSettingsHelper passes to ConfigManager.GetParameter. If one of those strings is renamed, a
 * value saved under the old key is no longer found and the default is used.
 */
using System;
using System.IO;
using System.Reflection;
using Get.Front.BindlPlugin.Helpers;
using Resto.Front.Api;

namespace PluginInstance.Helpers
{
    /// <summary>
    /// Помощник для работы с конфигурацией плагина.
    /// </summary>
    internal class PluginConfigHelper
    {
        internal static string InstanceName
        {
            get { return SettingsHelper.PluginName; }
        }

        internal static string InstancePath
        {
            // Directory containing the running plugin assembly.
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        internal static string Version
        {
            // Version read from the executing assembly's metadata.
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        internal static string DefaultPin
        {
            get { return "111"; }
        }

        internal static string PinParamName
        {
            get { return "Pin"; }
        }

        internal static string FullLogParamName
        {
            get { return "FullLog"; }
        }

        internal static string ConfigName
        {
            get { return InstanceName + ".Config"; }
        }

        internal static string ConfigPath
        {
            // For a plugin named X, ConfigName is X.Config and the file is X.Config.json inside
            // the front's configs directory returned by GetConfigsDirectoryPath.
            get { return Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), ConfigName + ".json"); }
        }
        
        public static string ApiTokenName => "ApiToken";

        public static string RequestsTimeoutFromSecName => "RequestsTimeout";

        public static string IsMainCashDeskName => "IsMainCashDesk";

        public static string SendNomenclatureTimeoutFromMinName => "SendNomenclatureTimeout";

        public static string EndpointName => "Endpoint";

        public static string UpdateOrdersTimeoutFromSecName => "UpdateOrdersTimeout";
        
        public static string BonusPaymentIdName => "BonusPaymentId";
        
        public static string ExternalPaymentIdName => "ExternalPaymentId";
        
        public static string ExternalBonusPaymentIdName => "ExternalBonusPaymentId";
        
        public static string FlexibleDiscountIdName => "FlexibleDiscountId";
        
        public static string DefaultEndpoint => "https://apidev.bindl.ru/public/";
        
        internal static string TestApiToken => "<test-api-token>";
    }
}
