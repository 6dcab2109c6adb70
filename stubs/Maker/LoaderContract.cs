// Stand-in of the maker's plugin loader contract (Get.Front.BindlPlugin.*): the types the loader and
// a plugin instance share. The loader itself is played by stubs/PosHost.
using System;
using System.Collections.Generic;
using Get.Front.BindlPlugin.Dtos;
using Get.Front.BindlPlugin.EventArguments;

namespace Get.Front.BindlPlugin.Abstractions
{
    /// <summary>The MEF contract under which the loader finds a plugin instance.</summary>
    public interface IPluginInstance : IDisposable
    {
        string Name { get; }
        string InstancePath { get; }
        string Version { get; }
        string FullName { get; }
        bool IsInitialized { get; }
        bool IsStoped { get; }

        event EventHandler<bool> OnRequestRebootFromInstance;
        event EventHandler<InstanceConfigurations> OnConfigChangedFromInstance;
        event EventHandler<ConfigInstanceEventArgs> OnNeedConfigInstance;

        void Init();
        void Execute();
        void BeforeReboot(string sender);
        void UpdateConfig(InstanceConfigurations newConfig);
    }
}

namespace Get.Front.BindlPlugin.Dtos
{
    /// <summary>Settings the loader hands to an instance, keyed by parameter name.</summary>
    public class InstanceConfigurations
    {
        public Dictionary<string, object>? Main { get; set; }
    }
}

namespace Get.Front.BindlPlugin.EventArguments
{
    /// <summary>Filled by the loader when an instance asks for its settings.</summary>
    public class ConfigInstanceEventArgs : EventArgs
    {
        public InstanceConfigurations? Config { get; set; }
    }
}

namespace Get.Front.BindlPlugin.Helpers
{
    public static class SettingsHelper
    {
        /// <summary>Name of the loaded plugin; set by the loader before the instance starts.</summary>
        public static string PluginName { get; set; } = "Bindl";
    }
}
