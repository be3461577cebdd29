/*
 * Runs the add-in through whole Office sessions in Word, Outlook and PowerPoint. OfficeRun starts
 * the add-in for a host with a ribbon id and a function that returns the current window. The test
 * then opens documents, clicks ribbon buttons, resizes panes and closes or sends items. It checks
 * the panes the factory made, the commands each recording pane received and the ribbon callbacks'
 * state. A pane lives from the document's creation or a ribbon command until close or send, and
 * other handlers that cancel a send or close keep it alive. The saved pane width is shared by
 * every test, so the constructor clears it first.
 */
using System;
using System.Linq;
using System.Threading;
using DesktopApp.Common;
using DesktopApp.Common.Helpers;
using DesktopApp.Common.Services;
using DesktopApp.OfficeAddin;
using NetOffice.Host.Outlook;
using NetOffice.Host.PowerPoint;
using NetOffice.Host.Word;
using NetOffice.OfficeApi.Enums;
using NetOffice.OfficeApi.Native;
using Xunit;

namespace DesktopApp.Tests
{
    public class AddinTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so clearing the saved width here starts every
        /// test from the default 350.
        /// </summary>
        public AddinTests()
        {
            RegistryHelper.DeleteRegistrySettings("Addin_InitialWidth");
        }

        [Fact]
        public void Each_host_gets_its_ribbon_with_the_addin_callbacks()
        {
            // GetCustomUI returns ribbon markup chosen by ribbon id; the compose ribbon lacks the
            // activate-reply callback, which only the read ribbon carries.
            var addin = (IRibbonExtensibility)new Addin();
            Assert.Contains("Ribbon_OpenVelderix_Click", addin.GetCustomUI("Microsoft.Word.Document"));
            Assert.Contains("Ribbon_Correct_Click", addin.GetCustomUI("Microsoft.PowerPoint.Presentation"));
            Assert.DoesNotContain("Ribbon_ActivateReply_Click", addin.GetCustomUI("Microsoft.Outlook.Mail.Compose"));
            Assert.Contains("Ribbon_ActivateReply_Click", addin.GetCustomUI("Microsoft.Outlook.Mail.Read"));
            Assert.IsType<System.Drawing.Bitmap>(new Addin().Ribbon_OpenVelderix_GetImage(null));
            // Called with no ribbon control, the enabled callback answers false.
            Assert.False(new Addin().Ribbon_GetEnabled(null));
        }

        [Fact]
        public void A_word_document_gets_a_hidden_pane_that_the_ribbon_shows_and_the_close_removes()
        {
            var word = new WordApplication();
            using (var run = new OfficeRun(word, "Microsoft.Word.Document", () => word.ActiveDocument?.ActiveWindow))
            {
                // The open button is enabled even before any document exists.
                Assert.Equal(true, run.State("open", "getEnabled"));
                // Opening a document is enough to create its pane: hidden, docked right at the
                // default width, and bound to the document's active window.
                var document = word.Open("Letter", "Dear team.\rThe report is ready.");

                var pane = run.Pane;
                Assert.False(pane.Visible);
                Assert.Equal(350, pane.Width);
                Assert.Equal(MsoCTPDockPosition.msoCTPDockPositionRight, pane.DockPosition);
                Assert.Same(document.ActiveWindow, pane.Window);
                Assert.Same(document, run.Control.Window.Document.COMObject);

                // The first click shows the pane and passes Open to the control; later commands go
                // to the same control.
                run.Ribbon.Click("open");
                Assert.True(pane.Visible);
                Assert.Equal(true, run.State("open", "getPressed"));
                Assert.Equal(new[] { true }, run.Control.Visibility);
                Assert.Equal(Addin.AddInRibbonCommands.Open, run.Control.Commands.Single());

                run.Ribbon.Click("rephrase");
                Assert.Equal(Addin.AddInRibbonCommands.Rephrase, run.Control.Commands.Last());

                // Clicking open again hides the pane and unpresses the button, but the pane is not
                // removed.
                run.Ribbon.Click("open");
                Assert.False(pane.Visible);
                Assert.Equal(false, run.State("open", "getPressed"));

                var control = run.Control;
                // Closing the document disposes the control, deletes the pane and leaves the
                // factory with no panes.
                Assert.True(word.Close(document));
                Assert.True(control.Disposed);
                Assert.True(pane.IsDeleted);
                Assert.Empty(run.Factory.Panes);
            }
        }

        [Fact]
        public void Each_document_has_its_own_pane_and_the_width_the_user_left_is_kept()
        {
            var word = new WordApplication();
            using (var run = new OfficeRun(word, "Microsoft.Word.Document", () => word.ActiveDocument?.ActiveWindow))
            {
                var first = word.Open("One", "First.");
                run.Ribbon.Click("open");
                var pane = run.Pane;
                // Resized tells the control that the width changed; after the pause, 500 becomes
                // the width for new panes.
                pane.Width = 500;
                run.Control.Resized();
                Thread.Sleep(1500); // the width is saved once resizing stops for a second

                // The second document gets a pane of its own at the saved 500, with its own
                // content control.
                word.New("Second.");
                Assert.Equal(2, run.Factory.Panes.Count);
                Assert.Equal(500, run.Factory.Panes[1].Width);
                Assert.NotSame(run.Factory.Panes[0].ContentControl, run.Factory.Panes[1].ContentControl);
                // The open pane's document is not the active one: its button shows unpressed.
                run.Ribbon.Refresh();
                Assert.Equal(false, run.State("open", "getPressed"));
                // The pressed state follows the pane of the active document, so activating the
                // first document shows the button pressed again.
                word.Activate(first);
                run.Ribbon.Refresh();
                Assert.Equal(true, run.State("open", "getPressed"));

                // The first document's recording pane reports 200; after the pause, a pane in a
                // fresh Word host still opens at 350.
                pane.Width = 200;
                ((RecordingPane)pane.ContentControl).Resized();
                Thread.Sleep(1500);
                Assert.Equal(350, new Addin_TestWidth().Read());
            }
        }

        /// <summary>
        /// A width under 320 is not used for new panes.
        /// </summary>
        private sealed class Addin_TestWidth
        {
            /// <summary>
            /// Reads the width a new pane gets in a separate Word application; the width reaches it
            /// only through the saved setting.
            /// </summary>
            public int Read()
            {
                var word = new WordApplication();
                using (var run = new OfficeRun(word, "Microsoft.Word.Document", () => word.ActiveDocument?.ActiveWindow))
                {
                    word.Open("Three", "Third.");
                    return run.Pane.Width;
                }
            }
        }

        [Fact]
        public void An_outlook_reply_in_the_reading_pane_gets_a_pane_until_it_is_sent()
        {
            var outlook = new OutlookApplication();
            var mail = outlook.Receive("Report", "The report is ready.");
            object context = outlook.Explorer;
            // Another handler, ahead of the add-in's, refuses the first send.
            NetOffice.OutlookApi.MailItem item = null;
            NetOffice.OutlookApi.MailItem_SendEventHandler refuse = (ref bool cancel) => cancel = true;
            new NetOffice.OutlookApi.Explorer(null, outlook.Explorer).InlineResponseEvent += reply =>
            {
                // Wraps the new reply so the refusing send handler sits on the mail item the
                // add-in also listens to.
                item = new NetOffice.OutlookApi.MailItem(null, reply);
                item.SendEvent += refuse;
            };
            using (var run = new OfficeRun(outlook, "Microsoft.Outlook.Explorer", () => context))
            {
                outlook.Explorer.Select(mail);
                // activateReply runs the explorer's Reply command, which opens an inline response
                // with an "RE: " subject.
                run.Ribbon.Click("activateReply");

                Assert.Equal(new[] { "Reply" }, outlook.Explorer.CommandBars.Executed);
                var reply = outlook.Explorer.ActiveInlineResponse;
                Assert.Equal("RE: Report", reply.Subject);
                // Activating the reply remembers to show panes: when Office shows the ribbon for
                // the reply, the pressed-state query makes it.
                run.Ribbon.Refresh();
                var pane = run.Pane;
                Assert.True(pane.Visible);
                // The pane belongs to the explorer window, while the control's document is the
                // reply's Word editor; an inline reply finds the start of the quoted mail by the
                // HTML divider.
                Assert.Same(outlook.Explorer, pane.Window);
                Assert.Same(reply.Editor, run.Control.Document.COMObject);
                Assert.Equal(DesktopApp.OfficeAddin.Helpers.DocumentEndSearchType.HTMLDivider, run.Control.Window.DocumentEndSearchType);

                var control = run.Control;
                // The refused send leaves the reply open and the control alive; only a send that
                // goes through disposes it and empties the factory.
                outlook.Explorer.EndInlineResponse(send: true);
                Assert.False(control.Disposed);
                item.SendEvent -= refuse;
                outlook.Explorer.EndInlineResponse(send: true);
                Assert.True(control.Disposed);
                Assert.Empty(run.Factory.Panes);
            }
        }

        [Fact]
        public void An_outlook_compose_window_gets_its_pane_from_a_ribbon_command_and_loses_it_on_close()
        {
            var outlook = new OutlookApplication();
            var draft = outlook.Compose("Draft", "Hello all.", NetOffice.OutlookApi.Enums.OlBodyFormat.olFormatPlain);
            // Another handler, ahead of the add-in's, refuses the first close.
            var item = new NetOffice.OutlookApi.MailItem(null, draft.CurrentItem);
            NetOffice.OutlookApi.MailItem_CloseEventHandler refuse = (ref bool cancel) => cancel = true;
            item.CloseEvent += refuse;
            using (var run = new OfficeRun(outlook, "Microsoft.Outlook.Mail.Compose", () => draft))
            {
                // There is no pane before this click; correct creates it shown and bound to the
                // inspector, and Correct is the first command the control receives. A plain
                // compose window finds the quote by regex.
                run.Ribbon.Click("correct");

                Assert.True(run.Pane.Visible);
                Assert.Same(draft, run.Pane.Window);
                Assert.Equal(Addin.AddInRibbonCommands.Correct, run.Control.Commands.Single());
                Assert.Equal(DesktopApp.OfficeAddin.Helpers.DocumentEndSearchType.Regex, run.Control.Window.DocumentEndSearchType);

                var control = run.Control;
                // Close returns false when a handler cancels it, and the control stays; once the
                // refusal is removed, the close succeeds and disposes the control.
                Assert.False(draft.CurrentItem.Close());
                Assert.False(control.Disposed);
                item.CloseEvent -= refuse;
                Assert.True(draft.CurrentItem.Close());
                Assert.True(control.Disposed);
            }
        }

        [Fact]
        public void Every_open_compose_window_hears_its_own_selections_whatever_closed_before_it()
        {
            var outlook = new OutlookApplication();
            var first = outlook.Compose("First", "Hello all.");
            object context = first;
            // The context function reads the variable each time, so every click acts on the window
            // assigned last.
            using (var run = new OfficeRun(outlook, "Microsoft.Outlook.Mail.Compose", () => context))
            {
                run.Ribbon.Click("correct");
                var second = outlook.Compose("Second", "Dear team.");
                context = second;
                run.Ribbon.Click("correct");
                // Closing the first window between the others is the case under test: it must not
                // unhook the windows opened before or after it.
                Assert.True(first.CurrentItem.Close());
                var third = outlook.Compose("Third", "Hi there.");
                context = third;
                run.Ribbon.Click("correct");

                var heard = new System.Collections.Generic.List<object>();
                ((RecordingPane)run.Factory.Panes.Last().ContentControl).Events.WindowSelectionChanged
                    .Subscribe(s => heard.Add(s.AsWordDocumentSelection.Document.UnderlyingObject));
                second.WordEditor.Select(0, 4);
                third.WordEditor.Select(0, 2);
                Assert.Equal(new object[] { second.WordEditor, third.WordEditor }, heard);
            }
        }

        [Fact]
        public void A_mail_read_in_its_own_window_has_the_buttons_and_its_reply_opens_there()
        {
            var outlook = new OutlookApplication();
            var mail = outlook.Receive("Report", "The report is ready.");
            var window = outlook.Display(mail);
            // The extra argument names the read tab, whose controls carry the Read suffix.
            using (var run = new OfficeRun(outlook, "Microsoft.Outlook.Mail.Read", () => window, "TabReadMessage"))
            {
                Assert.Equal(new[] { "openRead", "correctRead", "rephraseRead", "listenRead", "activateReplyRead" }, run.Ribbon.Controls.Select(c => c.Id));

                // The reply runs through the mail window's own command bars and opens in a new
                // inspector.
                run.Ribbon.Click("activateReplyRead");

                Assert.Equal(new[] { "Reply" }, window.CommandBars.Executed);
                Assert.Equal("RE: Report", outlook.ActiveInspector().CurrentItem.Subject);
            }
        }

        [Fact]
        public void A_presentation_gets_its_pane_and_loses_it_on_close()
        {
            var powerPoint = new PowerPointApplication();
            using (var run = new OfficeRun(powerPoint, "Microsoft.PowerPoint.Presentation", () => powerPoint.ActiveWindow))
            {
                var presentation = powerPoint.Open("Deck", "Title\nSome text.");
                // Listen opens the pane for the active presentation and is the control's only
                // command.
                run.Ribbon.Click("listen");

                Assert.True(run.Pane.Visible);
                Assert.Same(presentation, run.Control.Document.COMObject);
                Assert.Equal(Addin.AddInRibbonCommands.Listen, run.Control.Commands.Single());

                var control = run.Control;
                // Closing the presentation disposes the control and removes its pane.
                powerPoint.Close(presentation);
                Assert.True(control.Disposed);
                Assert.Empty(run.Factory.Panes);
            }
        }

        [Fact]
        public void A_pane_that_switched_mode_updates_the_ribbon_state_of_its_window()
        {
            var word = new WordApplication();
            using (var run = new OfficeRun(word, "Microsoft.Word.Document", () => word.ActiveDocument?.ActiveWindow))
            using (var sharedMemory = new AuthMmfServer())
            {
                word.Open("Letter", "Text.");
                run.Ribbon.Click("open");
                var window = run.Control.Window;
                var invalidations = run.Ribbon.Invalidations;

                // What the pane's page does through office.addinMode.set.
                var sender = WMSender.GetSenderId(run.Control);
                window.WMSenderId = sender;
                // The new mode is written to shared memory first; the message only signals that it
                // changed.
                sharedMemory.SetData(new RibbonStateData((int)Addin.AddInRibbonCommands.Rephrase));
                WMSender.SendMessage(sender, Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.RibbonStateChanged);

                // taskPanes is private, so reflection reads it; its single entry is the pane
                // wrapper of the open document.
                var pane = run.Addin.GetType().GetField("taskPanes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var wrapper = ((System.Collections.Generic.Dictionary<object, ITaskPane>)pane.GetValue(run.Addin)).Values.Single();
                Assert.Equal(Addin.AddInRibbonCommands.Rephrase, wrapper.CommandType);
                // The wrapper takes Rephrase, and the ribbon is invalidated exactly once so that
                // its buttons redraw.
                Assert.Equal(invalidations + 1, run.Ribbon.Invalidations);

                // A mode the add-in does not know, another message, or another sender: no change.
                sharedMemory.SetData(new RibbonStateData(42));
                WMSender.SendMessage(sender, Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.RibbonStateChanged);
                sharedMemory.SetData(new RibbonStateData((int)Addin.AddInRibbonCommands.Correct));
                WMSender.SendMessage(sender, Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.SettingsChanged);
                WMSender.SendMessage(sender + 1, Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.RibbonStateChanged);
                Assert.Equal(Addin.AddInRibbonCommands.Rephrase, wrapper.CommandType);
            }
        }
    }
}
