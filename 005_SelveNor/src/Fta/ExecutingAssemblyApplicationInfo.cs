/*
 * Reports the name and version of the entry assembly, or of the executing assembly when no entry
 * assembly exists.
 */
using System;
using System.Reflection;

namespace SelveNor.Fta;

public class ExecutingAssemblyApplicationInfo : IApplicationInfo
{
    private Assembly? cached;

    private Assembly Assembly
    {
        // Resolved on first access and reused afterwards.
        get => cached ??= Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
    }

    public string? AppName => Assembly.GetName().Name;

    public string? AppVersion => Assembly.GetName().Version?.ToString();
}
