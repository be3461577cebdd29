/*
 * Finds where a quoted reply or forwarded message starts in a Word document's text.
 * FindReplyEmailDivisionLine walks the paragraphs in order and tests each paragraph's range with
 * the HTML-division check, the dashed-divider regex, or both, as the search type selects; the
 * first hit ends the walk. None skips the search, while no match or any exception (which is
 * logged) yields null. Each paragraph and its range are disposed as the loop moves on, including
 * on early return.
 */
using NLog;
using NetOffice.WordApi;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace DesktopApp.OfficeAddin.Helpers
{
    [ComVisible(false)]
    public static class DocumentHelper
    {
        /// <summary>
        /// Resolved on every access, not cached in a field.
        /// </summary>
        private static ILogger Logger => NLog.LogManager.GetCurrentClassLogger();

        //Word stores email reply in various HTML codes - optional search inside them with compiled regex
        //email formats are different between email clients.
        //Examples reply email divider - find which ever occurs first.
        //-----Original Message-----
        //----------------------------- Original Message -------------------------------
        //------------------------------Forwarded Message------------
        static readonly Regex EmailReplyDivider = new Regex(@"^-{5}.{1,100}-{5}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static int? FindReplyEmailDivisionLine(Paragraphs ps, DocumentEndSearchType documentEndSearchType)
        {
            int? emailReplyDivisionIndex = null;

            if (documentEndSearchType == DocumentEndSearchType.None) return emailReplyDivisionIndex;

            try
            {
                foreach (Paragraph p in ps)
                    using (p)
                    using (var r = p.Range)
                    {
                        switch (documentEndSearchType)
                        {
                            case DocumentEndSearchType.Regex:
                                emailReplyDivisionIndex = FindReplyEmailDivisionLineRegex(r);
                                break;
                            case DocumentEndSearchType.HTMLDivider:
                                emailReplyDivisionIndex = FindReplyEmailDivisionLineHTML(r);
                                break;
                            // Handles All and any value not listed above: the HTML check runs
                            // first, and the regex runs only when it finds nothing.
                            default:
                                //Test HTML first, if not test Regex
                                var emailReplyDivisionIndexTmp = emailReplyDivisionIndex = FindReplyEmailDivisionLineHTML(r);
                                // For example, a plain-text paragraph "-----Original Message-----"
                                // has no HTML division, so the regex match supplies that
                                // paragraph's start.
                                emailReplyDivisionIndex = emailReplyDivisionIndexTmp.HasValue ? emailReplyDivisionIndexTmp : FindReplyEmailDivisionLineRegex(r);
                                break;
                        }

                        if (emailReplyDivisionIndex.HasValue)
                        {
                            return emailReplyDivisionIndex;
                        }
                    }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to FindReplyEmailDivisionLine");
            }
            return null;
        }

        private static int? FindReplyEmailDivisionLineHTML(Range r)
        {
            // Yields the start of the range's first HTML division, which may differ from the
            // paragraph start, or null when there is none.
            using (var htmlDivisions = r.HTMLDivisions)
                return htmlDivisions.FirstOrDefault()?.Range.Start;
        }

        private static int? FindReplyEmailDivisionLineRegex(Range r)
        {
            // Without Multiline, ^ anchors to the start of the paragraph text, so "Re:
            // -----x-----" fails while "-----Original Message-----" matches.
            return EmailReplyDivider.Match(r.Text).Success ? r.Start : (int?)null;
        }
    }
}
