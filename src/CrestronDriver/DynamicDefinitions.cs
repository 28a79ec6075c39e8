/*
 * Builds entity-model properties, commands and events at runtime from delegates. Every property
 * reads its value on each request through a getter that receives the owning instance, and null
 * strings are reported as empty. Commands take either no parameter or a single one named "value".
 * That value is read with ConfigValues.ReadString and handed to the action. The result callback
 * runs only after the action returns.
 */
using EvvoNia.HomeManager.Core;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvvoNia.HomeManager.CrestronDriver
{
    internal static class DynamicDefinitions
    {
        /// <summary>
        /// One shared instance is passed to every property built here, so changing it changes them
        /// all.
        /// </summary>
        public static readonly DriverEntityPropertyMetadata UiMetadata = new DriverEntityPropertyMetadata(false, true, false);


        public static PropertyInstance Selector(string name, IEnumerable<KeyValuePair<string, string>> options, Func<object, string> getter)
        {
            // Each option key becomes the stored value, and the option's text is passed twice to
            // the localized string.
            var values = options.Select(o => new DriverEntityAvailableValue(o.Key, new DriverEntityLocalizedString(o.Value, o.Value))).ToArray();
            // The getter runs on every read, and a null result is sent as an empty string rather
            // than null.
            return new DelegatePropertyInstance(DriverEntityPropertyDefinition.Create(DriverEntityValueType.String, DriverEntityValueType.Invalid, null, new DriverEntityLocalizedString(name), null, null, values, null, null, null), UiMetadata, (instance, _) => new DriverEntityValue(getter(instance) ?? string.Empty));
        }


        public static PropertyInstance Number(string name, double min, double max, double step, string units, Func<object, double> getter)
        {
            // The range only describes the allowed values: the getter's result is passed through
            // without clamping to min, max or step.
            return new DelegatePropertyInstance(DriverEntityPropertyDefinition.Create(DriverEntityValueType.Number, DriverEntityValueType.Invalid, null, new DriverEntityLocalizedString(name), new DriverEntityValueRange(min, max, step), units, null, null, null, null), UiMetadata, (instance, _) => new DriverEntityValue(getter(instance)));
        }


        /// <summary>
        /// Unlike Selector, this property has no friendly name and no list of allowed values.
        /// </summary>
        public static PropertyInstance Text(Func<object, string> getter)
        {
            return new DelegatePropertyInstance(DriverEntityPropertyDefinition.Create(DriverEntityValueType.String, DriverEntityValueType.Invalid), UiMetadata, (instance, _) => new DriverEntityValue(getter(instance) ?? string.Empty));
        }


        public static PropertyInstance Flag(Func<object, bool> getter)
        {
            return new DelegatePropertyInstance(DriverEntityPropertyDefinition.Create(DriverEntityValueType.Bool, DriverEntityValueType.Invalid), UiMetadata, (instance, _) => new DriverEntityValue(getter(instance)));
        }


        public static CommandInstance Command(string id, string friendlyName, bool programmable, Action action)
        {
            var definition = new DriverEntityCommandDefinition(new Dictionary<string, DriverEntityParameterDefinition>(), null, null, new DriverEntityLocalizedString(friendlyName));
            // The empty array declares no parameter names, matching the empty parameter dictionary
            // above.
            return new DelegateCommandInstance(id, definition, new DriverEntityCommandMetadata(programmable, false), (commandId, instance, args, typeLookup, callback) => { action(); callback(new DriverEntityCommandResult()); }, new string[0]);
        }


        public static CommandInstance ChoiceCommand(string id, string friendlyName, string parameterName, IEnumerable<KeyValuePair<string, string>> options, Action<string> action)
        {
            var values = options.Select(o => new DriverEntityAvailableValue(o.Key, new DriverEntityLocalizedString(o.Value, o.Value))).ToArray();
            var valueType = new DriverEntityTypeDefinition(DriverEntityValueType.String, DriverEntityValueType.Invalid, null, null, null, values, null);
            var parameters = new Dictionary<string, DriverEntityParameterDefinition>
            {
                ["value"] = new DriverEntityParameterDefinition(new DriverEntityLocalizedString(parameterName), null, valueType)
            };
            var definition = new DriverEntityCommandDefinition(parameters, null, null, new DriverEntityLocalizedString(friendlyName));
            // Choice commands are always created as programmable, while Setter passes false for
            // the same flag.
            return new DelegateCommandInstance(id, definition, new DriverEntityCommandMetadata(true, false), (commandId, instance, args, typeLookup, callback) =>
            {
                string value = null;
                // If args is null or has no "value" entry, the action still runs and receives
                // null. The key must match the name declared in the parameter list.
                if (args != null && args.TryGetValue("value", out var entityValue)) value = ConfigValues.ReadString(entityValue);
                action(value);
                callback(new DriverEntityCommandResult());
            }, new[] { "value" });
        }


        /// <summary>
        /// Accepts any string rather than a fixed list, and uses the id as its friendly name too.
        /// </summary>
        public static CommandInstance Setter(string id, Action<string> action)
        {
            var parameters = new Dictionary<string, DriverEntityParameterDefinition>
            {
                ["value"] = new DriverEntityParameterDefinition(new DriverEntityLocalizedString("value"), null, new DriverEntityTypeDefinition(DriverEntityValueType.String, DriverEntityValueType.Invalid))
            };
            var definition = new DriverEntityCommandDefinition(parameters, null, null, new DriverEntityLocalizedString(id));
            return new DelegateCommandInstance(id, definition, new DriverEntityCommandMetadata(false, false), (commandId, instance, args, typeLookup, callback) =>
            {
                string value = null;
                if (args != null && args.TryGetValue("value", out var entityValue)) value = ConfigValues.ReadString(entityValue);
                action(value);
                callback(new DriverEntityCommandResult());
            }, new[] { "value" });
        }


        public static ManuallyRaisedEventInstance Event(string id, string friendlyName)
        {
            // The event carries no properties, so raising it signals only that it happened.
            return new ManuallyRaisedEventInstance(id, new DriverEntityEventDefinition(new Dictionary<string, DriverEntityPropertyDefinition>(), new DriverEntityLocalizedString(friendlyName)), new DriverEntityEventMetadata(true, null));
        }
    }
}
