/*
 * Shows Microsoft Word's File Open dialog through late-bound COM so the user can pick one or more
 * files, and exposes the chosen paths through IFileDialogWithInitialFolder. ShowDialog passes
 * InitialFolder to DisplayAttachFilesDialogMsWord, which starts Word and sets up its Open dialog.
 * It then reads the selected items into the stored array and releases every COM object it
 * obtained. SelectedFiles is only meaningful after ShowDialog has run.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Security;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Globalization;
using Application = System.Windows.Forms.Application;
using Message = System.Windows.Forms.Message;
using TextBox = System.Windows.Forms.TextBox;
using Label = System.Windows.Forms.Label;
using UserControl = System.Windows.Forms.UserControl;
using ListBox = System.Windows.Forms.ListBox;
using ListViewItem = System.Windows.Forms.ListViewItem;
using ButtonBase = System.Windows.Forms.ButtonBase;

namespace SelveNor
{
    class OpenFileInWordDialog : IFileDialogWithInitialFolder
    {
        #region IFileDialogWithInitialFolder

		public string InitialFolder { get; set; }
		
        /// <summary>
        /// Holds the paths from the most recent ShowDialog; it is null before any call and after
        /// the user cancels, because the out parameter is reset to null first.
        /// </summary>
        public string[] SelectedFiles { get { return selectedFiles; } }

        public bool ShowDialog(IWin32Window owner)
        {
            return DisplayAttachFilesDialogMsWord(InitialFolder, out selectedFiles);
        }

        string[] selectedFiles;
        #endregion

        #region Helpers

        private static IEnumerable<string> CollectItemsFromComCollection(dynamic comCollection)
        {
            // COM collections are 1-based, so the loop runs from 1 to Count inclusive; items that
            // are not strings or are empty are skipped.
            int count = (int)comCollection.Count;

            for (int idx = 1; idx <= count; idx++)
            {
                var f = comCollection.Item(idx) as string;
                if (!string.IsNullOrEmpty(f))
                    yield return f;
            }
        }

        private static Type GetWordAppType()
        {
            // Returns null when the Word.Application ProgID is not registered on the machine,
            // which becomes an exception here.
            var wordAppType = Type.GetTypeFromProgID("Word.Application");
            if (wordAppType == null)
                throw new InvalidOperationException("Cannot use Word File Open dialog");

            return wordAppType;
        }

        #endregion

        #region Word UI

        const int msoFileDialogOpen = 1;

        internal static bool DisplayAttachFilesDialogMsWord(string startFolder, out string[] filePaths)
        {
            filePaths = null;
            var wordAppType = GetWordAppType();

            object wordAppInstance = null;
            dynamic wordApp = null;
            dynamic fileDialog = null;
            dynamic selectedItems = null;

            try
            {
                wordAppInstance = Activator.CreateInstance(wordAppType);
                wordApp = wordAppInstance;

                // The indexer selects the dialog type; msoFileDialogOpen asks for the Open dialog.
                fileDialog = wordApp.FileDialog[msoFileDialogOpen];

                Utils.ExecuteAndLogError(() => fileDialog.ButtonName = "Insert");
                Utils.ExecuteAndLogError(() => fileDialog.UseMultiSelect = true);

                if (!string.IsNullOrEmpty(startFolder))
                {
                    // Appends a trailing separator so the folder is taken as a folder, e.g.
                    // "C:\Docs" becomes "C:\Docs\".
                    if (startFolder[startFolder.Length - 1] != Path.DirectorySeparatorChar)
                        startFolder = startFolder + Path.DirectorySeparatorChar;

                    Utils.ExecuteAndLogError(() => fileDialog.InitialFileName = startFolder);
                }
                // Any nonzero result of Show counts as accepted and zero as cancelled.
                bool isOK = Convert.ToInt32(fileDialog.Show(), CultureInfo.InvariantCulture) != 0;
                if (isOK)
                {
                    selectedItems = fileDialog.SelectedItems; 
                    IEnumerable<string> collection = CollectItemsFromComCollection(selectedItems);
                    filePaths = collection.ToArray();
                    return true;
                }
                return false;
            }
            finally
            {
                // The dialog and item collection are released before the application, which is
                // released last with an action that calls Quit on it.
                WindowsUtilities.SafeReleaseComObject(fileDialog);
                WindowsUtilities.SafeReleaseComObject(selectedItems);

                WindowsUtilities.SafeReleaseComObject(wordAppInstance, new Action<object>(app => wordApp.Quit()));
            }
        }

        #endregion
    }
}
