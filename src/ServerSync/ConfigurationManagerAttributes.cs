using JetBrains.Annotations;

namespace ServerSync;

/// <summary>
///     Attribute class that represents how this setting should behave in the config manager GUI.
/// </summary>
internal class ConfigurationManagerAttributes
{
    /// <summary>
    /// False by default, so the setting is editable.
    /// </summary>
    [UsedImplicitly] public bool? ReadOnly = false;
}
