using SelveNor.Fta;

namespace SelveNor
{
    /// <summary>
    /// encapsulates services that converts <see cref="System.Exception"/> to <see cref="ErrorInfo"/>
    /// </summary>
    public interface IErrorConverter
    {
        ///<summary>
        ///converts <see cref="System.Exception"/> to <see cref="ErrorInfo"/>
        ///</summary>
        ///<param name="ex">error to convert</param>
        ///<returns>converted error</returns>
        ErrorInfo GetErrorInfo(System.Exception ex);
    }
}
