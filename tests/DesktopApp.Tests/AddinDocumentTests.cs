/*
 * Tests the add-in's document helpers against Word, Outlook and PowerPoint documents built in
 * memory. Each test opens a host document, wraps it in the API types the add-in sees, and checks
 * the helpers. These are XRange sentence ranges, the reply-boundary search, and the OfficeDocument
 * and OfficeDocumentSelection wrappers. Edits and selections go through the host objects, so the
 * tests also check that the wrappers read live host state.
 */
using System.Linq;
using DesktopApp.OfficeAddin;
using DesktopApp.OfficeAddin.Helpers;
using NetOffice.Host.Outlook;
using NetOffice.Host.PowerPoint;
using NetOffice.Host.Word;
using NetOffice.OutlookApi.Enums;
using Xunit;
using W = NetOffice.WordApi;
using P = NetOffice.PowerPointApi;

namespace DesktopApp.Tests
{
    /// <summary>
    /// The add-in's document logic that the pane's commands run, on documents made here.
    /// </summary>
    public class AddinDocumentTests
    {
        /// <summary>
        /// Wraps a host Word document as the add-in sees it; the wrapper forwards its members to
        /// the host document, so edits made through either one show in the other.
        /// </summary>
        private static W.Document Wrap(WordDocument document) => new W.Document(null, document);

        /// <summary>
        /// Flattens every paragraph's sentences in document order; the Sentences collection is
        /// indexed from 1 to Count, so the range starts at 1.
        /// </summary>
        private static W.Range[] Sentences(W.Document document) =>
            document.Paragraphs.SelectMany(p => { var s = p.Range.Sentences; return Enumerable.Range(1, s.Count).Select(i => s[i]); }).ToArray();

        [Fact]
        public void Sentence_ranges_follow_edits_before_them_and_notice_edits_inside()
        {
            // The raw sentence ranges keep their trailing spaces and paragraph marks, as the first
            // assertion shows.
            var document = Wrap(new WordApplication().Open("Doc", "First one.  Second one here.\rThird."));
            var sentences = Sentences(document);
            Assert.Equal(new[] { "First one.  ", "Second one here.\r", "Third.\r" }, sentences.Select(s => s.Text));

            // XRange text drops the trailing paragraph mark that the raw range holds.
            var second = new XRange(sentences[1]);
            var third = new XRange(sentences[2]);
            Assert.Equal("Second one here.", second.Text);

            // Replacing the 12-character first sentence with a 21-character one moves the second
            // sentence from 12 to 21; an edit wholly before a range shifts it but does not count
            // as a change.
            new XRange(sentences[0]).Range.Text = "The very first one.  ";
            Assert.Equal(21, second.Start);
            Assert.False(second.HasChanges);

            // Offsets 7 to 10 of "Second one here." cover "one", so this edit lies inside the
            // range and HasChanges stays true until ApplyChanges accepts the new text.
            var inside = document.Range(second.Start + 7, second.Start + 10);
            inside.Text = "two";
            Assert.True(second.HasChanges);
            Assert.Equal("Second two here.", second.Text);
            second.ApplyChanges();
            Assert.False(second.HasChanges);
            // The third sentence lies after the edit and neither changes its text nor reports a
            // change.
            Assert.False(third.HasChanges);
            Assert.Equal("Third.", third.Text);
        }

        [Fact]
        public void The_sentence_around_the_caret_is_the_one_the_selection_starts_in()
        {
            var host = new WordApplication().Open("Doc", "One two.  Three four.");
            var document = Wrap(host);
            var ranges = Sentences(document).Select(s => new XRange(s)).ToList();

            // "One two.  " is 10 characters, so offset 13 falls inside "Three four."; InSelection
            // matches the sentence that holds the caret.
            host.Select(13, 13);
            var caret = new XRange(document.ActiveWindow.Selection.Range);
            Assert.Equal("Three four.", ranges.Single(r => r.InSelection(caret)).Text);

            // The trimmed range skips the trailing spaces and the paragraph mark.
            var first = ranges[0].GetRangeTextOnly;
            Assert.Equal("One two.", first.RawText);
            // Selecting the trimmed range puts exactly its text into the host's selection.
            first.Select();
            Assert.Equal("One two.", host.ActiveWindow.Selection.Text);
        }

        [Fact]
        public void Whitespace_around_a_sentence_is_kept_when_its_text_is_replaced()
        {
            var document = Wrap(new WordApplication().Open("Doc", "  Hello world.  "));
            var range = new XRange(document.Content);

            // Content ends with the paragraph mark, so the two leading spaces and the trailing "
            // \r" are put back around the new text.
            Assert.Equal("  Hallo Welt.  \r", range.RestoreTextFormatting("Hallo Welt."));
        }

        [Fact]
        public void A_reply_ends_where_the_quoted_mail_begins()
        {
            var outlook = new OutlookApplication();
            // Replying to the plain compose window through its own command bars opens the reply in
            // an inspector, while replying to the HTML mail selected in the explorer gives an
            // inline response.
            var plain = outlook.Compose("Plain", "Original text.", OlBodyFormat.olFormatPlain);
            outlook.Explorer.Select(outlook.Receive("Html", "Quoted html."));
            new NetOffice.OfficeApi.CommandBars(null, plain.CommandBars).ExecuteMso("Reply");
            var plainReply = Wrap(outlook.ActiveInspector().WordEditor);
            plainReply.Range(0, 0).Text = "My answer.";
            new NetOffice.OfficeApi.CommandBars(null, outlook.Explorer.CommandBars).ExecuteMso("Reply");
            var htmlReply = Wrap(outlook.Explorer.ActiveInlineResponseWordEditor);

            // Regex and All find the same boundary in the plain reply, HTMLDivider finds one only
            // in the HTML reply, None finds nothing, and a document with no quoted mail gives
            // null.
            Assert.Equal(11, DocumentHelper.FindReplyEmailDivisionLine(plainReply.Paragraphs, DocumentEndSearchType.Regex));
            Assert.Equal(11, DocumentHelper.FindReplyEmailDivisionLine(plainReply.Paragraphs, DocumentEndSearchType.All));
            Assert.Null(DocumentHelper.FindReplyEmailDivisionLine(plainReply.Paragraphs, DocumentEndSearchType.HTMLDivider));
            Assert.Equal(1, DocumentHelper.FindReplyEmailDivisionLine(htmlReply.Paragraphs, DocumentEndSearchType.HTMLDivider));
            Assert.Null(DocumentHelper.FindReplyEmailDivisionLine(htmlReply.Paragraphs, DocumentEndSearchType.None));
            Assert.Null(DocumentHelper.FindReplyEmailDivisionLine(Wrap(new WordApplication().Open("Doc", "No quote here.")).Paragraphs, DocumentEndSearchType.All));
        }

        [Fact]
        public void A_document_is_the_same_whichever_way_it_is_reached_and_unusable_once_disposed()
        {
            var host = new WordApplication().Open("Doc", "Text here.");
            // Reaching the document through a window and wrapping the host directly must give the
            // same underlying object; the selection wrapper's document compares equal by host
            // object.
            var viaWindow = new OfficeDocument(new W.Window(null, host.ActiveWindow).Document);
            var viaSelection = new OfficeDocumentSelection(new W.Window(null, host.ActiveWindow).Selection);
            // The selection was wrapped before this call yet reads "Text", so it reflects the live
            // host selection.
            host.Select(0, 4);

            Assert.Same(viaWindow.COMObject, new OfficeDocument(Wrap(host)).COMObject);
            Assert.True(viaWindow.AsWordDocument == viaSelection.AsWordDocumentSelection.Document);
            Assert.Equal("Text", viaSelection.Text);
            Assert.True(viaWindow.IsUsable());
            // After Dispose, IsUsable reports false for the same wrapper.
            viaWindow.Dispose();
            Assert.False(viaWindow.IsUsable());
        }

        [Fact]
        public void A_powerpoint_range_knows_its_shape_and_slide_and_only_text_selections_have_text()
        {
            var powerPoint = new PowerPointApplication();
            // The text is split across slides, and the body sentences sit in the last shape of the
            // first slide.
            var presentation = powerPoint.Open("Deck", "Title\nFirst point. Second point.", "Other");
            var frame = ((Slide)presentation.Slides.Item(1)).Shapes.Cast<Shape>().Last().TextFrame;
            var wrapped = new P.Presentation(null, presentation);
            var sentences = new P.TextFrame(null, frame).TextRange.Sentences().Cast<P.TextRange>().Select(t => new XRange(t)).ToList();

            Assert.Equal(new[] { "First point.", "Second point." }, sentences.Select(s => s.Text));
            // Each sentence range carries its slide and shape, and these compare equal to fresh
            // wrappers of the same host objects.
            Assert.Equal(14, sentences[1].Start);
            Assert.True(sentences[1].Slide == wrapped.Slides.Cast<P.Slide>().First());
            Assert.True(sentences[1].Shape == new P.Shape(null, frame.Shape));

            // Selects three characters, "eco", inside the second sentence; the caret range built
            // from that selection picks out that sentence.
            frame.Select(14, 3);
            var selection = new OfficeDocumentSelection(new P.Application(null, powerPoint).ActiveWindow.Selection);
            Assert.Equal("eco", selection.Text);
            var caret = new XRange(selection.AsPowerPointPresentationSelection.TextRange);
            Assert.Equal("Second point.", sentences.Single(s => s.InSelection(caret)).Text);

            ((Slide)presentation.Slides.Item(2)).Select();
            Assert.Null(new OfficeDocumentSelection(new P.Application(null, powerPoint).ActiveWindow.Selection).Text);
        }
    }
}
