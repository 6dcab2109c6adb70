// Stand-in of the maker's plugin loader: loads the plugin into its own AssemblyLoadContext (the host
// and loader contracts stay shared), finds the MEF export of IPluginInstance, answers
// OnNeedConfigInstance, calls Init and Execute, and handles config pushes, reboot and unload.
using System.ComponentModel.Composition.Hosting;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using Get.Component.PluginConfigManager;
using Get.Front.BindlPlugin.Abstractions;
using Get.Front.BindlPlugin.Dtos;

namespace PosHost;

public class Loader
{
    private readonly string _pluginPath;

    /// <summary>What OnNeedConfigInstance answers: the values pushed so far, or none.</summary>
    public InstanceConfigurations Config { get; } = new();

    public IPluginInstance? Instance { get; private set; }

    public Loader(string pluginPath) => _pluginPath = Path.GetFullPath(pluginPath);

    public static string DefaultPluginPath => typeof(Loader).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "PluginPath").Value!;

    public IPluginInstance Load()
    {
        var assembly = new PluginLoadContext(_pluginPath).LoadFromAssemblyPath(_pluginPath);
        var container = new CompositionContainer(new AssemblyCatalog(assembly));
        var instance = container.GetExportedValue<IPluginInstance>()!;
        instance.OnNeedConfigInstance += (_, e) => e.Config = Config.Main == null ? null : Config;
        Instance = instance;
        instance.Init();
        instance.Execute();
        return instance;
    }

    public void Reboot()
    {
        Instance!.BeforeReboot(nameof(PosHost));
        Instance.Dispose();
        Load();
    }

    /// <summary>Sends typed values to the running instance and keeps them for the next load.</summary>
    public void PushConfig(string json)
    {
        var values = ParseConfig(json);
        Config.Main ??= new Dictionary<string, object>();
        foreach (var pair in values)
            Config.Main[pair.Key] = pair.Value;
        Instance!.UpdateConfig(new InstanceConfigurations { Main = values });
    }

    /// <summary>A JSON integer is an int, true/false a ConfigOption, a GUID string a Guid, other text a string.</summary>
    public static Dictionary<string, object> ParseConfig(string json)
    {
        var values = new Dictionary<string, object>();
        foreach (var property in JsonDocument.Parse(json).RootElement.EnumerateObject())
        {
            var value = property.Value;
            values[property.Name] = value.ValueKind switch
            {
                JsonValueKind.Number => value.GetInt32(),
                JsonValueKind.True or JsonValueKind.False => ConfigParameter<ConfigOption>.GetDefaultBooleanOptions()[value.GetBoolean() ? 0 : 1],
                JsonValueKind.String when Guid.TryParse(value.GetString(), out var id) => id,
                JsonValueKind.String => value.GetString()!,
                _ => throw new FormatException($"Unsupported value of {property.Name}: {value}")
            };
        }
        return values;
    }

    private class PluginLoadContext : AssemblyLoadContext
    {
        private static readonly string[] Shared = { "FrontApi", "Maker", "System.ComponentModel.Composition" };
        private readonly AssemblyDependencyResolver _resolver;

        public PluginLoadContext(string pluginPath) => _resolver = new AssemblyDependencyResolver(pluginPath);

        protected override Assembly? Load(AssemblyName assemblyName)
        {
            if (Shared.Contains(assemblyName.Name))
                return null;
            var path = _resolver.ResolveAssemblyToPath(assemblyName);
            return path == null ? null : LoadFromAssemblyPath(path);
        }
    }
}
