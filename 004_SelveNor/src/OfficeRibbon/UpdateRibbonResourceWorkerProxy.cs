/*
 * Applies captions and resources to ribbon controls and to every copy of them known to
 * RibbonStructureHandler. Worker and RibbonStructureHandler are set through properties and must
 * both be assigned before any method runs. GetAllCopies yields the original control first and then
 * each copy, so the ApplyResources overloads and caption updates reach every instance of a control
 * alike.
 */
using System.Collections.Generic;
using AddinExpress.MSO;

using SelveNor.Services.UiServices;

namespace SelveNor.OfficeRibbon
{
	class UpdateRibbonResourceWorkerProxy
	{
		public UpdateRibbonResourceWorker Worker { get; set; }
		public RibbonStructureHandler RibbonStructureHandler { get; set; }

		public void ApplyMappedSecurityOptionResources()
		{
			// Each entry maps a ribbon control (key) to an option value. Its caption is looked up
			// once and then copied to the control and all its copies.
			foreach (var optionItem in RibbonStructureHandler.TabSendRibbonOptionConverter.AllRibbonItems)
			{
				var caption = Worker.GetCaption(optionItem.Value);

				foreach (var control in GetAllCopies(optionItem.Key))
				{
					control.Caption = caption;
				}
			}
		}

		public IEnumerable<T> GetAllCopies<T>(T source) where T : ADXRibbonCustomControl
		{
			yield return source;

			foreach (var copy in RibbonStructureHandler.GetCopiesOf(source))
			{
				// The cast assumes every copy has the source's type; a copy of another type throws
				// InvalidCastException.
				yield return (T)copy;
			}
		}

		public void ApplyResourcesToAutoUploadSelector(ADXRibbonGallery gallery)
		{
			// Only the gallery passed in is updated, not its copies.
			Worker.ApplyResources(gallery, JaldeTroGalleryType.ManualOverrideAttachAll);
		}

		public void ApplyResourcesToSecuritySelector(ADXRibbonGallery gallery, ADXRibbonCheckBox checkBox)
		{
			foreach (var currentCheckBox in GetAllCopies(checkBox))
			{
				Worker.ApplyResources(currentCheckBox, SelveNorCheckboxType.RequireAuthentication);
			}

			foreach (var currentGallery in GetAllCopies(gallery))
			{
				Worker.ApplyResources(currentGallery, JaldeTroGalleryType.SecuritySelector);
			}

			var securitySelectorItemCount = RibbonStructureHandler.GetSecuritySelectorItemCount();

			// Item captions are set by position. A copy with fewer items skips the missing
			// indexes: with a count of 3, a gallery holding 2 items gets captions at 0 and 1 only.
			for (int index = 0; index < securitySelectorItemCount; index++)
			{
				var caption = RibbonStructureHandler.GetSecuritySelectorCaptionByIndex(index);

				foreach (var currentGallery in GetAllCopies(gallery))
				{
					if (currentGallery.Items.Count > index)
					{
						currentGallery.Items[index].AsRibbonItem.Caption = caption;
					}
				}
			}
		}

		public void ApplyResources(ADXRibbonGroup source)
		{
			foreach (var group in GetAllCopies(source))
			{
				Worker.ApplyResources(group);
			}
		}

		public void ApplyResources(ADXRibbonDialogBoxLauncher source)
		{
			foreach (var launcher in GetAllCopies(source))
			{
				Worker.ApplyResources(launcher);
			}
		}

		public void ApplyResources(ADXRibbonSplitButton source)
		{
			foreach (var control in GetAllCopies(source))
			{
				Worker.ApplyResources(control);
			}
		}

		public void ApplyResources(ADXRibbonButton source, JaldeTroUiCommand command)
		{
			foreach (var control in GetAllCopies(source))
			{
				Worker.ApplyResources(control, command);
			}
		}

		public void ApplyResources(ADXRibbonMenu source)
		{
			foreach (var control in GetAllCopies(source))
			{
				Worker.ApplyResources(control);
			}
		}
	}
}
