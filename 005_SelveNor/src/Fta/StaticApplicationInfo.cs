/*
 * Holds an application name and version, set directly or copied once from another
 * IApplicationInfo.
 */
namespace SelveNor.Fta;

public class StaticApplicationInfo : IApplicationInfo
{
    public string? AppName { get; set; }

    public string? AppVersion { get; set; }

    public StaticApplicationInfo()
    {
    }

    /// <summary>
    /// Values are copied here, so later changes to the source are not seen.
    /// </summary>
    public StaticApplicationInfo(IApplicationInfo source)
    {
        AppName = source.AppName;
        AppVersion = source.AppVersion;
    }
}
