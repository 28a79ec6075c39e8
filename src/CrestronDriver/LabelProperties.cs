/*
 * Publishes each id in Strings.LabelIds as a string property and can push all their current texts
 * at once. Register takes a Strings factory and calls it on every read, so a change of Strings
 * shows up without registering again. NotifyAll uses one given Strings object for every label.
 */
using EvvoNia.HomeManager.Core;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using System;

namespace EvvoNia.HomeManager.CrestronDriver
{
    internal static class LabelProperties
    {
        public static void Register(Action<string, PropertyInstance> addProperty, Func<Strings> strings)
        {
            var metadata = new DriverEntityPropertyMetadata(false, true, false);
            foreach (var labelId in Strings.LabelIds)
            {
                var definition = DriverEntityPropertyDefinition.Create(DriverEntityValueType.String, DriverEntityValueType.Invalid);
                // Each loop pass captures its own labelId, so every property reads its own label.
                addProperty(labelId, new DelegatePropertyInstance(definition, metadata, (instance, _) => new DriverEntityValue(strings().Label(labelId))));
            }
        }


        public static void NotifyAll(Action<string, DriverEntityValue> notify, Strings strings)
        {
            foreach (var labelId in Strings.LabelIds)
            {
                notify(labelId, new DriverEntityValue(strings.Label(labelId)));
            }
        }
    }
}
