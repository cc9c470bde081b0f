// Stand-in for the Office pieces around Outlook: Office Core CommandBars (a window's built-in commands, run by
// ExecuteMso and kept in ExecutedMso), stdole IPictureDisp (a ribbon picture over a System.Drawing image) and
// the Word editor of a mail window (Document/Application/Selection reached late-bound), working on the item body.
using System.Collections.Generic;
using System.Drawing;
using Microsoft.Office.Interop.Outlook;

namespace Microsoft.Office.Core
{
    public class CommandBars
    {
        /// <summary>The built-in commands run in this window, in order.</summary>
        public List<string> ExecutedMso { get; } = new List<string>();

        public void ExecuteMso(string idMso) => ExecutedMso.Add(idMso);
    }
}

namespace stdole
{
    public interface IPictureDisp
    {
        short Type { get; }
        int Width { get; }
        int Height { get; }
    }

    public class StdPicture : IPictureDisp
    {
        private const short PICTYPE_BITMAP = 1;

        public StdPicture(Image image)
        {
            Image = image;
        }

        public Image Image { get; }
        public short Type => PICTYPE_BITMAP;
        public int Width => Image.Width;
        public int Height => Image.Height;
    }
}

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// A mail window's Word editor: the document, its Application and its Selection in one, with the cursor at
    /// the end of the message.
    /// </summary>
    public class WordEditor
    {
        private readonly MailItem item;

        internal WordEditor(MailItem item)
        {
            this.item = item;
        }

        public WordEditor Application => this;
        public WordEditor Selection => this;

        /// <summary>How many times the spelling check ran.</summary>
        public int SpellingChecks { get; private set; }

        public void InsertAfter(string Text) => item.InsertText(Text);

        public void CheckSpelling() => SpellingChecks++;
    }
}
