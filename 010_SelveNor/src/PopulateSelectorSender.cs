/*
 * Fills a sender-alias drop-down from shared settings and reads the user's choice back. Populate
 * collects the default alias first, then the other unique non-empty aliases, and shows the
 * selector, label and optional checkbox only when there are at least two. Item 0 of the control is
 * a "default selection" entry, so the senders array is offset by one from the control's items.
 * Sender and TreatAsDefault undo that offset when reading the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SelveNor.Settings;
using SelveNor.WinUI.Skins;

namespace SelveNor
{
    internal class PopulateSelectorSender
    {
        private readonly ISkinElement _label;
        private readonly ISkinListSelector _sender;
        private readonly CheckBox _checkBox;
        /// <summary>
        /// Null while the selector is hidden; otherwise holds the aliases without the leading
        /// default entry.
        /// </summary>
        private string[] senders;

        public PopulateSelectorSender(ISkinListSelector sender, ISkinElement label, CheckBox checkBox)
        {
            _label = label;
            _sender = sender;
            _checkBox = checkBox;
        }

        /// <summary>
        /// Creates the skin wrappers for the raw selector and label through SkinFactory; the
        /// checkbox is used as given and may be null.
        /// </summary>
        public static PopulateSelectorSender Create<TS, TE>(TS selector, TE label, CheckBox checkbox)
        {
            ISkinElement wLabel;
            ISkinListSelector wSender;
            SkinFactory.Instance.Create(selector, out wSender);
            SkinFactory.Instance.Create(label, out wLabel);
            return new PopulateSelectorSender(wSender, wLabel, checkbox);
        }

        public bool Populate(SharedSettings settings)
        {
            return Populate(settings, settings.PreferredSenderAlias);
        }

        public string Sender
        {
            get
            {
                if (senders == null) return null;
                if (_sender.SelectedIndex <= 0) return null;
                // For example, with items ["Default", "a", "b"] and SelectedIndex 2, this returns
                // senders[1], which is "b".
                return senders[_sender.SelectedIndex - 1];
            }
        }

        public bool TreatAsDefault
        {
            get
            {
                return _checkBox != null &&
                       !string.IsNullOrEmpty(Sender) &&
                       _checkBox.Checked;
            }
        }

        /// <summary>
        /// The local list shadows the senders field and is copied into it before the default entry
        /// is inserted.
        /// </summary>
        public bool Populate(SharedSettings settings, string sender)
        {
            var senders = new List<string>();
            if (!string.IsNullOrEmpty(settings.DefaultSenderAlias)) senders.Add(settings.DefaultSenderAlias);
            if (settings.SenderAliases != null)
            {
                foreach (var wS in settings.SenderAliases)
                {
                    if (!string.IsNullOrEmpty(wS) && !senders.Contains(wS)) senders.Add(wS);
                }
            }
            if (senders.Count > 1)
            {
                this.senders = senders.ToArray();
                senders.Insert(0, Utils.Messages.DefaultSelection);
                _sender.SetItems(senders.ToArray());
                // IndexOf gives -1 for a null or unlisted alias, and Math.Max turns that into the
                // default entry at 0.
                _sender.SelectedIndex = Math.Max(0, senders.IndexOf(sender));
                _label.SetVisible(true);
                ((ISkinElement)_sender).SetVisible(true);
                if (_checkBox != null)
                {
                    UpdateCheckboxEnabled();
                    // Checked only when a real alias is selected and the settings mark the
                    // preferred sender as the default.
                    _checkBox.Checked = _sender.SelectedIndex > 0 && settings.PreferredSenderIsDefault;
                    _checkBox.Visible = true;
                }
                return true;
            }
            else
            {
                _label.SetVisible(false);
                ((ISkinElement)_sender).SetVisible(false);
                if (_checkBox != null)
                {
                    _checkBox.Checked = false;
                    _checkBox.Visible = false;
                }
                this.senders = null;
                return false;
            }
        }

        /// <summary>
        /// The checkbox applies only to a real alias, so it is enabled only when an item past the
        /// default entry is selected.
        /// </summary>
        public void UpdateCheckboxEnabled()
        {
            if (_checkBox != null)
            {
                _checkBox.Enabled = _sender.SelectedIndex > 0;
            }
        }
    }
}
