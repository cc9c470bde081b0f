/*
 * Performs Outlook session tasks on an application object supplied at construction. It writes a
 * maximum message size onto primary Exchange mailbox stores, and it creates a new mail item, fills
 * it and displays it. When no application was supplied, both mail methods start a new Application
 * and release only the one they created. Every COM object fetched directly from Outlook is
 * released in a finally block.
 */
using System;
using System.Runtime.InteropServices;
using SelveNor.ActiveItemProcessing;
using SelveNor.ItemContainers;
using Microsoft.Office.Interop.Outlook;

namespace SelveNor.OutlookModel
{
    internal class OutlookSessionHelper : IOutlookSessionHelper
    {
        /// <summary>
        /// Set at the first Online-mode check, so the trace message appears at most once per
        /// instance.
        /// </summary>
        private bool warnedAboutExchangeOnlineMode = false;
        private readonly _Application _application;

        public OutlookSessionHelper(_Application application)
        {
            this._application = application;
        }

        /// <summary>
        /// A failure to read ExchangeConnectionMode is treated as no Exchange. The size is written
        /// only to stores whose type is the primary Exchange mailbox.
        /// </summary>
        public void SetMaxMessageSize(int maxMessageSizeKb)
        {
            _NameSpace session = null;
            Stores stores = null;

            try
            {
                session = _application.Session;

                OlExchangeConnectionMode connectionMode;
                try
                {
                    connectionMode = session.ExchangeConnectionMode;
                }
                catch
                {
                    connectionMode = OlExchangeConnectionMode.olNoExchange;
                }
                if (connectionMode == OlExchangeConnectionMode.olOnline)
                {
                    if (!warnedAboutExchangeOnlineMode)
                    {
                        Utils.TraceInformation("Exchange is Online mode, overriding its properties (max message size) might NOT be possible. Please switch to Offline mode");
                    }
                    warnedAboutExchangeOnlineMode = true;
                }

                stores = session.Stores;
                if (stores != null)
                {
                    int count = stores.Count;
                    // Stores is 1-based, and at most the first 1000 stores are visited; a count of
                    // 3 visits stores 1, 2 and 3.
                    for (int i = 1; i <= Math.Min(1000, count); i++)
                    {
                        Store store = null;

                        try
                        {
                            store = stores[i];
                            if (store != null && store.ExchangeStoreType == OlExchangeStoreType.olPrimaryExchangeMailbox)
                            {
                                // An exception here leaves the loop after this store is released,
                                // so later stores are not updated.
                                store.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x666D0003", maxMessageSizeKb);
                            }
                        }
                        finally
                        {
                            OutlookComHelper.ReleaseComObject(store);
                        }
                    }
                }
            }
            finally
            {
                OutlookComHelper.ReleaseComObjects(session, stores);
            }
        }

        /// <summary>
        /// Runs populateEmail on the wrapped item before displaying it, so the caller's content is
        /// in place when the window opens.
        /// </summary>
        public void CreateAndDisplayEmail(IOutlookItemWrapperFactory outlookItemWrapperFactory, Action<IOutlookItemWrapper> populateEmail)
        {
            _Application application = null;
            _MailItem mailItem = null;
            bool mustReleaseApplication = false;

            try
            {
                application = _application;
                if (application == null)
                {
                    application = new Application();
                    mustReleaseApplication = true;
                }
                mailItem = (_MailItem)application.CreateItem(OlItemType.olMailItem);
                // The wrapper is disposed at the end of this block, before the finally block
                // releases the raw mail item.
                using (var mailItemWrapper = outlookItemWrapperFactory.WrapOutlookComObject(mailItem, true))
                {
                    populateEmail(mailItemWrapper);
                    try
                    {
                        // Tries a modal display first; on a COMException the item is shown with
                        // Display's default mode.
                        mailItem.Display(true);
                    }
                    catch (COMException)
                    {
                        mailItem.Display();
                    }
                }
            }
            finally
            {
                OutlookComHelper.ReleaseComObject(mailItem);
                if (mustReleaseApplication)
                {
                    OutlookComHelper.ReleaseComObject(application);
                }
            }
        }

        public void SendEmail(string[] sourceFilePaths, MainLogic mainLogic)
        {
            // Any error from SendEmailInner is passed to Utils.ExecuteAndLogError rather than
            // straight to the caller.
            Utils.ExecuteAndLogError(() => SendEmailInner(sourceFilePaths, mainLogic));
        }

        /// <summary>
        /// When true, SendEmailInner first tries to show the new mail modally.
        /// </summary>
        public bool DisplayItemInModalMode { get; set; }

        private void SendEmailInner(string[] sourceFilePaths, MainLogic mainLogic)
        {
            _Application application = null;
            _MailItem mailItem = null;
            bool mustReleaseApplication = false;

            try
            {
                application = _application;
                if (application == null)
                {
                    application = new Application();
                    mustReleaseApplication = true;
                }
                mailItem = (_MailItem)application.CreateItem(OlItemType.olMailItem);
                using (var mailItemWrapper = mainLogic.ActionServices.ItemWrapperFactory.WrapOutlookComObject(mailItem, true))
                {
                    ActiveItemAttachmentProcessor attachmentProcessor = ActiveItemAttachmentProcessor.Create(mainLogic);
                    // The files are attached before the item is displayed.
                    attachmentProcessor.UploadFiles(mailItemWrapper, sourceFilePaths, true);

                    // Set only when the modal display succeeded. With DisplayItemInModalMode true
                    // and Display(true) throwing a COMException, it stays false and the item is
                    // shown modelessly below.
                    bool mustShowItem = false;

                    if (DisplayItemInModalMode)
                    {
                        try
                        {
                            mailItem.Display(true);
                            mustShowItem = true;
                        }
                        catch (COMException)
                        {
                        }
                    }

                    if (!mustShowItem)
                    {
                        mailItem.Display(false);
                    }
                }
            }
            finally
            {
                OutlookComHelper.ReleaseComObject(mailItem);
                if (mustReleaseApplication)
                {
                    OutlookComHelper.ReleaseComObject(application);
                }
            }
        }
    }
}
