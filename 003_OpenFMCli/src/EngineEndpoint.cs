/*
 * Where the engine's authorisation server is reached. The address is a setting, the environment
 * variable OPENFM_ENGINE_URL (for example http://127.0.0.1:5099/); without it grant mode is off.
 */
namespace OpenFM.Cli;

public static class EngineEndpoint
{
    public const string Setting = "OPENFM_ENGINE_URL";
    public static string? Url => Environment.GetEnvironmentVariable(Setting) is { Length: > 0 } url ? url : null;
    public static bool Available => Url is not null && Uri.TryCreate(Url, UriKind.Absolute, out _);
}
