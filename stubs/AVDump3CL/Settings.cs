// Stand-in for AVDump3 (AVDump3Lib's settings types and AVDump3UI's AVD3UISettings): only the members that AVD3BradaTorModule calls.
using AVDump3Lib.Settings.Core.Exceptions;
using AVDump3Lib.Settings.TypeConversion;
using AVDump3Lib.Settings.TypeConversion.Core;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;

namespace AVDump3Lib.Settings.Core
{
    public interface ISettingGroup
    {
        string Name { get; }
    }

    public interface ISettingProperty
    {
        ISettingGroup Group { get; }
        string Name { get; }
        Type ValueType { get; }
        object? DefaultValue { get; }
        object? ToObject(string value);
    }

    public interface ISettingStore
    {
        object? GetPropertyValue(ISettingGroup group, string name);
    }

    public class SettingGroup : ISettingGroup
    {
        public string Name { get; }

        public SettingGroup(string name) => Name = name;
    }

    public class SettingProperty : ISettingProperty
    {
        private readonly ToObjectDelegate toObject;

        public ISettingGroup Group { get; }
        public string Name { get; }
        public Type ValueType { get; }
        public object? DefaultValue { get; }

        public SettingProperty(ISettingGroup group, string name, Type valueType, object? defaultValue, ToObjectDelegate toObject)
        {
            Group = group;
            Name = name;
            ValueType = valueType;
            DefaultValue = defaultValue;
            this.toObject = toObject;
        }

        public object? ToObject(string value) => toObject(this, value);
    }

    public class SettingStore : ISettingStore
    {
        private readonly Dictionary<ISettingProperty, object?> values = new();

        public IReadOnlyList<ISettingProperty> Properties { get; }

        public SettingStore(IReadOnlyList<ISettingProperty> properties) => Properties = properties;

        public void SetPropertyValue(ISettingProperty property, object? value) => values[property] = value;

        public object? GetPropertyValue(ISettingGroup group, string name)
        {
            var property = Properties.Single(p => p.Group == group && p.Name == name);
            return values.TryGetValue(property, out var value) ? value : property.DefaultValue;
        }
    }

    public abstract class SettingFacade
    {
        protected static readonly ImmutableArray<string> None = ImmutableArray<string>.Empty;

        private readonly ISettingGroup group;
        private readonly ISettingStore store;

        protected SettingFacade(ISettingGroup group, ISettingStore store)
        {
            this.group = group;
            this.store = store;
        }

        protected object? GetValue(string name) => store.GetPropertyValue(group, name);

        protected object GetRequiredValue(string name) => GetValue(name) ?? throw new SettingValueRequiredException(group.Name + "." + name);

        protected static ISettingProperty From<T>(ISettingGroup group, string name, ImmutableArray<string> alternativeNames, object userValueType, T defaultValue)
            => From(group, name, alternativeNames, userValueType, defaultValue, DefaultConversion.ToObject, DefaultConversion.ToString);

        protected static ISettingProperty From<T>(ISettingGroup group, string name, ImmutableArray<string> alternativeNames, object userValueType, T defaultValue, ToObjectDelegate toObject, ToStringDelegate toString)
            => new SettingProperty(group, name, typeof(T), defaultValue, toObject);
    }
}

namespace AVDump3Lib.Settings.Core.Exceptions
{
    public class SettingValueRequiredException : Exception
    {
        public SettingValueRequiredException(string settingName) : base("Setting " + settingName + " requires a value") { }
    }
}

namespace AVDump3Lib.Settings.TypeConversion.Core
{
    using AVDump3Lib.Settings.Core;

    public delegate object? ToObjectDelegate(ISettingProperty property, string value);
    public delegate string? ToStringDelegate(ISettingProperty property, object? value);
}

namespace AVDump3Lib.Settings.TypeConversion
{
    using AVDump3Lib.Settings.Core;

    public static class DefaultConversion
    {
        public static object? ToObject(ISettingProperty property, string value) => Convert.ChangeType(value, property.ValueType, CultureInfo.InvariantCulture);

        public static string? ToString(ISettingProperty property, object? value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}

namespace AVDump3UI
{
    public static class AVD3UISettings
    {
        public static object UnspecifiedType { get; } = new();
        public static object PasswordType { get; } = new();
    }
}
