/*
 * Holds the live editor settings. Each setter notifies ConfigurationChangeTracker only when the
 * new value differs, so assigning the same value raises no event. Because this is a record, two
 * instances are equal when both fields match.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Modding.Utilities;

public sealed record LiveEditorConfig
{
    private bool _autoLaunchLiveEditor;
    private string _launcherPath = string.Empty;

    public bool AutoLaunchLiveEditor
    {
        get => _autoLaunchLiveEditor;
        set
        {
            if (_autoLaunchLiveEditor == value)
                return;

            _autoLaunchLiveEditor = value;
            ConfigurationChangeTracker.NotifyChanged();
        }
    }

    public string LauncherPath
    {
        get => _launcherPath;
        set
        {
            if (_launcherPath == value)
                return;

            _launcherPath = value;
            ConfigurationChangeTracker.NotifyChanged();
        }
    }
}
