/*
 * Sets the maximum message size in kilobytes, and creates an e-mail that a callback fills before
 * it is displayed.
 */
using System;
using SelveNor.ItemContainers;

namespace SelveNor.OutlookModel
{
    interface IOutlookSessionHelper
    {
        void SetMaxMessageSize(int maxMessageSizeKb);

        void CreateAndDisplayEmail(IOutlookItemWrapperFactory outlookItemWrapperFactory, Action<IOutlookItemWrapper> populateEmail);
    }
}
