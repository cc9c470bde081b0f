/*
 * Creates Outlook mail items and sets a property on primary Exchange mailbox stores, working
 * through the injected Outlook application or, when that is null, a new Application that the
 * helper creates and later releases. CreateAndDisplayEmail hands a wrapped new mail item to a
 * caller's callback, while SendEmail fills the item by uploading files as attachments; both then
 * display the item. Each method releases the COM objects it obtains in finally blocks. The
 * instance keeps a once-only warning flag and the DisplayItemInModalMode setting between calls.
 */
using System;
using System.IO;
using System.Linq;
using SelveNor.ActiveItemProcessing;
using SelveNor.ItemContainers;
using Microsoft.Office.Interop.Outlook;
using _Application = Microsoft.Office.Interop.Outlook._Application;
using _MailItem = Microsoft.Office.Interop.Outlook._MailItem;
using _NameSpace = Microsoft.Office.Interop.Outlook._NameSpace;
using _Store = Microsoft.Office.Interop.Outlook.Store;
using _Stores = Microsoft.Office.Interop.Outlook.Stores;

namespace SelveNor.OutlookModel
{
    internal class OutlookSessionHelper : IOutlookSessionHelper
    {
        /// <summary>
        /// Set on every call made in Online mode but checked only before tracing, so the
        /// Online-mode warning is traced at most once per helper instance.
        /// </summary>
        private bool warnedAboutExchangeOnlineMode;

        private readonly _Application _application;

        public OutlookSessionHelper(_Application application)
        {
            _application = application;
        }


        public void SetMaxMessageSize(int maxMessageSizeKb)
        {
            _NameSpace ol = null;
            _Stores stores = null;

            try
            {
                ol = _application.Session;
                var mode = default(OlExchangeConnectionMode);

                // If reading the connection mode throws, it is treated as no Exchange, so no
                // warning is traced and the stores are still walked.
                try
                {
                    mode = ol.ExchangeConnectionMode;
                }
                catch
                {
                    mode = OlExchangeConnectionMode.olNoExchange;
                }

                if (mode == OlExchangeConnectionMode.olOnline)
                {
                    if (!warnedAboutExchangeOnlineMode)
                    {
                        Utils.TraceInformation("Exchange is Online mode, overriding its properties (max message size) might NOT be possible. Please switch to Offline mode");
                    }

                    warnedAboutExchangeOnlineMode = true;
                }

                stores = ol.Stores;

                if (stores != null)
                {
                    int count = stores.Count;

                    // Outlook collections are 1-based, so indices run from 1 to count inclusive,
                    // capped at 1000 stores; with three stores, i takes 1, 2 and 3.
                    for (int i = 1; i <= Math.Min(1000, count); i++)
                    {
                        _Store store = null;
                        // The inner finally releases each store even when setting the property
                        // throws; the exception still leaves the loop and the outer finally
                        // releases the session and the stores collection.
                        try
                        {
                            store = stores[i];
                            if (store != null)
                            {
                                // Only primary Exchange mailboxes receive the value; stores of any
                                // other type are skipped.
                                if (store.ExchangeStoreType == OlExchangeStoreType.olPrimaryExchangeMailbox)
                                {
                                    store.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x666D0003", maxMessageSizeKb);
                                }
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
                OutlookComHelper.ReleaseComObjects(ol, stores);
            }
        }

        public void CreateAndDisplayEmail(
            IOutlookItemWrapperFactory outlookItemWrapperFactory,
            Action<IOutlookItemWrapper> populateEmail)
        {
            _Application application = null;
            _MailItem outlookItem = null;
            bool isNewApplication = false;

            try
            {
                application = _application;

                // An injected application belongs to the caller and is not released here; only an
                // Application created in this method is released in the finally block.
                if (application == null)
                {
                    application = new Application();
                    isNewApplication = true;
                }

                outlookItem = (_MailItem)application.CreateItem(OlItemType.olMailItem);

                // The using block disposes the wrapper only after the display call has returned.
                using (IOutlookItemWrapper itemWrapper = outlookItemWrapperFactory.WrapOutlookComObject(outlookItem, true))
                {
                    populateEmail(itemWrapper);

                    try
                    {
                        // If the modal display throws a COMException, the item is shown again with
                        // the Modal argument omitted.
                        outlookItem.Display(true);
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        outlookItem.Display(Type.Missing);
                    }
                }
            }
            finally
            {
                OutlookComHelper.ReleaseComObject(outlookItem);

                if (isNewApplication)
                {
                    OutlookComHelper.ReleaseComObject(application);
                }
            }
        }

        public void SendEmail(string[] sourceFilePaths, MainLogic mainLogic)
        {
            // Any exception from the send path goes to Utils.ExecuteAndLogError instead of being
            // thrown directly from SendEmail.
            Utils.ExecuteAndLogError(() =>
            {
                SendEmailInner(sourceFilePaths, mainLogic);
            });
        }

        /// <summary>
        /// When true, SendEmailInner tries a modal display first, before any non-modal display.
        /// </summary>
        public bool DisplayItemInModalMode { get; set; }

        private void SendEmailInner(string[] sourceFilePaths, MainLogic mainLogic)
        {
            _Application application = null;
            _MailItem outlookItem = null;
            bool isNewApplication = false;

            try
            {
                application = _application;

                if (application == null)
                {
                    application = new Application();
                    isNewApplication = true;
                }

                outlookItem = (_MailItem)application.CreateItem(OlItemType.olMailItem);

                using (IOutlookItemWrapper itemWrapper = mainLogic.ActionServices.ItemWrapperFactory.WrapOutlookComObject(outlookItem, true))
                {
                    // Each path becomes a FileSourceAttachment and is uploaded with direct upload
                    // before the item is shown; sourceFilePaths must not be null, because Select
                    // is called on it.
                    ActiveItemAttachmentProcessor.Create(mainLogic)
                        .UploadFiles(itemWrapper, sourceFilePaths.Select(f => new FileSourceAttachment(new FileInfo(f))), useDirectUpload: true);

                    bool isDisplaying = false;

                    // With the flag true and a modal display that throws a COMException,
                    // isDisplaying stays false and the item is shown non-modally below; with the
                    // flag false, the modal attempt is skipped entirely.
                    if (DisplayItemInModalMode)
                    {
                        try
                        {
                            outlookItem.Display(true);
                            isDisplaying = true;
                        }
                        catch (System.Runtime.InteropServices.COMException)
                        {

                        }
                    }

                    if (!isDisplaying)
                    {
                        outlookItem.Display(false);
                    }
                }
            }
            finally
            {
                OutlookComHelper.ReleaseComObject(outlookItem);

                if (isNewApplication)
                {
                    OutlookComHelper.ReleaseComObject(application);
                }
            }
        }
    }
}
