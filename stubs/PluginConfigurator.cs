// Small working replacement for the PluginConfigurator mod (PluginConfig.API): a configurator with a
// root panel, panels, headers, spacers, buttons and value fields. A field loads its saved value when
// it is created, and saves and fires postValueChangeEvent when its value changes. Values are kept as
// "guid=value" lines in BepInEx's config folder, one file for each configurator. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PluginConfig.API
{
    public class PluginConfigurator
    {
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        public string displayName { get; set; }
        public string guid { get; }
        public ConfigPanel rootPanel { get; }
        public string SavePath => Path.Combine(BepInEx.Paths.ConfigPath, "PluginConfigurator", guid + ".config");

        private PluginConfigurator(string displayName, string guid)
        {
            this.displayName = displayName;
            this.guid = guid;
            if (File.Exists(SavePath))
                foreach (string line in File.ReadAllLines(SavePath))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) _saved[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            rootPanel = new ConfigPanel(this);
        }

        public static PluginConfigurator Create(string displayName, string guid) => new PluginConfigurator(displayName, guid);

        internal bool TryLoad(string key, out string text) => _saved.TryGetValue(key, out text);
        internal void Store(string key, string text)
        {
            _saved[key] = text;
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
            File.WriteAllLines(SavePath, _saved.Select(p => p.Key + "=" + p.Value));
        }
    }

    public abstract class ConfigField
    {
        public string displayName { get; set; }
        public string guid { get; }
        public ConfigPanel parentPanel { get; }
        /// <summary>
        /// interactable and hidden are only stored in this stub, since nothing is drawn; in
        /// PluginConfigurator they grey out or hide the field in the mod's options menu.
        /// </summary>
        public bool interactable { get; set; } = true;
        public bool hidden { get; set; }
        protected ConfigField(ConfigPanel parentPanel, string displayName, string guid)
        {
            this.parentPanel = parentPanel;
            this.displayName = displayName;
            this.guid = guid;
            parentPanel?.Fields.Add(this);
        }
        internal PluginConfigurator Root => parentPanel?.Configurator;
    }

    public class ConfigPanel : ConfigField
    {
        internal readonly List<ConfigField> Fields = new List<ConfigField>();
        internal PluginConfigurator Configurator { get; }
        internal ConfigPanel(PluginConfigurator configurator) : base(null, configurator.displayName, "") { Configurator = configurator; }
        public ConfigPanel(ConfigPanel parentPanel, string displayName, string guid) : base(parentPanel, displayName, guid) { Configurator = parentPanel.Configurator; }
        public IReadOnlyList<ConfigField> fields => Fields;
    }
}

namespace PluginConfig.API.Decorators
{
    public class ConfigHeader : ConfigField
    {
        public string text { get; set; }
        public int textSize { get; set; }
        public UnityEngine.Color textColor { get; set; } = UnityEngine.Color.white;
        public ConfigHeader(ConfigPanel parentPanel, string text, int textSize = 24) : base(parentPanel, text, "") { this.text = text; this.textSize = textSize; }
    }

    public class ConfigSpace : ConfigField
    {
        public float space { get; set; }
        public ConfigSpace(ConfigPanel parentPanel, float space) : base(parentPanel, "", "") { this.space = space; }
    }
}

namespace PluginConfig.API.Functionals
{
    public class ButtonField : ConfigField
    {
        public delegate void OnClick();
        public event OnClick onClick;
        public string text { get => displayName; set => displayName = value; }
        public ButtonField(ConfigPanel parentPanel, string text, string guid) : base(parentPanel, text, guid) { }
        /// <summary>What a click in the menu does.</summary>
        public void Click() => onClick?.Invoke();
    }
}

namespace PluginConfig.API.Fields
{
    /// <summary>A saved value of type T; the text form is what is written to the file.</summary>
    public abstract class ValueField<T> : ConfigField
    {
        private T _value;
        public T defaultValue { get; set; }
        protected ValueField(ConfigPanel parentPanel, string displayName, string guid, T defaultValue) : base(parentPanel, displayName, guid)
        {
            this.defaultValue = defaultValue;
            _value = Root != null && Root.TryLoad(guid, out string text) && TryParse(text, out T saved) ? Clamp(saved) : defaultValue;
        }
        protected abstract bool TryParse(string text, out T value);
        protected virtual string Format(T value) => Convert.ToString(value, CultureInfo.InvariantCulture);
        protected virtual T Clamp(T value) => value;
        protected abstract void Fire(T value);
        public T value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                Root?.Store(guid, Format(value));
                Fire(value);
            }
        }
    }

    public class BoolField : ValueField<bool>
    {
        public delegate void PostBoolValueChangeEvent(bool value);
        public event PostBoolValueChangeEvent postValueChangeEvent;
        public BoolField(ConfigPanel parentPanel, string displayName, string guid, bool defaultValue) : base(parentPanel, displayName, guid, defaultValue) { }
        protected override bool TryParse(string text, out bool value) => bool.TryParse(text, out value);
        protected override void Fire(bool value) => postValueChangeEvent?.Invoke(value);
    }

    public class IntField : ValueField<int>
    {
        public delegate void PostIntValueChangeEvent(int value);
        public event PostIntValueChangeEvent postValueChangeEvent;
        public int minimumValue { get; } = int.MinValue;
        public int maximumValue { get; } = int.MaxValue;
        public IntField(ConfigPanel parentPanel, string displayName, string guid, int defaultValue) : base(parentPanel, displayName, guid, defaultValue) { }
        public IntField(ConfigPanel parentPanel, string displayName, string guid, int defaultValue, int minimumValue, int maximumValue)
            : base(parentPanel, displayName, guid, defaultValue) { this.minimumValue = minimumValue; this.maximumValue = maximumValue; value = Clamp(value); }
        protected override bool TryParse(string text, out int value) => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        protected override int Clamp(int v) => Math.Min(Math.Max(v, minimumValue), maximumValue);
        protected override void Fire(int value) => postValueChangeEvent?.Invoke(value);
    }

    public class FloatField : ValueField<float>
    {
        public delegate void PostFloatValueChangeEvent(float value);
        public event PostFloatValueChangeEvent postValueChangeEvent;
        public float minimumValue { get; } = float.MinValue;
        public float maximumValue { get; } = float.MaxValue;
        public FloatField(ConfigPanel parentPanel, string displayName, string guid, float defaultValue) : base(parentPanel, displayName, guid, defaultValue) { }
        public FloatField(ConfigPanel parentPanel, string displayName, string guid, float defaultValue, float minimumValue, float maximumValue)
            : base(parentPanel, displayName, guid, defaultValue) { this.minimumValue = minimumValue; this.maximumValue = maximumValue; value = Clamp(value); }
        protected override bool TryParse(string text, out float value) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        protected override float Clamp(float v) => Math.Min(Math.Max(v, minimumValue), maximumValue);
        protected override void Fire(float value) => postValueChangeEvent?.Invoke(value);
    }

    public class FloatSliderField : ValueField<float>
    {
        public delegate void PostValueChangeEvent(float value, Tuple<float, float> bounds);
        public event PostValueChangeEvent postValueChangeEvent;
        public Tuple<float, float> bounds { get; }
        public int roundDecimalPoints { get; }
        public FloatSliderField(ConfigPanel parentPanel, string displayName, string guid, Tuple<float, float> bounds, float defaultValue, int roundDecimalPoints = 1)
            : base(parentPanel, displayName, guid, defaultValue) { this.bounds = bounds; this.roundDecimalPoints = roundDecimalPoints; value = Clamp(value); }
        protected override bool TryParse(string text, out float value) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        protected override float Clamp(float v) => bounds == null ? v : (float)Math.Round(Math.Min(Math.Max(v, bounds.Item1), bounds.Item2), roundDecimalPoints);
        protected override void Fire(float value) => postValueChangeEvent?.Invoke(value, bounds);
    }

    public class EnumField<T> : ValueField<T> where T : struct, Enum
    {
        private readonly Dictionary<T, string> _names = new Dictionary<T, string>();
        public delegate void PostEnumValueChangeEvent(T value);
        public event PostEnumValueChangeEvent postValueChangeEvent;
        public EnumField(ConfigPanel parentPanel, string displayName, string guid, T defaultValue) : base(parentPanel, displayName, guid, defaultValue) { }
        public void SetEnumDisplayName(T key, string name) => _names[key] = name;
        public string GetEnumDisplayName(T key) => _names.TryGetValue(key, out string n) ? n : key.ToString();
        protected override bool TryParse(string text, out T value) => Enum.TryParse(text, out value) && Enum.IsDefined(typeof(T), value);
        protected override string Format(T value) => value.ToString();
        protected override void Fire(T value) => postValueChangeEvent?.Invoke(value);
    }
}
