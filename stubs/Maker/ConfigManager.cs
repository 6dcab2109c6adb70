// Stand-in of the maker's settings library (Get.Component.PluginConfigManager): typed parameters
// kept in a JSON file, a console editor, and change events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Get.Component.PluginConfigManager.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Get.Component.PluginConfigManager
{
    public enum LogLevel
    {
        Debug,
        Info,
        Error
    }

    public interface IBaseParameter
    {
        string Name { get; }
        List<ConfigOption>? SelectionOptions { get; set; }
    }

    /// <summary>A choice of a parameter with selection options; prints as its name.</summary>
    public class ConfigOption
    {
        private readonly string _name;
        private readonly string _value;

        public ConfigOption(string name, string value)
        {
            _name = name;
            _value = value;
        }

        public override string ToString() => _name;

        public override bool Equals(object? obj) => obj is ConfigOption other && other._name == _name;

        public override int GetHashCode() => _name.GetHashCode();
    }

    /// <summary>How the manager stores and edits a parameter whatever its value type.</summary>
    internal interface IStoredParameter
    {
        JToken ToToken();
        bool TryParse(string text, out object? value);
        void Set(object value);
    }

    public class ConfigParameter<T> : IBaseParameter, IStoredParameter
    {
        public string Name { get; }
        public T Value { get; set; }
        public List<ConfigOption>? SelectionOptions { get; set; }

        public ConfigParameter(string name, T defaultValue = default!, List<ConfigOption>? selectionOptions = null)
        {
            Name = name;
            Value = defaultValue;
            SelectionOptions = selectionOptions;
        }

        public static List<ConfigOption> GetDefaultBooleanOptions() => new() { new ConfigOption("True", "0"), new ConfigOption("False", "1") };

        JToken IStoredParameter.ToToken() => Value is ConfigOption option ? new JValue(option.ToString()) : JToken.FromObject(Value!);

        /// <summary>Reads a value from its text; a parameter with options takes only one of their names.</summary>
        bool IStoredParameter.TryParse(string text, out object? value)
        {
            value = null;
            if (typeof(T) == typeof(ConfigOption))
                value = (SelectionOptions ?? GetDefaultBooleanOptions()).FirstOrDefault(o => string.Equals(o.ToString(), text, StringComparison.OrdinalIgnoreCase));
            else if (typeof(T) == typeof(int) && int.TryParse(text, out var number))
                value = number;
            else if (typeof(T) == typeof(Guid) && Guid.TryParse(text, out var id))
                value = id;
            else if (typeof(T) == typeof(string))
                value = text;
            return value != null;
        }

        void IStoredParameter.Set(object value) => Value = (T)value;
    }

    public class ConfigManager
    {
        private readonly string _path;
        private readonly string _instanceName;
        private readonly List<IBaseParameter> _parameters;

        public event EventHandler<(LogLevel level, string message, Exception? exception)>? LogMessage;
        public event EventHandler<ConfigurationSavedEventArgs>? ConfigurationChanged;

        /// <summary>Loads the file, or writes it with the parameters' defaults when there is none.</summary>
        public ConfigManager(string configFilePath, string instanceName, List<IBaseParameter> parameters)
        {
            _path = configFilePath;
            _instanceName = instanceName;
            _parameters = parameters;

            if (!File.Exists(_path))
            {
                SaveParametersToJson();
                return;
            }

            var json = JObject.Parse(File.ReadAllText(_path));
            foreach (var parameter in _parameters)
            {
                var token = json[parameter.Name];
                if (token == null)
                    continue;
                var text = token.Type == JTokenType.String ? (string)token! : token.ToString(Formatting.None);
                if (((IStoredParameter)parameter).TryParse(text, out var value))
                    ((IStoredParameter)parameter).Set(value!);
                else
                    Log(LogLevel.Error, $"Invalid value '{text}' of {parameter.Name} in {_path}; the default is kept.");
            }
            Log(LogLevel.Info, $"Config of {_instanceName} loaded from {_path}.");
        }

        /// <summary>The live parameter of that name and value type, or null.</summary>
        public ConfigParameter<T>? GetParameter<T>(string name) =>
            _parameters.OfType<ConfigParameter<T>>().FirstOrDefault(p => p.Name == name);

        public IEnumerable<T> GetAllParameters<T>() => _parameters.OfType<T>();

        public void SaveParametersToJson()
        {
            var json = new JObject();
            foreach (var parameter in _parameters)
                json[parameter.Name] = ((IStoredParameter)parameter).ToToken();
            File.WriteAllText(_path, json.ToString(Formatting.Indented));
            Log(LogLevel.Info, $"Config of {_instanceName} saved to {_path}.");
        }

        /// <summary>
        /// Console editor: lists the parameters, takes "name=value" lines until an empty one, then
        /// saves and raises ConfigurationChanged with what changed.
        /// </summary>
        public void OpenEditorView(IEnumerable<IBaseParameter> parameters)
        {
            var editable = parameters.ToList();
            Console.WriteLine($"=== {_instanceName}: настройки (name=value, пустая строка - сохранить) ===");
            foreach (var parameter in editable)
            {
                var options = parameter.SelectionOptions == null ? "" : $"  [{string.Join("/", parameter.SelectionOptions)}]";
                Console.WriteLine($"{parameter.Name} = {parameter.GetType().GetProperty("Value")!.GetValue(parameter)}{options}");
            }

            var modified = new List<ModifiedParameter>();
            string? line;
            while (!string.IsNullOrWhiteSpace(line = Console.In.ReadLine()))
            {
                var parts = line.Split('=', 2);
                var parameter = editable.FirstOrDefault(p => p.Name == parts[0].Trim());
                if (parameter == null || parts.Length < 2 || !((IStoredParameter)parameter).TryParse(parts[1].Trim(), out var value))
                {
                    Console.WriteLine($"Не принято: {line}");
                    continue;
                }
                ((IStoredParameter)parameter).Set(value!);
                modified.Add(new ModifiedParameter(parameter.Name, value));
            }

            SaveParametersToJson();
            ConfigurationChanged?.Invoke(this, new ConfigurationSavedEventArgs(modified));
        }

        private void Log(LogLevel level, string message) => LogMessage?.Invoke(this, (level, message, null));
    }
}

namespace Get.Component.PluginConfigManager.Events
{
    public class ModifiedParameter
    {
        public string Name { get; }
        public object? NewValue { get; }

        public ModifiedParameter(string name, object? newValue)
        {
            Name = name;
            NewValue = newValue;
        }

        public override string ToString() => $"{Name} = {NewValue}";
    }

    public class ConfigurationSavedEventArgs : EventArgs
    {
        public List<ModifiedParameter> ModifiedParameters { get; }

        public ConfigurationSavedEventArgs(List<ModifiedParameter> modifiedParameters) => ModifiedParameters = modifiedParameters;
    }
}
