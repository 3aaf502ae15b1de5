/*
 * Drives the two article forms through FormScript steps, checking which callbacks run and which
 * DialogResult comes back. The "Forms" collection keeps these tests from running in parallel with
 * each other under xUnit. Each script is created before its form and so is disposed after it,
 * which lets a failed step be rethrown only once the form has closed.
 */
namespace Mews.Tests.Application
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;
    using Mews.Application;
    using Mews.IO;
    using Mews.Tests.Mime;
    using Xunit;
    using Message = Mews.Mime.Message;

    [Collection("Forms")]
    public sealed class FormTests
    {
        [Fact]
        public void ShowArticleFormCallsBackFromItsMenusAndRemovesItsFiles()
        {
            // Records the callbacks in the order they were called.
            var calls = new List<string>();
            var watched = false;
            var tempDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Each step runs on a later timer tick against the topmost open form: it checks the
            // menu, toggles watching, checks the new label, marks the article unread, checks
            // again, follows up, and closes with Done.
            using (var script = new FormScript(
                form =>
                {
                    Assert.True(FormScript.HasMenuItem(form, "Done"));
                    Assert.True(FormScript.HasMenuItem(form, "Watch all"));
                    Assert.True(FormScript.HasMenuItem(form, "Mark as unread"));
                },
                FormScript.Click("Watch all"),
                form => Assert.True(FormScript.HasMenuItem(form, "Watch none")),
                FormScript.Click("Mark as unread"),
                form => Assert.True(FormScript.HasMenuItem(form, "Mark as read")),
                FormScript.Click("Follow up"),
                FormScript.Click("Done")))
            using (var form = new ShowArticleForm(null, tempDirectory))
            {
                form.ShowDialog(
                    () => watched = !watched,
                    value => calls.Add("read " + value),
                    (owner, subject, text, message) => calls.Add("follow up " + subject + " " + text.Split('\r')[0]),
                    value => calls.Add("attachments " + value),
                    HeaderTests.ToStream(MessageTests.MixedMessage),
                    false);
            }

            Assert.True(watched);
            // First the attachments callback is called with True for the mixed message, then the
            // read callback with True on opening and False from "Mark as unread". Last comes the
            // follow-up, with the "Re: " subject and the first quoted line.
            Assert.Equal(new[] { "attachments True", "read True", "read False", "follow up Re: mixed >Grüße, a long line that is continued" }, calls);
            // Disposing the form removed its temp directory.
            Assert.False(Directory.Exists(tempDirectory));
        }

        [Theory]
        [InlineData("Post", false, DialogResult.Yes)]
        [InlineData("Save to drafts", false, DialogResult.No)]
        [InlineData("Cancel", false, DialogResult.Cancel)]
        [InlineData(null, true, DialogResult.No)]
        [InlineData(null, false, DialogResult.Cancel)]
        public void EditArticleFormAnswersByTheMenuOrAnEdit(string menuItem, bool edit, DialogResult expected)
        {
            var result = DialogResult.None;
            // Joining 30 nulls gives 29 spaces; each becomes " word", so the line is ">" and 29
            // words, 146 chars, and Body must return it unchanged.
            var longLine = ">" + string.Join(" ", new string[30]).Replace(" ", " word");
            using (var script = new FormScript(
                form =>
                {
                    // The first step marks the subject as edited, and only in the edit cases.
                    if (edit)
                    {
                        ((TextBox)form.Controls["subjectTextBox"]).Modified = true;
                    }
                },
                form =>
                {
                    // Closing with OK answers No after an edit and Cancel otherwise.
                    if (menuItem == null)
                    {
                        // The device's OK button closes a form with DialogResult.OK.
                        form.DialogResult = DialogResult.OK;
                    }
                    else
                    {
                        // "Post" answers Yes, "Save to drafts" answers No and "Cancel" answers
                        // Cancel.
                        FormScript.FindMenuItem(form, menuItem).PerformClick();
                    }
                }))
            using (var form = new EditArticleForm(null, false, "test.group", "Re: subject", 250, longLine))
            {
                result = form.ShowDialog();
                Assert.Equal(longLine, form.Body);
                Assert.Equal("test.group", form.Groups);
            }

            // This is checked after the script's Dispose, so a failed step has already thrown.
            Assert.Equal(expected, result);
        }
    }
}
