/*
 * Runs an Office add-in from the console the way Office would and prints what it does. Main checks
 * the arguments, loads the add-in from a folder, runs a scripted session in Word, Outlook or
 * PowerPoint, then shuts the add-in down. Each Run method connects the add-in through Connect,
 * opens content, clicks ribbon controls by id and prints the ribbon and pane state after each
 * step. All steps share the static addin, factory and ribbon fields, so LoadAddin and the factory
 * must exist before Connect, and Click and Report act on whichever ribbon was set last.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using NetOffice.Host;
using NetOffice.Host.Outlook;
using NetOffice.Host.PowerPoint;
using NetOffice.Host.Word;
using NetOffice.OfficeApi.Native;
using NetOffice.Tools;
using NetOffice.Tools.Native;

namespace OfficeHost
{
    /// <summary>
    /// Does Office's part for the add-in, on the stand-in host: starts Word, Outlook or PowerPoint
    /// with a document made from a text file, loads the add-in by its ProgId and calls it as Office
    /// does, and prints what the add-in did.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Set once by LoadAddin and then cast to each add-in interface where it is needed; a cast
        /// throws InvalidCastException if the loaded type does not implement that interface.
        /// </summary>
        private static object addin;
        private static TaskPaneFactory factory;
        /// <summary>
        /// Replaced in RunOutlook for the read and compose windows, so Click and Report always act
        /// on the ribbon of the window handled last.
        /// </summary>
        private static Ribbon ribbon;

        public static int Main(string[] args)
        {
            // Returns 2 when there are fewer than two arguments, the application name is not one
            // of the three (compared lower-cased, so 'Word' passes) or the text file is missing;
            // the add-in folder is the optional third argument.
            if (args.Length < 2 || !new[] { "word", "outlook", "powerpoint" }.Contains(args[0].ToLowerInvariant()) || !File.Exists(args[1]))
            {
                Console.WriteLine("usage: OfficeHost word|outlook|powerpoint <text file> [add-in folder]");
                return 2;
            }

            var text = File.ReadAllText(args[1]);
            var name = Path.GetFileName(args[1]);
            var folder = args.Length > 2 ? args[2] : DefaultAddinFolder();
            LoadAddin(folder);
            factory = new TaskPaneFactory();

            switch (args[0].ToLowerInvariant())
            {
                case "word": RunWord(name, text); break;
                case "outlook": RunOutlook(name, text); break;
                default: RunPowerPoint(name, text); break;
            }

            // Shutdown comes after the whole scripted session, in Office's order: OnBeginShutdown,
            // then OnDisconnection with the host-shutdown mode, both given an empty custom array.
            Array custom = new object[0];
            ((IDTExtensibility2)addin).OnBeginShutdown(ref custom);
            ((IDTExtensibility2)addin).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            Say("Office: disconnected the add-in");
            return 0;
        }

        private static string DefaultAddinFolder()
        {
            // BaseDirectory is taken to be four levels below the root, e.g.
            // root/examples/OfficeHost/bin/Debug/ goes up to root; the build with the task-pane
            // control is preferred when its add-in dll exists, otherwise the plain add-in's
            // bin/Debug.
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
            var complete = Path.Combine(root, "GarnoRix.Addin.Control", "bin", "Debug");
            return File.Exists(Path.Combine(complete, "GarnoRix.Addin.dll")) ? complete : Path.Combine(root, "GarnoRix.Addin", "bin", "Debug");
        }

        /// <summary>
        /// Office finds the add-in by its ProgId; the task-pane control's assembly is registered
        /// from the same folder, as the add-in's registration does.
        /// </summary>
        private static void LoadAddin(string folder)
        {
            // LoadFrom throws if the add-in dll is missing, while a missing control dll is
            // tolerated and only changes the message printed below.
            var assembly = Assembly.LoadFrom(Path.Combine(folder, "GarnoRix.Addin.dll"));
            var control = Path.Combine(folder, "GarnoRix.Addin.Control.dll");
            if (File.Exists(control)) Assembly.LoadFrom(control);
            // Single throws unless exactly one type carries the ProgId 'GarnoRix.Addin', so zero
            // or duplicate matches stop the run.
            var type = assembly.GetTypes().Single(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false).Cast<ProgIdAttribute>().Any(p => p.Value == "GarnoRix.Addin"));
            addin = Activator.CreateInstance(type);
            Say("Office: loaded GarnoRix.Addin (" + type.FullName + ") from " + folder
                + (File.Exists(control) ? " with its task-pane control" : " (no task-pane control there)"));
        }

        private static void Connect(object application, string ribbonId, Func<object> context, string tab)
        {
            // The calls follow Office's startup order: OnConnection, handing over the task-pane
            // factory, GetCustomUI for the ribbon id, the ribbon's load, and last
            // OnStartupComplete. The context is passed as a delegate because in Word no document
            // is open yet at connection time.
            Array custom = new object[0];
            ((IDTExtensibility2)addin).OnConnection(application, ext_ConnectMode.ext_cm_Startup, addin, ref custom);
            ((ICustomTaskPaneConsumer)addin).CTPFactoryAvailable(factory);
            var xml = ((IRibbonExtensibility)addin).GetCustomUI(ribbonId);
            ribbon = new Ribbon(addin, xml, context, tab);
            Say("Office: ribbon " + ribbonId + " has " + string.Join(", ", ribbon.Controls.Select(c => c.Kind + " '" + c.Id + "'")));
            ribbon.Load();
            ((IDTExtensibility2)addin).OnStartupComplete(ref custom);
            Report("after startup");
        }

        private static void RunWord(string name, string text)
        {
            var word = new WordApplication();
            Connect(word, "Microsoft.Word.Document", () => word.ActiveDocument?.ActiveWindow, "TabHome");
            var document = word.Open(name, text);
            Say("Word: opened " + name + " (" + document.Text.Length + " characters, " + document.Paragraphs.Count + " paragraphs)");
            Report("after the open");
            Click("open");
            // Selects from the start up to index Min(20, Length - 1); for a 12-character document
            // the range is 0 to 11.
            document.Select(0, Math.Min(20, document.Text.Length - 1));
            Say("Word: selected '" + Visible(document.ActiveWindow.Selection.Text) + "'");
            Click("correct");
            var second = word.New("A second document.");
            Say("Word: new document " + second.Name);
            Report("after the new document");
            // The first document is activated again so the close acts on it and not on the new
            // one; a false result means the close was cancelled, and the message says so.
            word.Activate(document);
            Say("Word: closing " + name + (word.Close(document) ? "" : " was cancelled"));
            Report("after the close");
        }

        private static void RunOutlook(string name, string text)
        {
            var outlook = new OutlookApplication();
            // The mail is received before Connect, so the explorer already holds it when the
            // add-in starts.
            var mail = outlook.Receive(name, text);
            // All three ribbon delegates in this method capture this one local, so after the
            // reassignments below every ribbon built here returns the newest window.
            object context = outlook.Explorer;
            Connect(outlook, "Microsoft.Outlook.Explorer", () => context, "TabMail");
            outlook.Explorer.Select(mail);
            Say("Outlook: selected the mail '" + mail.Subject + "' in the explorer");
            Click("activateReply");
            // Office shows the ribbon again for the reply that opened.
            ribbon.Refresh();
            Say("Outlook: inline reply " + (outlook.Explorer.ActiveInlineResponse != null ? "open: '" + outlook.Explorer.ActiveInlineResponse.Subject + "'" : "not open"));
            Click("open");
            outlook.Explorer.EndInlineResponse(send: true);
            Say("Outlook: sent the inline reply");
            Report("after the send");

            // Opening the mail in its own window builds a new ribbon from the add-in's XML for the
            // read ribbon id; the add-in is not reconnected, and only the ribbon and its load are
            // repeated.
            var read = outlook.Display(mail);
            context = read;
            ribbon = new Ribbon(addin, ((IRibbonExtensibility)addin).GetCustomUI("Microsoft.Outlook.Mail.Read"), () => context, "TabReadMessage");
            ribbon.Load();
            Say("Outlook: reading '" + mail.Subject + "' in its own window; its Message tab has " + string.Join(", ", ribbon.Controls.Select(c => "'" + c.Id + "'")));
            Click("activateReplyRead");

            // The active inspector is taken as the compose window that clicking
            // 'activateReplyRead' opened; this ribbon is given no tab.
            var compose = outlook.ActiveInspector();
            context = compose;
            ribbon = new Ribbon(addin, ((IRibbonExtensibility)addin).GetCustomUI("Microsoft.Outlook.Mail.Compose"), () => context);
            ribbon.Load();
            Say("Outlook: composing '" + compose.CurrentItem.Subject + "' in an inspector");
            Click("correct");
            Say("Outlook: closing the draft" + (compose.CurrentItem.Close() ? "" : " was cancelled"));
            Report("after the close");
        }

        private static void RunPowerPoint(string name, string text)
        {
            var powerPoint = new PowerPointApplication();
            Connect(powerPoint, "Microsoft.PowerPoint.Presentation", () => powerPoint.ActiveWindow, "TabHome");
            // Slides are split at blank lines after CRLF is turned into LF. For example,
            // 'A\n\n\n\nB' splits into 'A', '' and 'B', and RemoveEmptyEntries leaves the two
            // slides 'A' and 'B'.
            var slides = text.Replace("\r\n", "\n").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
            var presentation = powerPoint.Open(name, slides);
            Say("PowerPoint: opened " + name + " with " + presentation.Slides.Count + " slides");
            Report("after the open");
            Click("open");
            if (presentation.Slides.Count == 0)
                Say("PowerPoint: no slide to select text on");
            else
            {
                // Slide indexes start at 1, as in Office; First throws if slide 1 has no shape
                // with a text frame.
                var frame = ((Slide)presentation.Slides.Item(1)).Shapes.Cast<Shape>().First(s => s.TextFrame != null).TextFrame;
                // At most the first 10 characters are selected, and the next line prints the same
                // range, so the output shows exactly the selection.
                frame.Select(0, Math.Min(10, frame.Text.Length));
                Say("PowerPoint: selected '" + frame.Text.Substring(0, Math.Min(10, frame.Text.Length)) + "' on slide 1");
            }
            Click("listen");
            powerPoint.Close(presentation);
            Say("PowerPoint: closed " + name);
            Report("after the close");
        }

        /// <summary>
        /// A failing control is printed instead of thrown so the script goes on, and Report runs
        /// either way, so the state after a failure is shown too.
        /// </summary>
        private static void Click(string id)
        {
            try
            {
                ribbon.Click(id);
                Say("Office: clicked '" + id + "'");
            }
            catch (Exception e)
            {
                Say("Office: clicking '" + id + "' failed: " + e.GetType().Name + ": " + e.Message);
            }
            Report("after '" + id + "'");
        }

        private static void Report(string when)
        {
            // Refreshes first if the add-in invalidated the ribbon, so the printed states are
            // current.
            ribbon.RefreshIfInvalidated();
            // Each state key loses its first three characters and is lower-cased, e.g.
            // 'GetEnabled' prints as 'enabled'; bool values print as true or false, null as none
            // and any other value as image.
            Say("  ribbon " + when + ": " + string.Join(", ", ribbon.Controls.Select(c => c.Id + " "
                + string.Join("/", c.States.Select(s => s.Key.Substring(3).ToLowerInvariant() + "=" + (s.Value is bool b ? b.ToString().ToLowerInvariant() : s.Value == null ? "none" : "image"))))));
            Say("  panes: " + (factory.Panes.Count == 0 ? "none" : string.Join("; ", factory.Panes.Select(p =>
                "'" + p.Title + "' visible=" + p.Visible + " width=" + p.Width + " dock=" + p.DockPosition + " control=" + p.ContentControl.GetType().Name))));
            // Each failure is printed once and then cleared, so every report shows only the
            // failures since the previous one. On Mono, detected by the Mono.Runtime type, a
            // failure that is not a COMException gets an extra note.
            foreach (var failure in factory.Failures)
            {
                Say("  pane content not created: " + failure.GetType().Name + ": " + failure.Message);
                if (Type.GetType("Mono.Runtime") != null && !(failure is COMException))
                {
                    Say("    (the pane's control, GarnoRix.Addin.Control's AppTaskPane, hosts WPF through ElementHost; Mono has no WPF, so this step fails here)");
                }
            }
            factory.Failures.Clear();
        }

        /// <summary>
        /// Escapes carriage returns so that a selection across a paragraph mark prints on one line,
        /// e.g. 'Hi\rYo' prints as Hi\rYo with a literal backslash.
        /// </summary>
        private static string Visible(string text) => text.Replace("\r", "\\r");

        private static void Say(string line) => Console.WriteLine(line);
    }
}
