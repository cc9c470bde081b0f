/*
 * Routes ribbon clicks to the command dispatcher and builds Outlook item contexts from ribbon or
 * window COM objects. Each click resolves to an action from an override id or the control id. The
 * dispatcher first tries the action without context, and only then with a wrapper built around the
 * explorer or inspector hosting the control. The dispatcher is created on first use and shared by
 * all later calls.
 */
using AddinExpress.MSO;
using AddinExpress.MSO.Inspector;

using Microsoft.Office.Interop.Outlook;

using _Explorer = Microsoft.Office.Interop.Outlook._Explorer;
using _Inspector = Microsoft.Office.Interop.Outlook._Inspector;

using SelveNor.ItemContainers;
using SelveNor.Settings;
using SelveNor.Dispatcher;

namespace SelveNor.OfficeRibbon
{
	class RibbonCommandsHandler
	{
		readonly UiExecutorHelper _executionHelper;
		MainLogicCommandDispatcher _commandDispatcher;

		public bool InlineResponseSupported { get; set; } = true;

		public RibbonCommandsHandler(UiExecutorHelper executorHelper)
		{
			_executionHelper = executorHelper;
		}

		public ConfigurableRibbonHandler RibbonHelper { get; set; }

		public void ConfigurableRibbonElement_OnClick(object sender, IRibbonControl control, bool pressed)
		{
			// Dispatch runs through ExecuteAndNotifyError, so failures are handled by the helper
			// rather than escaping the ribbon callback.
			_executionHelper.ExecuteAndNotifyError(() => DispatchClickInner(sender, control));
		}

		MainLogicCommandDispatcher CommandDispatcher
		{
			get
			{
				// Created through ClassFactory on first access; later accesses reuse the same
				// instance.
				if (_commandDispatcher == null)
				{
					ClassFactory.Create(out _commandDispatcher, true);
				}

				return _commandDispatcher;
			}
		}

		public bool ExecuteUiDialogAttachFile(IRibbonControl control)
		{
			var result = CommandDispatcher.ActionRunSecureAttach.RunSecureAttach(
				GetContextWrapper(control),
				AttachFilesMode.SpecifiedFilesOnly,
				SecureAttachMode.InterceptedOutlookUiCommand);

			// Any status other than DidNothing counts as handled.
			return result != AttachRunStatus.DidNothing;
		}

		bool DispatchClickInner(object sender, IRibbonControl control)
		{
			// An override id from RibbonHelper takes precedence; when RibbonHelper is null or
			// returns null, control.Id is used.
			var commandAction = RibbonConventions.GetRibbonAction(RibbonHelper?.PickOverrideId(sender) ?? control.Id);

			if (commandAction == RibbonCommandAction.Unknown)
			{
				return false;
			}

			// A window context is built only when the context-free dispatch reports false.
			if (CommandDispatcher.DispatchClick(commandAction))
			{
				return true;
			}

			var contextWrapper = GetContextWrapper(control);

			// A control hosted by neither an explorer nor an inspector yields null, and the click
			// is reported as unhandled.
			if (contextWrapper == null)
			{
				return false;
			}

			return CommandDispatcher.DispatchClick(commandAction, contextWrapper);
		}

		public IOutlookItemContext GetContextWrapper(IRibbonControl control)
		{
			return GetContextWrapperFromComContext(control.Context);
		}

		public IOutlookItemContext GetContextWrapper(IOutlookWindowContext windowContext)
		{
			return GetContextWrapperFromComContext(windowContext.ComWindow);
		}

		IOutlookItemContext GetContextWrapperFromComContext(object comContext)
		{
			_Explorer asInlineResponse;
			_Inspector asInspector;

			// The explorer check comes first, so an explorer host is treated as an inline
			// response. With this flag off, explorer contexts fall through and return null.
			if (InlineResponseSupported)
			{
				asInlineResponse = comContext as _Explorer;

				if (asInlineResponse != null)
				{
					return new InlineResponseContextWrapper(asInlineResponse);
				}
			}

			asInspector = comContext as _Inspector;

			if (asInspector != null)
			{
				return new InspectorContextWrapper(asInspector);
			}

			return null;
		}
	}
}
