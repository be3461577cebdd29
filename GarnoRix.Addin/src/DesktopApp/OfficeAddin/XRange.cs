using System;
using System.Linq;
using DesktopApp.OfficeAddin.Helpers;
using NetOffice.PowerPointApi;
using NetOffice.PowerPointApi.Enums;
using NetOffice.WordApi;
using NetOffice.WordApi.Enums;
using Shape = NetOffice.PowerPointApi.Shape;
using TextFrame = NetOffice.PowerPointApi.TextFrame;

namespace DesktopApp.OfficeAddin
{
    /// <summary>
    /// Extended range - a word document range or a powerpoint (textframe portion) range
    /// </summary>
    public class XRange : IDisposable
    {
        /// <summary>
        /// The word document range to check.
        /// </summary>
        public Range Range { get; }

        /// <summary>
        /// The powerpoint textrange to check.
        /// (A range of text in the powerpoint presentation)
        /// </summary>
        public TextRange TextRange { get; }

        /// <summary>
        /// The powerpoint textframe containing this portion of text
        /// </summary>
        protected TextFrame TextFrame => TextRange?.Parent as TextFrame;

        /// <summary>
        /// The powerpoint presentation shape containing this portion of text
        /// </summary>
        public Shape Shape => TextFrame?.Parent as Shape;

        /// <summary>
        /// The powerpoint presentation slide of this portion of text
        /// </summary>
        public Slide Slide => Shape?.Parent as Slide;


        /// <summary>
        /// The type of the underlying range
        /// </summary>
        public AppTypes AppType { get; }

        /// <summary>
        /// Is this a Word document range?
        /// </summary>
        public bool IsWord => AppType == AppTypes.Word;

        /// <summary>
        /// Is this a PPT document range?
        /// </summary>
        public bool IsPowerPoint => AppType == AppTypes.PowerPoint;

        /// <summary>
        /// Beginning of this range in the document
        /// </summary>
        public int Start => Range?.Start ?? TextRange?.Start ?? default(int);

        /// <summary>
        /// Length of this range
        /// </summary>
        public int Length => TextRange != null ? TextRange.Length : Range.End - Range.Start;

        /// <summary>
        /// End of this range in the document
        /// </summary>
        public int End => Range != null ? Range.End : Start + Length;

        /// <summary>
        /// The text contained in this range
        /// </summary>
        public string Text => (Range?.Text ?? TextRange?.Text ?? "").Trim(trimChars);

        /// <summary>
        /// The text contained in this range
        /// </summary>
        public string RawText => Range?.Text ?? TextRange?.Text;

        /// <summary>
        /// This only works if the range doesn't change, it is only set once, and is readonly.
        /// It doesn't update when reassigned!
        /// </summary>
        public string OriginalText { get; protected set; }

        /// <summary>
        /// network request id for extended range
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// has the range been deleted? like if someone deleted the table or the slide the shape was in
        /// </summary>
        public bool Deleted => Range == null && TextRange == null;

        /// <summary>
        /// If selected is different from reassigned range
        /// </summary>
        public bool HasChanges => Deleted || OriginalText != RawText;

        /// <summary>
        /// Example output: "[a1](10-15)hello".
        /// </summary>
        public override string ToString()
        {
            return $"[{Id}]({Start}-{End}){Text}";
        }
        protected XRange()
        {
            
        }
        /// <summary>
        /// By default we assign an Id to continue the network request.
        /// Only reason we pass an id, is because we do a null selection hack some times to force callbacks,
        /// so when we run across a null selection hack selection it must have the same id as the original
        /// </summary>
        public XRange(Range range, string id = null)
        {
            Id = id ?? IdGenerator.GetId();

            Range = range;
            OriginalText = Range.Text;
            AppType = AppTypes.Word;
        }

        public XRange(TextRange range, string id = null)
        {
            Id = id ?? IdGenerator.GetId();
            TextRange = range;
            AppType = AppTypes.PowerPoint;
            OriginalText = TextRange.Text;
        }


        /// <summary>
        /// If we set ranges 
        /// </summary>
        public void ApplyChanges()
        {
            // Resets the baseline so HasChanges becomes false until the range text changes again.
            OriginalText = Range?.Text ?? TextRange?.Text;
        }

        /// <summary>
        /// PowerPoint we just return, ignoring any trailing whitespace in ppt, because word's is so confusing
        /// to deal with, and slows down the ui.
        /// </summary>
        public XRange GetRangeTextOnly
        {
            // For Word, returns a new range narrowed to the trimmed text, so its Start and End
            // skip leading and trailing whitespace characters.
            get
            {
                if (IsPowerPoint) // we ignore trailing whitespace in ppt
                    return this;

                // Works on a duplicate so this range's own bounds never move.
                var clone = Range.Duplicate;
                var text = this.Text;
                var raw = (this.RawText ?? "");
                if (text.Length > 0)
                {
                    // if starts with whitespace
                    if (trimChars.Contains(raw.First()))
                    {
                        // Moves the start one character at a time until it reaches the first
                        // non-whitespace character of the trimmed text; Start < End stops it at an
                        // empty range.
                        while (clone.Text.Length > 0 && clone.Text.First() != text.First() && clone.Start < clone.End)
                            clone.MoveStart(WdUnits.wdCharacter, 1);
                    }

                    if (trimChars.Contains(raw.Last()))
                    {
                        // Same as above from the end, until the last character matches the trimmed
                        // text.
                        while (clone.Text.Length > 0 && clone.Text.Last() != text.Last() && clone.Start < clone.End)
                            clone.MoveEnd(WdUnits.wdCharacter, -1);
                    }

                    // Skips leading positions whose one-character range yields no text, moving
                    // clone's start by one for each.
                    var possiblyEmpty = clone.Duplicate;
                    possiblyEmpty.SetRange(possiblyEmpty.Start, possiblyEmpty.Start + 1);

                    while ((possiblyEmpty.Text ?? "").Length == 0 && possiblyEmpty.Start < possiblyEmpty.End)
                    {
                        possiblyEmpty.SetRange(possiblyEmpty.Start + 1, possiblyEmpty.Start + 2);
                        clone.Start++;
                    }
                }

                // The new range gets a fresh Id, not this one's.
                return new XRange(clone);

            }
        }
        /// <summary>
        /// This is to restore leading and trailing whitespace that seem to get removed accidentally
        /// </summary>
        public string RestoreTextFormatting(string newText)
        {
            var leadingWhitespace = RawText.Length - RawText.TrimStart(trimChars).Length;
            var trailingWhitespace = RawText.TrimStart(trimChars).Length - RawText.Trim(trimChars).Length;

            return RawText.Substring(0, leadingWhitespace) + newText + RawText.Substring(RawText.Length - trailingWhitespace);
        }

        /// <summary>
        /// Trimming whitespace
        /// </summary>
        private static char[] trimChars = "\r\n\v\t\a\f ".ToCharArray();

        /// <summary>
        /// Releases both underlying COM wrappers; the range is unusable afterwards.
        /// </summary>
        public void Dispose()
        {
            Range?.Dispose();
            TextRange?.Dispose();
        }

        /// <summary>
        /// This is for debugging. It pops up in the app
        /// </summary>
        public void Select()
        {
            if (IsPowerPoint)
            {
                try
                {
                    var selection = Slide.Application.ActiveWindow.Selection;
                    // When whole slides are selected, a shape on the first slide is selected first
                    // so the later text selection can take effect.
                    if (selection.Type == PpSelectionType.ppSelectionSlides)
                    {
                        var firstOrDefault = selection.SlideRange.FirstOrDefault();
                        // slide selection
                        firstOrDefault?.Shapes.FirstOrDefault()?.Select();
                    }

                    Slide?.Select();
                    Shape?.Select();
                    TextRange?.Select();
                }
                catch
                {
                }
            }
            else
            {
                Range?.Select();
            }
        }

        /// <summary>
        /// Does the given xRange start within this xrange?
        /// </summary>
        public bool InSelection(XRange r)
        {
            if (IsWord)
            {
                return Start <= r.Start && End > r.Start;
            }

            // For PowerPoint, offsets only compare within one text frame, so both ranges must
            // belong to the same shape.
            return 
                IsPowerPoint && FindShape(r) == Shape 
                             && Start <= r.Start && End > r.Start;
            
        }

        private Shape FindShape(XRange r)
        {
            if (r.Shape != null)
            {
                return r.Shape;
            }

            return null;
        }

        public enum AppTypes
        {
            Word = 0,
            PowerPoint = 1,
        }
    }
}
