namespace SelveNor
{
    /// <summary>
    /// Defines common configuration capabilities for classes, that can be named by participating system.
    /// </summary>
    public interface ISupportsConfiguration
    {
        ///<summary>
        ///Begin object configuration and locks external service instance
        ///</summary>
        void BeginInit();

        ///<summary>
        ///End object configuration and unlocks external service instance
        ///</summary>
        void EndInit();
    }
}
