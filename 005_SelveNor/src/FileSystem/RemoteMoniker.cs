/*
 * Carries a serializable name-and-id pair whose identity rests on Id alone; equality, hashing and
 * HasValue ignore Name.
 */
using System;
using System.Runtime.Serialization;

namespace SelveNor.FileSystem;

[DataContract]
public struct RemoteMoniker(string id, string name) : IEquatable<RemoteMoniker>
{
    [DataMember]
    public string Name { get => name; set => name = value; }
    [DataMember]
    public string Id { get => id; set => id = value; }

    public override string ToString() => string.Format(System.Globalization.CultureInfo.CurrentCulture, "Name: {0}, Id: {1}", Name, Id);

    /// <summary>
    /// A null Id hashes like an empty one, though Equals still tells them apart.
    /// </summary>
    public override int GetHashCode() => (Id ?? "").GetHashCode();
    public override bool Equals(object? obj) => obj is RemoteMoniker && Equals((RemoteMoniker)obj);
    public bool Equals(RemoteMoniker other) => string.Equals(Id, other.Id, StringComparison.Ordinal);

    /// <summary>
    /// An Id of only whitespace counts as having no value.
    /// </summary>
    public bool HasValue => !string.IsNullOrWhiteSpace(Id);
}
