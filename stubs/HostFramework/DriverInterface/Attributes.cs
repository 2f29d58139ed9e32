// Stand-in for the host framework's driver interface (DataIO.Viper.DriverInterface.Driver): the
// attributes that mark driver and operation properties as settings for the host.
using System;

namespace DataIO.Viper.DriverInterface.Driver
{
    /// <summary>
    /// Marks a property as a setting of the driver.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(ConfigurationAccess access)
        {
            Access = access;
        }

        public ConfigurableAttribute(string name, ConfigurationAccess access, string description)
            : this(access)
        {
            Name = name;
            Description = description;
        }

        public ConfigurableAttribute(string name, ConfigurationAccess access, string description, string category)
            : this(name, access, description)
        {
            Category = category;
        }

        public ConfigurableAttribute(string name, ConfigurationAccess access, string description, ConfigurationPresentation presentation)
            : this(name, access, description)
        {
            Presentation = presentation;
        }

        /// <summary>
        /// The label the host shows; the settings path of dependent settings.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Who may change the setting.
        /// </summary>
        public ConfigurationAccess Access { get; }

        public string Description { get; }

        public string Category { get; }

        public ConfigurationPresentation Presentation { get; }
    }

    /// <summary>
    /// Marks a property as a security setting, placed in a group ("a/b/c") of the settings tree.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class SecurityConfigurableAttribute : ConfigurableAttribute
    {
        public SecurityConfigurableAttribute(string name, ConfigurationAccess access, string description)
            : base(name, access, description)
        {
        }

        public SecurityConfigurableAttribute(string name, ConfigurationAccess access, string description, ConfigurationPresentation presentation)
            : base(name, access, description, presentation)
        {
        }

        public string Group { get; set; }
    }

    /// <summary>
    /// Shows a setting only while the setting at DependsOn compares with Value as Condition says.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class DependentConfigurableAttribute : Attribute
    {
        public DependentConfigurableAttribute(string dependsOn, Condition condition, object value)
        {
            DependsOn = dependsOn;
            Condition = condition;
            Value = value;
        }

        public string DependsOn { get; }

        public Condition Condition { get; }

        public object Value { get; }
    }

    /// <summary>
    /// Describes a job process value the host offers for selection.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ProcessAttributesAttribute : Attribute
    {
        public ProcessAttributesAttribute(string label, string description, Type valueType)
        {
            Label = label;
            Description = description;
            ValueType = valueType;
        }

        public string Label { get; }

        public string Description { get; }

        public Type ValueType { get; }
    }
}
