/*
 * Carries an error message, stack text and a no-retry flag as a serializable WCF data contract.
 */
namespace SelveNor.Wcf
{
  using System.Runtime.Serialization;

  [DataContract]
  public class ApplicationFault
  {
    [DataMember]
    public string ErrorMessage
    {
      get;
      set;
    }

    [DataMember]
    public string ErrorStack
    {
      get;
      set;
    }

    [DataMember]
    public bool NoRetry
    {
      get;
      set;
    }
  }
}
