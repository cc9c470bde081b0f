/*
 * Keeps a notification window in the bottom-right corner of the primary screen's working area, at
 * half opacity while inactive and full opacity while active. FirstInit runs once, from a subclass
 * constructor or OnHandleCreated, saving the initial size that the first showing restores. Closing
 * hides the form unless the reason is Windows shutdown, Task Manager or an Application.Exit call.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SelveNor.Localization;
using SelveNor.WinUI;
using System.ComponentModel;

namespace SelveNor
{
	public partial class NotificationForm : Form
	{
		/// <summary>
		/// Set by the first FirstInit call so later calls do nothing.
		/// </summary>
		private bool firstInit;
		private const double OPACITY_INACTIVE = 50/100d;
		private const double OPACITY_ACTIVE = 1;
		/// <summary>
		/// Cleared to Size.Empty on the first showing, after which SetLocation uses the current
		/// Size.
		/// </summary>
		private Size originalSize;

		public NotificationForm()
		{
			this.InitializeComponent();
			FormUtils.FixDpi( this );
		}

		private void SetOpacity( double opacity )
		{
			// Win32Exception is swallowed where transparency is unsupported; other errors go to
			// ExecuteAndLogError.
			Utils.ExecuteAndLogError( () =>
				{
					try
					{
						this.Opacity = opacity;
					}
					catch ( Win32Exception )
					{
						// transparency not supported
					}
				} );
		}

		protected void FirstInit()
		{
			if ( !this.firstInit )
			{
				this.firstInit = true;
				this.SetOpacity( OPACITY_INACTIVE );
				this.originalSize = this.Size;
				this.SetLocation();
			}
		}

		protected override void OnHandleCreated( EventArgs e )
		{
			this.FirstInit();
			base.OnHandleCreated( e );
		}

		protected override void OnActivated( EventArgs e )
		{
			this.SetOpacity( OPACITY_ACTIVE );
			base.OnActivated( e );
		}

		protected override void OnDeactivate( EventArgs e )
		{
			this.SetOpacity( OPACITY_INACTIVE );
			base.OnDeactivate( e );
		}

		protected override void OnFormClosing( FormClosingEventArgs e )
		{
			if ( e == null ) throw new ArgumentNullException("e");
			switch ( e.CloseReason )
			{
				case CloseReason.WindowsShutDown:
				case CloseReason.TaskManagerClosing:
				case CloseReason.ApplicationExitCall:
					break;
				default:
					// Cancelling keeps the form alive so it can be shown again.
					e.Cancel = true;
					this.Hide();
					break;
			}
			base.OnFormClosing( e );
		}

		protected override void OnVisibleChanged( EventArgs e )
		{
			if ( this.Visible )
			{
				if ( !this.originalSize.IsEmpty )
				{
					this.Size = this.originalSize;
					this.originalSize = Size.Empty;
					this.TopMost = true;
				}
				this.SetLocation();
				this.WindowState = FormWindowState.Normal;
			}
			base.OnVisibleChanged( e );
		}

		protected override void CreateHandle()
		{
			this.SetLocation();
			base.CreateHandle();
		}

		private void SetLocation()
		{
			Size size = this.originalSize;
			// Size is used only in the Normal state; if both sizes are empty, Location is left
			// unchanged.
			if ( size.IsEmpty && this.WindowState == FormWindowState.Normal )
			{
				size = this.Size;
			}
			if ( !size.IsEmpty )
			{
				Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
				// Example: working area right 1920, bottom 1040, size 284x262 gives (1631, 773), a
				// 5-pixel margin.
				this.Location = new Point( workingArea.Right - size.Width - 5, workingArea.Bottom - size.Height - 5 );
				this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			}
		}
	}
}
