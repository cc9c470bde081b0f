/*
 * Wraps a Word editor COM object taken from an Outlook item context and forwards PDF export and
 * spell checking to it through late-bound dynamic calls. Create asks the context for the editor
 * and ignores any exception from that request. It returns null when the context is null or no
 * editor comes back.
 */
using System;

namespace SelveNor.ItemContainers
{
    internal sealed class ComWordEditor : ComItemWrapper, IWordEditor
    {
        private const int wdExportFormatPDF = 17;
        private const int wdExportFormatXPS = 18;

        private object _comEditor => ComItem;

        public ComWordEditor(object comWordEditor)
            :base(comWordEditor)
        { }

        public void ExportAsPdf(string fullPath)
        {
            ((dynamic)_comEditor).ExportAsFixedFormat(fullPath, wdExportFormatPDF);
        }

        public void CheckSpelling()
        {
            ((dynamic)_comEditor).CheckSpelling();
        }

        public static IWordEditor Create(IOutlookItemContext context)
        {
            if (context != null)
            {
                object comEditor;
                try
                {
                    comEditor = context.GetWordEditor();
                }
                catch (Exception)
                {
                    comEditor = null;
                }

                if (comEditor != null)
                {
                    return new ComWordEditor(comEditor);
                }
            }

            return null;
        }
    }
}
