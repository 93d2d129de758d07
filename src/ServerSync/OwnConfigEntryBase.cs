/*
 * Abstract base that ties a BepInEx config entry to a local value and a sync flag.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync;

[PublicAPI]
internal abstract class OwnConfigEntryBase
{
    public object LocalBaseValue;
    public bool SynchronizedConfig = true;

    public abstract ConfigEntryBase BaseConfig { get; }
}
