/*
 * Base for settings classes: SetProperty stores a value and notifies ConfigurationChangeTracker
 * only when default equality sees a change.
 */
using System.Collections.Generic;

namespace Modding.Utilities;

public abstract class PersistedConfigurationObject
{
    protected void SetProperty<T>(ref T storage, T value)
    {
        if (!EqualityComparer<T>.Default.Equals(storage, value))
        {
            storage = value;
            ConfigurationChangeTracker.NotifyChanged();
        }
    }
}
