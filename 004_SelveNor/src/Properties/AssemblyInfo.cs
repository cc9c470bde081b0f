using System.Runtime.CompilerServices;

// The add-in's rules (auto-upload, link position, security options, ribbon routing) are internal; its tests call them.
[assembly: InternalsVisibleTo("SelveNor.OutlookPlugin.Tests")]
// The host stand-in plays OLE's part in drag and drop: it calls the add-in's drop callback.
[assembly: InternalsVisibleTo("OutlookHost")]
