/*
 * Wrappers that ServerSync keeps around synced values. LocalBaseValue holds a stored local value,
 * and AssignLocalValue writes either to the live value or to that stored copy depending on whether
 * one exists.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal abstract class OwnConfigEntryBase
{
    public object? LocalBaseValue;
    public bool SynchronizedConfig = true;
    public abstract ConfigEntryBase BaseConfig { get; }
}

[PublicAPI]
internal class SyncedConfigEntry<T>(ConfigEntry<T> sourceConfig) : OwnConfigEntryBase
{
    public readonly ConfigEntry<T> SourceConfig = sourceConfig;

    public override ConfigEntryBase BaseConfig => SourceConfig;

    public T Value { get => SourceConfig.Value; set => SourceConfig.Value = value; }

    public void AssignLocalValue(T value)
    {
        // With no stored local value the change goes straight to the config entry. Otherwise only
        // the stored local value changes and the live value is left as it is.
        if (LocalBaseValue == null)
        {
            Value = value;
        }
        else
        {
            LocalBaseValue = value;
        }
    }
}

[PublicAPI]
internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
    public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default!, int priority = 0) : base(configSync, identifier, typeof(T), priority)
    {
        Value = value;
    }

    public T Value {
        get => (T)BoxedValue!;
        set => BoxedValue = value;
    }

    public void AssignLocalValue(T value)
    {
        // When localIsOwner is false, the live value stays as it is and only LocalBaseValue
        // changes.
        if (localIsOwner)
            Value = value;
        else
            LocalBaseValue = value;
    }
}
