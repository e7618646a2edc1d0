/*
 * Exercises the game patcher window and its parts. One test makes a full run that waits for the
 * terms to be accepted before patching and enabling Play. The others cover the terms form enabling
 * Accept only at the end, the RSS panel's parsing and scaling, and the custom scrollbar's clamping
 * and mouse handling. The window test goes through PatchWorld and a PatchSession; the others build
 * each control on the test thread and pump messages with Application.DoEvents.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Patcher;
using PatchUtil;
using Xunit;

namespace SuiteTests
{
    public class GamePatcherTests
    {
        /// <summary>
        /// Builds RTF with 80 paragraphs so the terms overflow the text box and must be scrolled
        /// before Accept can be enabled.
        /// </summary>
        private static string LongTerms()
        {
            var rtf = new StringBuilder(@"{\rtf1\ansi{\fonttbl{\f0 Arial;}}");
            for (int i = 1; i <= 80; i++) rtf.Append(@"Term " + i + @"\par ");
            return rtf.Append("}").ToString();
        }

        [Fact]
        public void TheFormPatchesTheGameOnceTheTermsAreAcceptedThenEnablesPlay()
        {
            using (var world = new PatchWorld())
            {
                // These are the terms the window shows before it patches; the empty channel gives
                // the news panel a feed with no items.
                File.WriteAllText(Path.Combine(world.Game.Bin32, "license.rtf"), LongTerms());
                PatchData.Write(world.ServerRoot, "news/rss.xml", "<rss><channel></channel></rss>");
                world.Serve("frontend/FrontendPatchInventory.txt", "FrontendPatch_19\r\nFrontendPatch_20\r\n");
                world.Serve("frontend/FrontendPatch_20.zip", PatchData.Zip("game.txt.newfile", "patched game", "game.txt.hash", PatchData.Md5("patched game")));

                Assert.True(world.InSession(session => session.RunGamePatcherFormAcceptingTerms()));

                // Patch 20 is the only listed patch above local version 19, so game.txt is its
                // sole change.
                Assert.Equal("patched game", PatchData.Read(world.Game.Game, "game.txt"));
            }
        }

        [Fact]
        public void AcceptIsEnabledOnlyAtTheEndOfTheTerms()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, LongTerms());
            using (var tos = new TOSForm(path))
            {
                tos.Show();
                // Lets the form lay out and handle its first messages before the button state is
                // read.
                Application.DoEvents();
                var text = TestSupport.AllControls(tos).OfType<RichTextBox>().Single();
                var accept = TestSupport.AllControls(tos).OfType<Button>().Single(b => b.Text == "Accept");
                Assert.False(accept.Enabled);

                // Halfway down is not enough; only a caret at TextLength, scrolled into view,
                // counts as the end.
                text.SelectionStart = text.TextLength / 2;
                text.ScrollToCaret();
                Application.DoEvents();
                Assert.False(accept.Enabled);

                text.SelectionStart = text.TextLength;
                text.ScrollToCaret();
                Application.DoEvents();
                Assert.True(accept.Enabled);
                accept.PerformClick();
            }
            File.Delete(path);
        }

        [Fact]
        public void AFeedLoadsItsItemsAndAFeedWithoutAChannelLoadsNone()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "<rss><channel><title>t</title>"
                + "<item><title>One</title><link>http://x/1</link><pubDate>d1</pubDate><description>first&amp;nbsp;item</description></item>"
                + "<item><title>Two</title><link>http://x/2</link><pubDate>d2</pubDate><description>second</description></item>"
                + "</channel></rss>");
            using (var panel = new RSSPanel { RssURL = path })
            {
                // Called directly so the feed loads on the test thread before its controls are
                // read.
                panel.loadRSS_Thread();
                var items = TestSupport.AllControls(panel).OfType<RSSFeedItem>().ToList();
                Assert.Equal(new[] { "One", "Two" }, items.Select(i => i.Headline));
                // The XML entity &amp;nbsp; decodes to the text &nbsp;, which the panel turns into
                // a plain space.
                Assert.Equal("first item", items[0].Description);
                Assert.Equal("http://x/2", items[1].URL);

                // Scaling the panel scales its frame with it, once.
                var frame = panel.Controls[0];
                var size = frame.Size;
                panel.Scale(new System.Drawing.SizeF(2, 2));
                Assert.Equal(new System.Drawing.Size(size.Width * 2, size.Height * 2), frame.Size);
            }

            string noChannel = Path.GetTempFileName();
            File.WriteAllText(noChannel, "<rss><title>no channel</title></rss>");
            using (var panel = new RSSPanel { RssURL = noChannel })
            {
                panel.loadRSS_Thread();
                // A root with no channel element gives no items rather than an error.
                Assert.Empty(TestSupport.AllControls(panel).OfType<RSSFeedItem>());
            }
            File.Delete(path);
            File.Delete(noChannel);
        }

        /// <summary>
        /// Exposes the protected mouse handlers; x of 5 lies inside the bar's 11 px width, and
        /// Press sends one click while Drag sends none.
        /// </summary>
        private class Scrollbar : CustomVerticalScrollbar
        {
            public void Press(int y) { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, 5, y, 0)); }
            public void Drag(int y) { OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, 5, y, 0)); }
        }

        [Fact]
        public void ScrollbarValueStaysInRangeAndFollowsTheButtonsTrackAndThumb()
        {
            using (var bar = new Scrollbar { Size = new System.Drawing.Size(11, 200), SmallStep = 10, LargeStep = 30 })
            {
                // A maximum below 1 is raised to 1, and values are clamped to zero through
                // Maximum: 500 becomes 300 and -5 becomes 0.
                bar.Maximum = 0;
                Assert.Equal(1, bar.Maximum);
                bar.Maximum = 300;
                bar.Value = 500;
                Assert.Equal(300, bar.Value);
                bar.Value = -5;
                Assert.Equal(0, bar.Value);

                bar.Press(195);     // down button
                Assert.Equal(10, bar.Value);
                bar.Press(5);       // up button, held at the minimum
                Assert.Equal(0, bar.Value);
                bar.Press(150);     // track below the thumb (a 70 px thumb at the top)
                Assert.Equal(30, bar.Value);
                bar.Press(50);      // on the thumb: a drag starts, the value stays
                Assert.Equal(30, bar.Value);
                bar.Drag(93);       // 53 px down a 106 px track
                // Pointer travel maps to value by ratio: 53 of 106 px is half the 300 range, so
                // 150.
                Assert.Equal(150, bar.Value);
                bar.Press(30);      // track above the thumb, now at 65
                Assert.Equal(120, bar.Value);
            }
        }
    }
}
