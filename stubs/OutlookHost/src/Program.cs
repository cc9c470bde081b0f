// Stand-in for the Outlook host: loads the add-in (AddinModule) as Outlook does through Add-in Express, opens compose
// windows on new mails, lets the user click ribbon controls and press keys, sends, and prints mails and ribbon state.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AddinExpress.MSO;
using SelveNor.DragDropHooks;
using SelveNor.ItemContainers;
using SelveNor.OfficeRibbon;
using SelveNor.OutlookModel;
using Microsoft.Office.Interop.Outlook;
using Application = Microsoft.Office.Interop.Outlook.Application;

namespace SelveNor.OutlookHost
{
    /// <summary>
    /// Verbs from the command line and from a script, which a background thread reads, go into one
    /// queue. They run one at a time on the STA thread that hosts the add-in, and each prints "ok"
    /// or "error"; the exit code is 1 if any verb failed and 2 on bad usage. Unlike Outlook's own
    /// message loop, window messages are pumped only through DoEvents: while the queue is empty,
    /// during wait, or inside a modal box. A timer or posted call of the add-in runs only at those
    /// times.
    /// </summary>
    public static class Program
    {
        public const string Usage =
@"OutlookHost.exe [--account ADDRESS] [VERB ARGS...] [--script FILE|-]
verbs: new | to ADDRESS | cc ADDRESS | subject TEXT | body TEXT | signature TEXT | attach PATH | copy PATH (file to the clipboard)
       click ID | check ID on|off | select ID INDEX | command IDMSO | key KEYS (e.g. Ctrl+V)
       send | print | ribbon | ribbonxml RIBBONID | wait SECONDS | quit
       answer BUTTON (the user's click, e.g. Yes, in the next message box or dialog the add-in shows)
       drop PATH (drags the file onto the compose window)
A script has one verb a line; the last argument takes the rest of the line. Outlook quits at the end.";

        private static readonly Dictionary<string, int> Arity = new Dictionary<string, int>
        {
            { "new", 0 }, { "to", 1 }, { "cc", 1 }, { "subject", 1 }, { "body", 1 }, { "signature", 1 }, { "attach", 1 }, { "copy", 1 },
            { "click", 1 }, { "check", 2 }, { "select", 2 }, { "command", 1 }, { "key", 1 }, { "send", 0 },
            { "print", 0 }, { "ribbon", 0 }, { "ribbonxml", 1 }, { "wait", 1 }, { "quit", 0 }, { "answer", 1 }, { "drop", 1 },
        };

        [STAThread]
        public static int Main(string[] args)
        {
            var commands = new BlockingCollection<string[]>();
            string account = "me@example.com", script = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--account" || args[i] == "--script")
                {
                    if (i + 1 == args.Length) { Console.Error.WriteLine(Usage); return 2; }
                    if (args[i] == "--account") account = args[++i]; else script = args[++i];
                }
                else if (Arity.TryGetValue(args[i], out int n) && i + n < args.Length)
                {
                    commands.Add(args.Skip(i).Take(n + 1).ToArray());
                    i += n;
                }
                else { Console.Error.WriteLine(Usage); return 2; }
            }
            // Outlook's UI thread: a message loop with the WinForms context, as Office gives its add-ins.
            System.Windows.Forms.Application.EnableVisualStyles();
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var host = new Host(account);
            new Thread(() =>
            {
                using (var reader = script == null ? null : script == "-" ? Console.In : new StreamReader(script))
                {
                    for (string line; reader != null && (line = reader.ReadLine()) != null;)
                    {
                        var parts = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length > 0 && !parts[0].StartsWith("#"))
                        {
                            int n = Arity.TryGetValue(parts[0], out int a) ? a : 0;
                            var rest = parts.Length > 1 ? parts[1].Split(new[] { ' ' }, Math.Max(n, 1), StringSplitOptions.RemoveEmptyEntries) : new string[0];
                            commands.Add(new[] { parts[0] }.Concat(rest).ToArray());
                        }
                    }
                }
                commands.CompleteAdding();
            }) { IsBackground = true }.Start();
            int status = 0;
            while (!host.Quitted && !commands.IsCompleted)
            {
                if (!commands.TryTake(out string[] command, 50))
                {
                    System.Windows.Forms.Application.DoEvents();
                    continue;
                }
                try
                {
                    host.Run(command);
                    Console.WriteLine("ok " + command[0]);
                }
                catch (System.Exception ex)
                {
                    status = 1;
                    Console.WriteLine("error " + command[0] + ": " + ex.Message);
                }
            }
            host.Quit();
            return status;
        }
    }

    /// <summary>The Outlook host: the Outlook stand-in with the add-in loaded into it.</summary>
    public sealed class Host
    {
        private const string ComposeRibbon = "Microsoft.Outlook.Mail.Compose";
        private readonly Application outlook = new Application();
        private readonly ADXAddinModule module;
        private string answer;

        public Host(string account)
        {
            outlook.Session.AddAccount(account);
            // Office creates the add-in's module (Add-in Express finds it by its registered type) and connects it.
            module = new AddinModule();
            module.ConnectToHost(outlook);
            module.RaiseAddinInitialize();
            module.LoadRibbon("Microsoft.Outlook.Explorer");
            module.RaiseAddinStartupComplete();
            outlook.Explorers[1].Activate();
            // The user: clicks the answer given in the first box that shows one (modal boxes run this UI thread's loop).
            var user = new System.Windows.Forms.Timer { Interval = 100 };
            // Unlike a real user, this one sees only buttons placed directly on a visible form,
            // not buttons nested in panels or other containers. It matches the button text with
            // "&" removed against the answer, and it clears the answer once it has clicked.
            user.Tick += (s, e) =>
            {
                var button = System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Visible)
                    .SelectMany(f => f.Controls.OfType<Button>()).FirstOrDefault(b => answer != null && b.Text.Replace("&", "") == answer);
                answer = button == null ? answer : null;
                button?.PerformClick();
            };
            user.Start();
        }

        public bool Quitted { get; private set; }

        private object Window => outlook.ActiveWindow();

        private MailItem Mail => (outlook.ActiveWindow() as Inspector)?.CurrentItem as MailItem
                                 ?? throw new InvalidOperationException("no mail is open");

        public void Run(string[] c)
        {
            switch (c[0])
            {
                case "new":
                    ((MailItem)outlook.CreateItem(OlItemType.olMailItem)).Display();
                    LoadComposeRibbon();
                    break;
                case "to":
                case "cc":
                    Mail.Recipients.Add(c[1]).Type = (int)(c[0] == "to" ? OlMailRecipientType.olTo : OlMailRecipientType.olCC);
                    break;
                case "subject":
                    Mail.Subject = c[1];
                    break;
                case "body":
                    Mail.HTMLBody = Mail.HTMLBody.Replace("</body>", System.Net.WebUtility.HtmlEncode(c[1]) + "</body>");
                    break;
                case "signature":
                    // Insert > Signature: the Word editor's markup, the paragraph kept before it and the bookmark
                    Mail.HTMLBody = Mail.HTMLBody.Replace("</body>", "<p class=MsoNormal><o:p>&nbsp;</o:p></p><p class=MsoNormal><a name='_MailAutoSig'>" +
                        "<span style='mso-no-proof:yes'>" + System.Net.WebUtility.HtmlEncode(c[1]) + "</span></a><o:p></o:p></p></body>");
                    break;
                case "attach":
                    Mail.Attachments.Add(Path.GetFullPath(c[1]));
                    break;
                case "copy":
                    Clipboard.SetFileDropList(new StringCollection { Path.GetFullPath(c[1]) });
                    break;
                case "click":
                case "check":
                    var control = Control(c[1]);
                    control.DoClick(Window, c[0] == "check" && c[2] == "on");
                    break;
                case "select":
                    ((ADXRibbonListControl)Control(c[1])).Select(int.Parse(c[2]), Window);
                    break;
                case "command":
                    Console.WriteLine(module.ExecuteRibbonCommand(c[1], Window) ? "built-in command cancelled by the add-in" : "built-in command runs");
                    break;
                case "key":
                    Console.WriteLine(module.PressShortcut(c[1]) ? "shortcut taken by the add-in" : "shortcut not taken");
                    break;
                case "send":
                    var mail = Mail;
                    mail.Send();
                    Console.WriteLine(mail.Sent ? "sent" : "send cancelled");
                    break;
                case "print":
                    Print(outlook.ActiveWindow() is Inspector ? Mail : outlook.SentMails.LastOrDefault());
                    break;
                case "ribbon":
                    PrintRibbon();
                    break;
                case "ribbonxml":
                    Console.WriteLine(module.LoadedRibbons.TryGetValue(c[1], out string xml) ? xml : "not loaded");
                    break;
                case "wait":
                    for (var until = DateTime.Now.AddSeconds(double.Parse(c[1])); DateTime.Now < until; Thread.Sleep(20))
                    {
                        System.Windows.Forms.Application.DoEvents();
                    }
                    break;
                case "answer":
                    answer = c[1];
                    break;
                case "drop":
                    Console.WriteLine(Drop(Path.GetFullPath(c[1])) ? "drop taken by the add-in" : "drop not taken");
                    break;
                case "quit":
                    Quit();
                    break;
                default:
                    throw new ArgumentException(Program.Usage);
            }
        }

        /// <summary>
        /// A file dropped on the compose window. OLE (ole32), which calls the drop target the add-in registers on the
        /// window, is not here: the host calls the add-in's drop callback for the window's item as that target does
        /// (DropTarget.ProcessOleDrop). With the policy NoInterceptDragDrop the add-in registers none and Outlook
        /// attaches the file itself.
        /// </summary>
        private bool Drop(string path)
        {
            var logic = (MainLogic)ClassFactory.Instance.CreatePolicy<IRibbonStructureLogic>();
            if (logic.SettingsProvider.CurrentSettings.NoInterceptDragDrop)
            {
                Mail.Attachments.Add(path);
                return false;
            }
            using (var hook = new DragDropHandlerServices { MainLogic = logic, MainModule = (AddinModule)module }.CreateItemEventHook())
            {
                IDropTargetCallback callback = new DropFileCallback(Mail, hook.AttachmentProcessor);
                return callback.CanProcessDropFiles && callback.ProcessDropFiles(new[] { new FileSourceAttachment(new FileInfo(path)) });
            }
        }

        /// <summary>Outlook loads the compose ribbon when the first compose window opens.</summary>
        private void LoadComposeRibbon()
        {
            if (!module.LoadedRibbons.ContainsKey(ComposeRibbon))
            {
                module.LoadRibbon(ComposeRibbon);
            }
        }

        private ADXRibbonCustomControl Control(string id)
        {
            var control = module.FindRibbonControl(id) ?? throw new ArgumentException("no ribbon control " + id);
            if (!(bool)control.GetProperty(ADXRibbonControlPropertyType.Visible, Window) || !(bool)control.GetProperty(ADXRibbonControlPropertyType.Enabled, Window))
            {
                throw new InvalidOperationException(id + " is hidden or disabled");
            }
            return control;
        }

        public void Quit()
        {
            if (!Quitted)
            {
                Quitted = true;
                outlook.Quit();
                module.RaiseAddinBeginShutdown();
                module.RaiseAddinFinalize();
            }
        }

        private static void Print(MailItem mail)
        {
            if (mail == null)
            {
                Console.WriteLine("no mail");
                return;
            }
            Console.WriteLine($"mail: subject={mail.Subject} sent={mail.Sent}");
            foreach (Recipient r in mail.Recipients)
            {
                Console.WriteLine($"recipient: {(OlMailRecipientType)r.Type} {r.Address}");
            }
            foreach (Attachment a in mail.Attachments)
            {
                Console.WriteLine($"attachment: {a.FileName} {a.Size} bytes");
            }
            Console.WriteLine("body: " + mail.Body.Replace("\r\n", "\n").Replace("\n", "\n      "));
            Console.WriteLine("html: " + mail.HTMLBody);
        }

        private void PrintRibbon()
        {
            var group = module.FindRibbonControl("SelveNor_SendMessage_Group");
            foreach (var control in Flatten(group))
            {
                var line = $"ribbon: {control.Id} visible={control.GetProperty(ADXRibbonControlPropertyType.Visible, Window)}" +
                           $" enabled={control.GetProperty(ADXRibbonControlPropertyType.Enabled, Window)}" +
                           $" caption=\"{control.GetProperty(ADXRibbonControlPropertyType.Caption, Window)}\"";
                if (control is ADXRibbonCheckBox)
                {
                    line += $" pressed={control.GetProperty(ADXRibbonControlPropertyType.Pressed, Window)}";
                }
                if (control is ADXRibbonListControl)
                {
                    line += $" selected={control.GetProperty(ADXRibbonControlPropertyType.SelectedItemIndex, Window)}";
                }
                Console.WriteLine(line);
            }
        }

        private static IEnumerable<ADXRibbonCustomControl> Flatten(ADXRibbonCustomControl control)
        {
            yield return control;
            foreach (var child in ((IEnumerable<ADXRibbonCustomControl>)control.Controls ?? new ADXRibbonCustomControl[0])
                     .SelectMany(Flatten))
            {
                yield return child;
            }
        }
    }
}
