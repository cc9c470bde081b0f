using System.Runtime.CompilerServices;

// The agent's start-up path (WindowsAgentStartupHelper, UploaderService) is internal; its tests run it.
[assembly: InternalsVisibleTo("SelveNor.Agent.Tests")]
[assembly: InternalsVisibleTo("SelveNor.OutlookPlugin.Tests")]
[assembly: InternalsVisibleTo("SelveNor.WinForms.Tests")]
