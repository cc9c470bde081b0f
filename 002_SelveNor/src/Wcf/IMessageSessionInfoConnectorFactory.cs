namespace SelveNor.Wcf
{
    /// <summary>
    /// Interface defines a method for retrieving proper session connection.
    /// </summary>
    public interface IMessageSessionInfoConnectorFactory
    {
        /// <summary>
        /// The COM object selects which session the returned connection belongs to.
        /// </summary>
        IMessageSessionInfoConnector GetConnection(object comValue);
        /// <summary>
        /// objectRemovedPermanently separates a permanent removal from a plain disconnect.
        /// </summary>
        void Disconnect(object comValue, bool objectRemovedPermanently);
    }
}
