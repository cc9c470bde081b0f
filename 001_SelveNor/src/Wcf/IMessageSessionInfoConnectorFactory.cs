/*
 * Hands out session connectors for a COM object value and disconnects them again.
 */
using System;

namespace SelveNor.Wcf
{
    public interface IMessageSessionInfoConnectorFactory
    {
        IMessageSessionInfoConnector GetConnection(Object comValue);

        void Disconnect(Object comValue, bool objectRemovedPermanently);
    }
}
