using System;

namespace SelveNor
{
    ///<summary>
    ///describes enities with Resources and access to them
    ///</summary>
    public interface IResourceMessages
    {
        ///<summary>
        ///define value with resource name
        ///</summary>
        ///<param name="propertyName">resource identifier</param>
        ///<returns>resource value</returns>
        string this[string propertyName] { get; }

        ///<summary>
        ///type of resource container json resource without file name
        ///</summary>
        Type ResourceType { get; }
    }
}
