/*
 * Wraps an editable browser control in a toolbar and context menu that apply fonts, sizes,
 * alignment, lists, colours, tables, images and clipboard actions to the current selection. A
 * timer polls the selection's formatting and mirrors it into the toolbar, while toolbar and menu
 * edits go through ActOnHelper, which pauses that timer. The inTimer and inTs flags keep the two
 * directions apart. Toolbar changes made by the timer are not written back, and polling stops
 * while focus is in the toolbar so a pending choice is not overwritten.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using SelveNor.Localization;
using SelveNor.WinUI;
using System.Drawing.Text;

namespace SelveNor.HtmlEditor
{
	/// <summary>
	/// Edits HTML.
	/// </summary>
	[ComVisible(false)]
	public partial class HtmlEditor : UserControl
	{
		/// <summary>
		/// Set while timer1_Tick copies selection state into the toolbar. Setting Checked there
		/// raises the CheckedChanged handlers, and ActOnHelper does nothing while this is true, so
		/// those echoes never reach the document.
		/// </summary>
		private bool inTimer;
		/// <summary>
		/// True between the toolbar's Enter and Leave events. timer1_Tick skips polling then, so a
		/// font or size the user is picking is not replaced by the selection's current value.
		/// </summary>
		private bool inTs;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		internal HtmlEditorComponent Editor
		{
			get
			{
				return editableHtmlControl1;
			}
		}

		/// <summary>
		/// Full inner html.
		/// </summary>
		[Browsable(false)]
		public string FullHtml
		{
			get
			{
				return Editor.GetFullHtml();
			}
		}


		/// <summary>
		/// Body html.
		/// </summary>
		[Browsable(false)]
		public string BodyHtml
		{
			get
			{
				return Editor.BodyHtml;
			}
		}


		public HtmlEditor()
			: base()
		{
			// ReapplyUiResources must follow InitializeComponent because it needs the
			// designer-created controls to exist.
			InitializeComponent();
			FormUtils.FixDpi(this);

			ReapplyUiResources();
		}

		/// <summary>
		/// Applies localized resources to each toolbar item, menu item, the browser control and the
		/// user control itself, using the same keys InitializeComponent uses.
		/// </summary>
		public void ReapplyUiResources()
		{
			using (var localizationHelper = FormUtils.Localize(this))
			{
				var localization = localizationHelper.ControlLocalization;

				localization.ApplyResources(toolStrip1, "toolStrip1");
				localization.ApplyResources(tsFontName, "tsFontName");
				localization.ApplyResources(tsSizes, "tsSizes");
				localization.ApplyResources(toolStripSeparator1, "toolStripSeparator1");
				localization.ApplyResources(tsBold, "tsBold");
				localization.ApplyResources(tsItalic, "tsItalic");
				localization.ApplyResources(tsUnderline, "tsUnderline");
				localization.ApplyResources(tsInsertImage, "tsInsertImage");
				localization.ApplyResources(tsForeColor, "tsForeColor");
				localization.ApplyResources(toolStripSeparator2, "toolStripSeparator2");
				localization.ApplyResources(tsOrdered, "tsOrdered");
				localization.ApplyResources(tsUnordered, "tsUnordered");
				localization.ApplyResources(tsOutdent, "tsOutdent");
				localization.ApplyResources(tsIndent, "tsIndent");
				localization.ApplyResources(toolStripSeparator3, "toolStripSeparator3");
				localization.ApplyResources(tsLeft, "tsLeft");
				localization.ApplyResources(tsAlignCenter, "tsAlignCenter");
				localization.ApplyResources(tsRight, "tsRight");
				localization.ApplyResources(tsAlignJustified, "tsAlignJustified");
				localization.ApplyResources(toolStripSeparator4, "toolStripSeparator4");
				localization.ApplyResources(tsInsertTable, "tsInsertTable");
				localization.ApplyResources(contextMenuStrip1, "contextMenuStrip1");
				localization.ApplyResources(cutToolStripMenuItem, "cutToolStripMenuItem");
				localization.ApplyResources(copyToolStripMenuItem, "copyToolStripMenuItem");
				localization.ApplyResources(pasteToolStripMenuItem, "pasteToolStripMenuItem");
				localization.ApplyResources(deleteToolStripMenuItem, "deleteToolStripMenuItem");
				localization.ApplyResources(editableHtmlControl1, "editableHtmlControl1");
				localization.ApplyResources(this, "$this");
			}
		}


		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// The blank first entry is a choice that SetFontName ignores, since it skips null or
			// empty names.
			tsFontName.Items.Add(string.Empty);
			using (var installedFontCollection = new System.Drawing.Text.InstalledFontCollection())
			{
				foreach (var f in installedFontCollection.Families)
				{
					tsFontName.Items.Add(f.Name);
				}
			}
			// The indexes 0 to 3 rely on the cut, copy, paste, delete order in which
			// InitializeComponent adds the menu items.
			contextMenuStrip1.Items[0].Image = imageList1.Images["Cut"];
			contextMenuStrip1.Items[1].Image = imageList1.Images["Copy"];
			contextMenuStrip1.Items[2].Image = imageList1.Images["Paste"];
			contextMenuStrip1.Items[3].Image = imageList1.Images["Delete"];
		}


		private void timer1_Tick(object sender, EventArgs e)
		{
			// Each tick takes a fresh range for the current selection, copies its size, font,
			// alignment and bold, italic and underline state into the toolbar, and disposes the
			// range. Any exception is swallowed and leaves the toolbar as it was, and finally
			// clears inTimer so later edits are not blocked.
			if (!(inTs || IsDisposed))
			{
				inTimer = true;
				try
				{
					using (var r = editableHtmlControl1.GetCurrentTextRange())
					{
						if (r.IsValid)
						{
							tsSizes.SelectedItem = r.FontSize;
							tsFontName.SelectedItem = r.FontName;
							tsLeft.Checked = r.JustifyLeft;
							tsRight.Checked = r.JustifyRight;
							tsAlignCenter.Checked = r.JustifyCenter;
							tsAlignJustified.Checked = r.JustifyFull;
							tsBold.Checked = r.Bold;
							tsItalic.Checked = r.Italic;
							tsUnderline.Checked = r.Underline;
						}
					}
				}
				catch
				{
				}
				finally
				{
					inTimer = false;
				}
			}
		}


		private void SetFontSize()
		{
			// The selected size is read as a string; a null or empty selection leaves the document
			// unchanged.
			string size = (string)tsSizes.SelectedItem;
			if (!string.IsNullOrEmpty(size))
			{
				ActOnHelper(r => r.FontSize = size);
			}
		}


		/// <summary>
		/// Copies.
		/// </summary>
		public void Copy()
		{
			ActOnHelper(r => r.Copy());
		}


		/// <summary>
		/// Cuts.
		/// </summary>
		public void Cut()
		{
			ActOnHelper(r => r.Cut());
		}


		/// <summary>
		/// Pastes.
		/// </summary>
		public void Paste()
		{
			ActOnHelper(r => r.Paste());
		}


		/// <summary>
		/// Deletes.
		/// </summary>
		public void Delete()
		{
			ActOnHelper(r => r.Delete());
		}


		private void tsSizes_DropDownClosed(object sender, EventArgs e)
		{
			SetFontSize();
		}


		private void tsSizes_Validated(object sender, EventArgs e)
		{
			SetFontSize();
		}


		private void tsSizes_Enter(object sender, EventArgs e)
		{
		}


		private void toolStrip1_Enter(object sender, EventArgs e)
		{
			inTs = true;
		}


		private void toolStrip1_Leave(object sender, EventArgs e)
		{
			inTs = false;
		}


		private void tsFontName_DropDownClosed(object sender, EventArgs e)
		{
			SetFontName();
		}


		private void SetFontName()
		{
			string fontName = (string)tsFontName.SelectedItem;
			if (!string.IsNullOrEmpty(fontName))
			{
				ActOnHelper(r => r.FontName = fontName);
			}
		}


		private void tsFontName_Validated(object sender, EventArgs e)
		{
			SetFontName();
		}


		private void tsForeColor_Click(object sender, EventArgs e)
		{
			if (colorDialog1.ShowDialog(this) == DialogResult.OK)
			{
				// Named colours pass their name. Other colours have a hex ARGB name such as
				// ff123456, and dropping its first two characters removes the alpha byte, giving
				// 123456.
				ActOnHelper(r => r.ForeColor = colorDialog1.Color.IsNamedColor ? colorDialog1.Color.Name : colorDialog1.Color.Name.Substring(2));
			}
		}


		private void tsBold_Click(object sender, EventArgs e)
		{
		}


		/// <summary>
		/// Runs an action on the current selection's range and disposes the range afterward. It is
		/// skipped while inTimer is set and when the range is not valid. The timer is disabled for
		/// the duration and re-enabled in finally, even if the action throws.
		/// </summary>
		private void ActOnHelper(Action<TextRange> action)
		{
			if (!inTimer)
			{
				timer1.Enabled = false;
				try
				{
					using (var r = editableHtmlControl1.GetCurrentTextRange())
						if (r.IsValid)
							action(r);
				}
				finally
				{
					timer1.Enabled = true;
				}
			}
		}


		private void tsBold_CheckedChanged(object sender, EventArgs e)
		{
			ActOnHelper(r => r.Bold = tsBold.Checked);
		}


		private void tsLeft_Click(object sender, EventArgs e)
		{
		}


		private void tsLeft_CheckedChanged(object sender, EventArgs e)
		{
			ActOnHelper(r => r.JustifyLeft = tsLeft.Checked);
		}


		private void tsRight_Click(object sender, EventArgs e)
		{
			ActOnHelper(r => r.JustifyRight = tsRight.Checked);
		}


		private void tsAlignCenter_CheckedChanged(object sender, EventArgs e)
		{
			ActOnHelper(r => r.JustifyCenter = tsAlignCenter.Checked);
		}


		private void tsAlignJustified_CheckedChanged(object sender, EventArgs e)
		{
			ActOnHelper(r => r.JustifyFull = tsAlignJustified.Checked);
		}


		private void tsItalic_CheckedChanged(object sender, EventArgs e)
		{
			ActOnHelper(r => r.Italic = tsItalic.Checked);
		}


		private void tsUnderline_CheckedChanged(object sender, EventArgs e)
		{
			ActOnHelper(r => r.Underline = tsUnderline.Checked);
		}


		private void tsOrdered_Click(object sender, EventArgs e)
		{
			ActOnHelper(r => r.InsertOrderedList());
		}


		private void tsUnordered_Click(object sender, EventArgs e)
		{
			ActOnHelper(r => r.InsertUnorderedList());
		}


		private void tsOutdent_Click(object sender, EventArgs e)
		{
			ActOnHelper(r => r.Outdent());
		}


		private void tsIndent_Click(object sender, EventArgs e)
		{
			ActOnHelper(r => r.Indent());
		}


		private void tsInsertBreak_Click(object sender, EventArgs e)
		{
			ActOnHelper(r => r.InsertRule());
		}


		private void tsInsertLink_Click(object sender, EventArgs e)
		{
			ActOnHelper(r => r.InsertLink());
		}


		private void tsInsertPicture_Click(object sender, EventArgs e)
		{
			ActOnHelper(r => r.InsertImage());
		}

		/// <summary>
		/// Forwards key previews from the browser so handlers attached to this user control also
		/// see keys typed in the document.
		/// </summary>
		private void editableHtmlControl1_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
		{
			this.OnPreviewKeyDown(e);
		}

		private void cutToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Cut();
		}

		private void copyToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Copy();
		}

		private void pasteToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Paste();
		}

		private void deleteToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Delete();
		}

		private void tsInsertTable_Click(object sender, EventArgs e)
		{
			using (var frm = new frmInsertTable())
			{
				if (frm.ShowDialog(this) == DialogResult.OK)
				{
					// Numbers are formatted with the invariant culture so the markup carries no
					// culture-specific characters. Each cell is labelled by its one-based
					// position, so 2 rows and 3 columns give cells R1C1 through R2C3. A row count
					// of zero yields a table with no rows.
					var sb = new StringBuilder(string.Format(CultureInfo.InvariantCulture, "<table border={0} cellpadding={1} cellspacing={2}>", frm.TableBorder, frm.TableCellPadding, frm.TableCellSpacing));
					for (int i = 0; i < frm.TableRows; i++)
					{
						sb.Append("<tr>");
						for (int j = 0; j < frm.TableColumns; j++)
						{
							sb.AppendFormat(CultureInfo.InvariantCulture, "<td>R{0}C{1}</td>", i + 1, j + 1);
						}
						sb.Append("</tr>");
					}
					sb.Append("</table>");
					ActOnHelper(r => r.InsertHtml(sb.ToString()));
				}
			}
		}

		private void tsInsertImage_Click(object sender, EventArgs e)
		{
			ActOnHelper(r => r.InsertImage());
		}
	}
}
