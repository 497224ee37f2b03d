namespace Carbon.Core
{
    /// <summary>
    /// A named boolean setting (section.name) whose Value is the default until it is set.
    /// </summary>
    public class ConfigBoolVar
    {
        public bool Value { get; set; }

        public ConfigBoolVar(string section, string name, string description, bool defaultValue)
        {
            Value = defaultValue;
        }
    }
}
