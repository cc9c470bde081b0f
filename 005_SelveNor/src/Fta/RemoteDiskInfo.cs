/*
 * Holds the base address, API key and optional share id for a remote disk.
 */
using System;
namespace SelveNor.Fta;

public struct RemoteDiskInfo
{
    public Uri BaseUri { get; set; }
    public string ApiKey { get; set; }
    public string? ShareId { get; set; }
}
