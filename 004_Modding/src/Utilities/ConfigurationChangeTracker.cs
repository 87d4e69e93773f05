/*
 * Raises Changed when configuration changes, and folds every change made inside ApplyChanges into
 * one event that fires when the outermost call ends. Nested calls only raise a counter, and
 * NotifyChanged during a batch only sets a flag. Handlers run after the lock is released.
 */
using System;
using System.Threading;

namespace Modding.Utilities;

public static class ConfigurationChangeTracker
{
    private static readonly Lock _updateSync = new();
    private static int _activeUpdateCount;
    private static bool _changedDuringUpdate;

    public static event Action? Changed;

    public static void ApplyChanges(Action changes)
    {
        ArgumentNullException.ThrowIfNull(changes);

        lock (_updateSync)
            _activeUpdateCount++;

        try
        {
            changes();
        }
        finally
        {
            // This runs in finally, so the counter drops and any pending event fires even if
            // changes throws.
            CompleteUpdate();
        }
    }

    private static void CompleteUpdate()
    {
        Action? handlers = null;

        lock (_updateSync)
        {
            _activeUpdateCount--;
            if (_activeUpdateCount == 0)
            {
                if (_changedDuringUpdate)
                    handlers = Changed;

                // The flag is reset only at the outermost end, so a change made in an inner batch
                // still counts for the outer one.
                _changedDuringUpdate = false;
            }
        }

        handlers?.Invoke();
    }

    internal static void NotifyChanged()
    {
        Action? handlers;
        lock (_updateSync)
        {
            if (_activeUpdateCount != 0)
            {
                _changedDuringUpdate = true;
                return;
            }

            handlers = Changed;
        }

        handlers?.Invoke();
    }
}
