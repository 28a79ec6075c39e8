// Stand-in for the Crestron Home driver SDK (no registry serves it): the value, definition and
// metadata types of the entity model, with only the members the driver calls.
using System;
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public enum DriverEntityValueType
    {
        Invalid = 0,
        String = 1,
        Boolean = 2,
        Bool = Boolean,
        Number = 3,
        Decimal = 4,
        Object = 5,
    }

    /// <summary>One typed value: text, a flag, a number, or an object of an entity data type.</summary>
    public sealed class DriverEntityValue
    {
        private readonly object _value;

        public DriverEntityValue(string value) { _value = value; Type = DriverEntityValueType.String; }
        public DriverEntityValue(bool value) { _value = value; Type = DriverEntityValueType.Boolean; }
        public DriverEntityValue(double value) { _value = value; Type = DriverEntityValueType.Number; }
        public DriverEntityValue(long value) { _value = value; Type = DriverEntityValueType.Number; }

        /// <summary>An object whose class carries EntityDataType; the host reads its EntityProperty members.</summary>
        public DriverEntityValue(object dataTypeValue) { _value = dataTypeValue; Type = DriverEntityValueType.Object; }

        public DriverEntityValueType Type { get; private set; }

        /// <summary>The value as T; any other type throws InvalidCastException.</summary>
        public T GetValue<T>()
        {
            if (_value is T value) return value;
            throw new InvalidCastException("O valor é " + (_value == null ? "nulo" : _value.GetType().Name) + ", não " + typeof(T).Name);
        }

        public object Raw { get { return _value; } }

        public override string ToString() { return Convert.ToString(_value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty; }
    }

    public sealed class DriverEntityLocalizedString
    {
        public DriverEntityLocalizedString(string text) : this(text, text) { }

        public DriverEntityLocalizedString(string english, string localized)
        {
            English = english;
            Localized = localized;
        }

        public string English { get; private set; }
        public string Localized { get; private set; }
    }

    public sealed class DriverEntityValueRange
    {
        public DriverEntityValueRange(double min, double max, double step)
        {
            Min = min;
            Max = max;
            Step = step;
        }

        public double Min { get; private set; }
        public double Max { get; private set; }
        public double Step { get; private set; }
    }

    public sealed class DriverEntityAvailableValue
    {
        public DriverEntityAvailableValue(string value, DriverEntityLocalizedString text)
        {
            Value = value;
            Text = text;
        }

        public string Value { get; private set; }
        public DriverEntityLocalizedString Text { get; private set; }
    }

    /// <summary>A value type with its element type, range, units and the values offered.</summary>
    public class DriverEntityTypeDefinition
    {
        public DriverEntityTypeDefinition(DriverEntityValueType type, DriverEntityValueType elementType)
            : this(type, elementType, null, null, null, null, null) { }

        public DriverEntityTypeDefinition(DriverEntityValueType type, DriverEntityValueType elementType, string dataTypeId,
            DriverEntityValueRange range, string units, DriverEntityAvailableValue[] availableValues, object defaultValue)
        {
            Type = type;
            ElementType = elementType;
            DataTypeId = dataTypeId;
            Range = range;
            Units = units;
            AvailableValues = availableValues ?? new DriverEntityAvailableValue[0];
            DefaultValue = defaultValue;
        }

        public DriverEntityValueType Type { get; private set; }
        public DriverEntityValueType ElementType { get; private set; }
        public string DataTypeId { get; private set; }
        public DriverEntityValueRange Range { get; private set; }
        public string Units { get; private set; }
        public DriverEntityAvailableValue[] AvailableValues { get; private set; }
        public object DefaultValue { get; private set; }
    }

    public sealed class DriverEntityPropertyDefinition : DriverEntityTypeDefinition
    {
        private DriverEntityPropertyDefinition(DriverEntityValueType type, DriverEntityValueType elementType, string dataTypeId,
            DriverEntityLocalizedString friendlyName, DriverEntityValueRange range, string units, DriverEntityAvailableValue[] availableValues)
            : base(type, elementType, dataTypeId, range, units, availableValues, null)
        {
            FriendlyName = friendlyName;
        }

        public DriverEntityLocalizedString FriendlyName { get; private set; }

        public static DriverEntityPropertyDefinition Create(DriverEntityValueType type, DriverEntityValueType elementType)
        {
            return new DriverEntityPropertyDefinition(type, elementType, null, null, null, null, null);
        }

        public static DriverEntityPropertyDefinition Create(DriverEntityValueType type, DriverEntityValueType elementType, string dataTypeId,
            DriverEntityLocalizedString friendlyName, DriverEntityValueRange range, string units, DriverEntityAvailableValue[] availableValues,
            object defaultValue, object minimumLength, object maximumLength)
        {
            return new DriverEntityPropertyDefinition(type, elementType, dataTypeId, friendlyName, range, units, availableValues);
        }
    }

    public sealed class DriverEntityPropertyMetadata
    {
        public DriverEntityPropertyMetadata(bool isConfiguration, bool extensionUiProperty, bool isSensitive)
        {
            IsConfiguration = isConfiguration;
            ExtensionUiProperty = extensionUiProperty;
            IsSensitive = isSensitive;
        }

        public bool IsConfiguration { get; private set; }
        public bool ExtensionUiProperty { get; private set; }
        public bool IsSensitive { get; private set; }
    }

    public sealed class DriverEntityParameterDefinition
    {
        public DriverEntityParameterDefinition(DriverEntityLocalizedString friendlyName, DriverEntityLocalizedString description, DriverEntityTypeDefinition type)
        {
            FriendlyName = friendlyName;
            Description = description;
            Type = type;
        }

        public DriverEntityLocalizedString FriendlyName { get; private set; }
        public DriverEntityLocalizedString Description { get; private set; }
        public DriverEntityTypeDefinition Type { get; private set; }
    }

    public sealed class DriverEntityCommandDefinition
    {
        public DriverEntityCommandDefinition(IDictionary<string, DriverEntityParameterDefinition> parameters, DriverEntityTypeDefinition result,
            DriverEntityLocalizedString description, DriverEntityLocalizedString friendlyName)
        {
            Parameters = parameters ?? new Dictionary<string, DriverEntityParameterDefinition>();
            Result = result;
            Description = description;
            FriendlyName = friendlyName;
        }

        public IDictionary<string, DriverEntityParameterDefinition> Parameters { get; private set; }
        public DriverEntityTypeDefinition Result { get; private set; }
        public DriverEntityLocalizedString Description { get; private set; }
        public DriverEntityLocalizedString FriendlyName { get; private set; }
    }

    public sealed class DriverEntityCommandMetadata
    {
        public DriverEntityCommandMetadata(bool programmable, bool hidden)
        {
            Programmable = programmable;
            Hidden = hidden;
        }

        public bool Programmable { get; private set; }
        public bool Hidden { get; private set; }
    }

    /// <summary>A command's outcome: success, or the error text.</summary>
    public sealed class DriverEntityCommandResult
    {
        public DriverEntityCommandResult() { }
        public DriverEntityCommandResult(string error) { Error = error; }

        public string Error { get; private set; }
        public bool Success { get { return Error == null; } }
    }

    public sealed class DriverEntityEventDefinition
    {
        public DriverEntityEventDefinition(IDictionary<string, DriverEntityPropertyDefinition> payload, DriverEntityLocalizedString friendlyName)
        {
            Payload = payload;
            FriendlyName = friendlyName;
        }

        public IDictionary<string, DriverEntityPropertyDefinition> Payload { get; private set; }
        public DriverEntityLocalizedString FriendlyName { get; private set; }
    }

    public sealed class DriverEntityEventMetadata
    {
        public DriverEntityEventMetadata(bool programmable, DriverEntityLocalizedString description)
        {
            Programmable = programmable;
            Description = description;
        }

        public bool Programmable { get; private set; }
        public DriverEntityLocalizedString Description { get; private set; }
    }
}
