/*
 * Carries an HTTP response's body, content type, status code and description as one value,
 * compared field by field so the operators, Equals and hashing agree.
 */
namespace SelveNor.HttpHelpers
{
  using System;

  public struct HttpResponseData : IEquatable<HttpResponseData>
  {
    public string Response { get; set; }

    public string ContentType { get; set; }

    public int StatusCode { get; set; }

    public string StatusDescription { get; set; }

    public override string ToString()
    {
      // Invariant culture formats the status code the same way whatever the current culture.
      return FormattableString.Invariant($"{StatusCode} {StatusDescription} {ContentType} {Response}");
    }

    public override bool Equals(object obj)
    {
      return obj is HttpResponseData && this.Equals((HttpResponseData)obj);
    }

    public bool Equals(HttpResponseData other)
    {
      return this.Response == other.Response
          && this.ContentType == other.ContentType
          && this.StatusCode == other.StatusCode
          && this.StatusDescription == other.StatusDescription;
    }

    public override int GetHashCode()
    {
      // Only Response feeds the hash; equal instances share it, so hashing stays consistent with
      // Equals, though responses differing elsewhere collide.
      return this.Response == null ? 0 : this.Response.GetHashCode();
    }

    public static bool operator ==(HttpResponseData value1, HttpResponseData value2)
    {
      return value1.Equals(value2);
    }

    public static bool operator !=(HttpResponseData value1, HttpResponseData value2)
    {
      return !value1.Equals(value2);
    }
  }
}
