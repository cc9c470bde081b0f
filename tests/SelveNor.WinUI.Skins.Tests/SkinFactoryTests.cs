/*
 * Checks that the skin factory, once the constructor has registered both the WinForms and the
 * numeric-editor skin factories, wraps concrete controls behind skin interfaces that relay clicks,
 * values and resources. xUnit creates a new instance for each test, so each test gets its own
 * form, which is disposed afterwards.
 */
using System;
using System.Windows.Forms;
using Infragistics.Win.UltraWinEditors;
using Xunit;

namespace SelveNor.WinUI.Skins.Tests
{
    // Runs under Xvfb: the controls sit on a shown form. The registration is the call the program's start makes.
    public class SkinFactoryTests : IDisposable
    {
        readonly Form form = new Form();

        public SkinFactoryTests()
        {
            WindowsFormsSkinFactory.Register();
            InfragisticsFormSkinFactory.Register();
        }

        public void Dispose() => form.Dispose();

        [Fact]
        public void ButtonSkinFiresItsActionOnClickAndDisablesTheButton()
        {
            var button = new Button();
            form.Controls.Add(button);
            // The form is shown before the click because PerformClick does nothing on a button
            // that is not visible.
            form.Show();
            SkinFactory.Instance.Create<ISkinButton, Button>(button, out var skin);
            var actions = 0;
            skin.Action += (s, e) => actions++;

            button.PerformClick();
            // Disabling happens after the click, so the single counted action comes from the click
            // alone.
            skin.SetEnabled(false);

            Assert.Equal(1, actions);
            Assert.False(button.Enabled);
        }

        [Fact]
        public void NumericEditorSkinClampsTheValueIntoItsRange()
        {
            var editor = new UltraNumericEditor();
            form.Controls.Add(editor);
            SkinFactory.Instance.Create<ISkinIntValueEditor, UltraNumericEditor>(editor, out var skin);
            var actions = 0;
            skin.Action += (s, e) => actions++;
            skin.MinValue = 1;
            skin.MaxValue = 10;

            // 25 is above MaxValue 10, so the skin stores 10 in both the editor and its own Value,
            // and the change raises Action at least once.
            skin.Value = 25;

            Assert.Equal(10, editor.Value);
            Assert.Equal(10, skin.Value);
            Assert.True(actions > 0);
        }

        [Fact]
        public void ProgressControlSkinFindsASkinForEachControlAndLoadsItsResources()
        {
            var panel = new ProgressControlSkin();
            form.Controls.Add(panel);
            IProgressControlSkin skin = panel;

            Assert.NotNull(skin.SendBox);
            Assert.NotNull(skin.ItemsSelector);
            Assert.NotNull(skin.ProgressTotal);
            Assert.NotNull(skin.SecurityModeSelector);
            // The checkbox text is set from loaded resources, so finding the expected caption by
            // control name shows that loading ran.
            Assert.Equal("Create ZIP archive", panel.Controls.Find("chkCreateZipArchive", true)[0].Text);
        }
    }
}
