/*
 * Groups ribbon control ids by the command action that RibbonConventions assigns to them, and
 * hands out fresh ids for markup elements that carry the same action. CollectKnownIds walks an ADX
 * tab's groups and their nested controls. It passes every non-blank id to Register, which files
 * the id under its action in a set of ids that differ only by the "_wrapped" suffix. PickId maps a
 * markup id to its action, asks the first set registered for that action for a new id, and caches
 * the answer per source id, null included. The ids must therefore be collected before PickId runs,
 * because a null returned early stays cached.
 */
using AddinExpress.MSO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelveNor.OfficeRibbon
{
	class ButtonIdCollection
	{
		/// <summary>
		/// Keyed by action. Each list holds one entry per distinct core id seen for that action, in
		/// registration order, so index 0 is the first core id registered.
		/// </summary>
		readonly Dictionary<RibbonCommandAction, List<EquivalentComponents>> collectedComponents = new Dictionary<RibbonCommandAction, List<EquivalentComponents>>();
		/// <summary>
		/// Maps a source id to whatever PickId returned for it, null included. Repeated lookups of
		/// one source id give the same answer and do not use up another generated id.
		/// </summary>
		readonly Dictionary<string, string> cachedPickedIds = new Dictionary<string, string>();

		public void Register(string id)
		{
			var action = RibbonConventions.GetRibbonAction(id);
			// Ids without a recognised action are ignored and nothing is stored for them.
			if (action != RibbonCommandAction.Unknown)
			{
				List<EquivalentComponents> equivalentComponentsList;
				if (collectedComponents.ContainsKey(action))
				{
					equivalentComponentsList = collectedComponents[action];
				}
				else
				{
					equivalentComponentsList = new List<EquivalentComponents>();
					collectedComponents.Add(action, equivalentComponentsList);
				}

				var matched = false;
				// An id joins the first set whose core id it matches once "_wrapped" is stripped,
				// so "Send_wrapped" joins the set of "Send". Otherwise it starts a new set.
				foreach (var equivalentComponents in equivalentComponentsList)
				{
					if (equivalentComponents.Register(id))
					{
						matched = true;
						break;
					}
				}

				if (!matched)
				{
					equivalentComponentsList.Add(new EquivalentComponents(id));
				}
			}
		}

		public string PickId(string sourceId)
		{
			if (cachedPickedIds.ContainsKey(sourceId))
			{
				return cachedPickedIds[sourceId];
			}
			// The source id goes through RibbonConventions.GetRibbonId before its action is looked
			// up, whereas Register looks up the registered id directly.
			var action = RibbonConventions.GetRibbonAction(RibbonConventions.GetRibbonId(sourceId));
			string pickedId = null;
			if (action != RibbonCommandAction.Unknown && collectedComponents.ContainsKey(action))
			{
				// The id is always drawn from the first set for the action, whatever the source
				// id's own core id is, so all markup ids of one action share that set's suffix
				// chain.
				var pool = collectedComponents[action][0];
				pickedId = pool.GenerateNewId();
			}

			cachedPickedIds.Add(sourceId, pickedId);
			return pickedId;
		}

		void CollectKnownIds(string id)
		{
			CollectKnownIds(id, null);
		}

		/// <summary>
		/// Each custom control is tested against the As* views in the order below, and only the
		/// first non-null view is used. Containers (box, button group, drop down, gallery, menu,
		/// split button) recurse into their Controls, and the other kinds register only their own
		/// id.
		/// </summary>
		public void CollectKnownIds(string id, ADXRibbonControlCollection subControls)
		{
			if (!string.IsNullOrWhiteSpace(id))
			{
				Register(id);
			}

			if (subControls != null)
			{
				foreach (var ribbonControl in subControls.OfType<ADXRibbonCustomControl>())
				{
					var ribbonBox = ribbonControl.AsRibbonBox;
					if (ribbonBox != null)
					{
						this.CollectKnownIds(ribbonBox.Id, ribbonBox.Controls);
					}
					else
					{
						var ribbonButton = ribbonControl.AsRibbonButton;
						if (ribbonButton != null)
						{
							this.CollectKnownIds(ribbonButton.Id);
						}
						else
						{
							var ribbonButtonGroup = ribbonControl.AsRibbonButtonGroup;
							if (ribbonButtonGroup != null)
							{
								this.CollectKnownIds(ribbonButtonGroup.Id, ribbonButtonGroup.Controls);
							}
							else
							{
								var ribbonCheckBox = ribbonControl.AsRibbonCheckBox;
								if (ribbonCheckBox != null)
								{
									this.CollectKnownIds(ribbonCheckBox.Id);
								}
								else
								{
									var ribbonComboBox = ribbonControl.AsRibbonComboBox;
									if (ribbonComboBox != null)
									{
										this.CollectKnownIds(ribbonComboBox.Id);
									}
									else
									{
										var ribbonCommand = ribbonControl.AsRibbonCommand;
										if (ribbonCommand != null)
										{
											this.CollectKnownIds(ribbonCommand.Id);
										}
										else
										{
											var ribbonDialogBoxLauncher = ribbonControl.AsRibbonDialogBoxLauncher;
											if (ribbonDialogBoxLauncher != null)
											{
												this.CollectKnownIds(ribbonDialogBoxLauncher.Id);
											}
											else
											{
												var ribbonDropDown = ribbonControl.AsRibbonDropDown;
												if (ribbonDropDown != null)
												{
													this.CollectKnownIds(ribbonDropDown.Id, ribbonDropDown.Controls);
												}
												else
												{
													var ribbonEditBox = ribbonControl.AsRibbonEditBox;
													if (ribbonEditBox != null)
													{
														this.CollectKnownIds(ribbonEditBox.Id);
													}
													else
													{
														var ribbonGallery = ribbonControl.AsRibbonGallery;
														if (ribbonGallery != null)
														{
															this.CollectKnownIds(ribbonGallery.Id, ribbonGallery.Controls);
														}
														else
														{
															var ribbonItem = ribbonControl.AsRibbonItem;
															if (ribbonItem != null)
															{
																this.CollectKnownIds(ribbonItem.Id);
															}
															else
															{
																var ribbonLabel = ribbonControl.AsRibbonLabel;
																if (ribbonLabel != null)
																{
																	this.CollectKnownIds(ribbonLabel.Id);
																}
																else
																{
																	var ribbonMenu = ribbonControl.AsRibbonMenu;
																	if (ribbonMenu != null)
																	{
																		this.CollectKnownIds(ribbonMenu.Id, ribbonMenu.Controls);
																	}
																	else
																	{
																		var ribbonMenuSeparator = ribbonControl.AsRibbonMenuSeparator;
																		if (ribbonMenuSeparator != null)
																		{
																			this.CollectKnownIds(ribbonMenuSeparator.Id);
																		}
																		else
																		{
																			var ribbonSeparator = ribbonControl.AsRibbonSeparator;
																			if (ribbonSeparator != null)
																			{
																				this.CollectKnownIds(ribbonSeparator.Id);
																			}
																			else
																			{
																				var ribbonSplitButton = ribbonControl.AsRibbonSplitButton;
																				if (ribbonSplitButton != null)
																				{
																					this.CollectKnownIds(ribbonSplitButton.Id, ribbonSplitButton.Controls);
																				}
																			}
																		}
																	}
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Only the tab's group controls are visited, and the tab's own id is not registered.
		/// </summary>
		public void CollectKnownIds(ADXRibbonTab tab)
		{
			foreach (ADXRibbonCustomControl ribbonControl in tab.Controls)
			{
				var tabGroup = ribbonControl.AsRibbonGroup;
				if (tabGroup != null)
				{
					CollectKnownIds(tabGroup.Id, tabGroup.Controls);
				}
			}
		}

		/// <summary>
		/// Holds the ids that reduce to one core id, plus every id already handed out for it, so a
		/// generated id never repeats a known one.
		/// </summary>
		class EquivalentComponents
		{
			readonly string _coreId;

			/// <summary>
			/// The last id produced by GenerateNewId. It starts at the core id, and each call
			/// extends it.
			/// </summary>
			string currentId;

			private const string AdxWrappedSuffix = "_wrapped";

			public EquivalentComponents(string id)
			{
				this._coreId = ExtractRibbonId(id);
				// registeredIds is created by its field initializer, which runs before this
				// constructor body. Both the core id and the raw id are recorded, so neither can
				// be generated later.
				this.registeredIds.Add(_coreId);
				this.registeredIds.Add(id);
				this.currentId = _coreId;
			}

			private static string ExtractRibbonId(string id)
			{
				// Replace removes every occurrence, not just a trailing one, so
				// "a_wrapped_wrapped" becomes "a".
				return id.Replace(AdxWrappedSuffix, "");
			}

			private readonly HashSet<string> registeredIds = new HashSet<string>();

			public bool Register(string id)
			{
				var registeredId = ExtractRibbonId(id);
				if (registeredId == this._coreId)
				{
					registeredIds.Add(id);
					return true;
				}
				return false;
			}

			public string GenerateNewId()
			{
				// Appends the suffix until HashSet.Add reports a new entry. Example: with core
				// "Btn" and both "Btn" and "Btn_wrapped" registered, the first call tries
				// "Btn_wrapped", finds it taken and returns "Btn_wrapped_wrapped"; the next call
				// returns "Btn_wrapped_wrapped_wrapped".
				do
				{
					currentId = currentId + AdxWrappedSuffix;
				}
				while (registeredIds.Add(currentId) == false);
				return currentId;
			}
		}
	}
}
