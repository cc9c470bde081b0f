using System;

namespace SelveNor.Services
{
    ///<summary>
    ///describes service that format values in local user format
    ///</summary>
    public interface IFormatter
    {
        ///<summary>
        ///convert bytes into string representation with accesibility option Mb KB digits
        ///</summary>
        string BytesToString(long bytes, int mbDecimals, int kbDecimals);

        ///<summary>
        ///Converts bytes value to string from user options as [Mb]/[KB] bytes
        ///</summary>
        string GetFileSize(long bytes);

        ///<summary>
        ///Lokalization based on text resources with explicit accessability to resources
        ///</summary>
        string LocalizeString(string value);

        ///<summary>
        ///Return localized format string
        ///</summary>
        string LocalizeString(FormatString value);

        ///<summary>
        ///Formats data based on FormatString and parameter
        ///</summary>
        string Format(FormatString formatValue, object par);

        ///<summary>
        ///Formats data based on FormatString and parameter
        ///</summary>
        string Format(string formatValue, object par1, object par2);

        ///<summary>
        ///Formats data based on FormatString and parameter
        ///</summary>
        string Format(string formatValue, params object[] pars);

        ///<summary>
        ///Formats data based on FormatString and parameter
        ///</summary>
        string Format(FormatString formatValue, object par1, object par2);

        ///<summary>
        ///Formats data based on FormatString and parameter
        ///</summary>
        string Format(FormatString formatValue, params object[] pars);

        ///<summary>
        ///formats time span
        ///</summary>
        string ToString(TimeSpan? timeSpan);
    }
}
