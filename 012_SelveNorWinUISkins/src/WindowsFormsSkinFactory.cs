/*
 * Registers the built-in Windows Forms skins and ties the disposal of each skin to its form. Every
 * skin's base constructor calls RegisterDispose, which files the skin under the control's form, or
 * under the component itself when there is no form yet, and hooks that key's Disposed event.
 * f_Disposed then disposes everything filed under the key and drops the entry. The map is static
 * and shared by all skins.
 */
namespace SelveNor.WinUI.Skins
{
  using System;
  using System.Collections.Generic;
  using System.Windows.Forms;

  public static class WindowsFormsSkinFactory
  {
    public static void Register()
    {
      var f = SkinFactory.Instance;

      // register Windows.Forms providers
      f.RegisterSkinBuilder<ISkinButton, System.Windows.Forms.Button, System.Windows.Forms.Control>(
        (b, c) => new WinButtonSkin(b, c));
      f.RegisterSkinBuilder<ISkinDateValueSelector, DateTimePicker, System.Windows.Forms.Control>(
        (b, c) => new WinDateTimePickerSkin(b, c));
      f.RegisterSkinBuilder<ISkinOptionSelector, CheckBox, System.Windows.Forms.Control>(
        (b, c) => new WinCheckBoxSelectorSkin(b, c));
      f.RegisterSkinBuilder<ISkinListSelector, ComboBox, System.Windows.Forms.Control>(
        (b, c) => new WinComboBoxSkin(b, c));
      f.RegisterSkinBuilder<ISkinMultipleSelector, System.Windows.Forms.ListView, System.Windows.Forms.Control>(
        (b, c) => new WinListViewSkin(b, c));
      f.RegisterSkinBuilder<ISkinProgressIndicator, System.Windows.Forms.ProgressBar, System.Windows.Forms.Control>(
        (b, c) => new WinProgressBarSkin(b, c));
      f.RegisterSkinBuilder<ISkinButton, System.Windows.Forms.ToolStripMenuItem, System.Windows.Forms.ToolStripMenuItem>(
        (b, c) => new WinToolStripMenuItemSkin(b, c));
      // Labels get the plain control element: the label itself is wrapped, and the container
      // argument is ignored.
      f.RegisterSkinBuilder<ISkinElement, System.Windows.Forms.Label, System.Windows.Forms.Control>(
        (b, c) => new WinControlSkinElement(b));
    }

    /// <summary>
    /// Skips registration when the control's form is already disposed. Example: a button on a live
    /// form is filed under the form, while a control not yet placed on a form is filed under
    /// itself. A skin already in the list is not added again, but Disposed is hooked on every call.
    /// </summary>
    internal static void RegisterDispose(WinSkinElement el)
    {
      var d = el as IDisposable;
      if (d != null)
      {
        var ctrl = el.Element as System.Windows.Forms.Control;
        var f = ctrl == null ? null : ctrl.FindForm();
        System.ComponentModel.Component o = f;
        o = o ?? el.Element;
        if (o != null)
        {
          if (f == null || !f.IsDisposed)
          {
            o.Disposed += new EventHandler(f_Disposed);
            var l = new List<IDisposable>();
            if (!toDisposeByForm.ContainsKey(o))
            {
              l = new List<IDisposable>();
              toDisposeByForm[o] = l;
            }
            else
            {
              l = toDisposeByForm[o];
            }

            if (l.Contains(d) == false)
            {
              l.Add(d);
            }
          }
        }
      }
    }

    /// <summary>
    /// Disposes each skin filed under the sender, ignoring exceptions so the rest still run, then
    /// drops the entry and one Disposed subscription. A later call for the same key, from a
    /// repeated subscription, finds no entry and only unsubscribes.
    /// </summary>
    private static void f_Disposed(object sender, EventArgs e)
    {
      var c = sender as System.ComponentModel.Component;
      if (c != null)
      {
        if (toDisposeByForm.ContainsKey(c))
        {
          foreach (var o in toDisposeByForm[c])
          {
            try
            {
              o.Dispose();
            }
            catch { }
          }
          toDisposeByForm.Remove(c);
        }

        c.Disposed -= new EventHandler(f_Disposed);
      }
    }
    private static Dictionary<System.ComponentModel.Component, List<IDisposable>> toDisposeByForm = new Dictionary<System.ComponentModel.Component, List<IDisposable>>();
  }
}
