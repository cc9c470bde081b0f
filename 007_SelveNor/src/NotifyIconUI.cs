/*
 * Shows error, information and warning messages as balloon tips on a tray notification icon,
 * running each step on the host form's thread and doing nothing once that form is disposed. Each
 * message makes the icon visible and restarts the shared timer, whose interval is also the balloon
 * duration. On each tick the icon is hidden if AutoHideIcon is set.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Threading;
using System.ServiceModel;
using SelveNor.Wcf;
using System.IO.Compression;
using SelveNor.Settings;

namespace SelveNor
{
	class NotifyIconUI : IUiHelper
	{
		readonly NotifyIcon icon;
		readonly Form host;
		readonly System.Windows.Forms.Timer timeoutTimer;

		public NotifyIconUI(NotifyIcon icon, Form hostForm, System.Windows.Forms.Timer timer)
		{
			this.icon = icon;
			this.host = hostForm;
			this.timeoutTimer = timer;
			timeoutTimer.Tick += TimeoutTimer_Tick;
		}

		public bool AutoHideIcon { get; set; }

		void TimeoutTimer_Tick(object sender, EventArgs e)
		{
			Utils.ExecuteAndLogError(() =>
				{
					if (!AutoHideIcon)
						return;

					if (host.IsDisposed)
						return;

					if (host.InvokeRequired)
					{
						// Re-runs the whole handler on the form's thread, so the checks above run
						// again there.
						host.Invoke(new Action(() => { TimeoutTimer_Tick(sender, e); }));
						return;
					}

					if (icon.Visible)
						icon.Visible = false;
				});
		}

		public void SetMainUIThread(Thread thread)
		{
			// Do nothing
		}

		void ShowMessage(ToolTipIcon showIcon, string text)
		{
			Utils.ExecuteAndLogError(() =>
			{
				if (host.IsDisposed)
					return;

				if (host.InvokeRequired)
				{
					host.Invoke(new Action(() => { ShowMessage(showIcon, text); }));
					return;
				}

				if (!icon.Visible)
					icon.Visible = true;

				icon.BalloonTipIcon = showIcon;
				icon.BalloonTipText = text;

				// Stop then Start restarts the countdown, so a new message pushes back the
				// auto-hide.
				timeoutTimer.Stop();

				icon.ShowBalloonTip(timeoutTimer.Interval);

				timeoutTimer.Start();
			});
		}

		public void UiNotifyError(NativeWindowInfo windowInfo, string message)
		{
			ShowMessage(ToolTipIcon.Error, message);
		}

		public void UiNotifyError(NativeWindowInfo windowInfo, Exception ex)
		{
			ShowMessage(ToolTipIcon.Error, ex?.Message);
		}

		public void UiNotifyInformation(NativeWindowInfo windowInfo, string message)
		{
			ShowMessage(ToolTipIcon.Info, message);
		}

		public void UiShowWarning(NativeWindowInfo windowInfo, string message)
		{
			ShowMessage(ToolTipIcon.Warning, message);
		}
	}
}
