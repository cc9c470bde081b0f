using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelveNor.Settings;
using SelveNor.Settings.ValueProviders;
using Xunit;

namespace SelveNor.Localization.Tests
{
    // Runs under Xvfb: the wait dialog is really shown over an owner form.
    public class WaitDialogTests : IDisposable
    {
        readonly Form owner = new Form();

        public WaitDialogTests()
        {
            // The policy the dialog reads: show at once instead of after 2 s.
            var factory = new ClassFactory(null);
            factory.Register<ISharedSettingsValueProvider>(new ResponseDictionarySettingsProvider(
                new Dictionary<string, object> { { "WaitFormDialog.WaitBeforeShowTimeoutms", 0 } }));
            ClassFactory.Instance = factory;
            owner.Show();
        }

        public void Dispose() => owner.Dispose();

        [Fact]
        public void TaskRunsToCompletionUnderTheDialog()
        {
            var shown = false;
            var watch = new System.Windows.Forms.Timer { Interval = 50 };
            watch.Tick += (s, e) => shown |= Application.OpenForms.OfType<frmWait>().Any(f => f.Visible);
            watch.Start();

            var task = Task.Delay(700);
            task.ExecuteTaskAndWait(owner, true);
            watch.Dispose();

            Assert.True(task.IsCompleted);
            Assert.True(shown);
        }

        [Fact]
        public void CancelButtonCancelsTheTask()
        {
            var click = new System.Windows.Forms.Timer { Interval = 300 };
            click.Tick += (s, e) => Application.OpenForms.OfType<frmWait>().FirstOrDefault(f => f.Visible)?.CancelButton.PerformClick();
            click.Start();

            using (var waitCancel = new TaskWaitCancellable())
            using (var dialog = BasicFormUtils.CreateWaitDialog())
            {
                waitCancel.Start(token => { while (!token.IsCancellationRequested) Thread.Sleep(20); });
                dialog.SetCompleted(waitCancel);
                dialog.ShowDialog(owner);
                click.Dispose();

                Assert.True(dialog.IsCanceled);
                Assert.True(waitCancel.Token.IsCancellationRequested);
            }
        }
    }
}
