/*
 * Runs the application's entry point against a cache prepared on disk, lets scripted steps act on
 * the forms it shows, then reopens the cache to check what the run stored. Each test gets its own
 * temporary directory, deleted on dispose. The cache is closed before Main starts so the program
 * opens the same files itself. The first test watches and marks articles, writes a follow-up into
 * the outbox and samples the group's selected article between dialogs. The second makes the stored
 * schema version mismatch and captures the text of the form that appears.
 */
namespace Mews.Tests.Application
{
    using System;
    using System.IO;
    using System.Linq;
    using Mews.Application;
    using Mews.Mime;
    using Mews.Net.Nntp.Cache;
    using Mews.Tests.Cache;
    using Mews.Tests.Mime;
    using Xunit;

    /// <summary>
    /// Tests in the same xUnit collection are not run in parallel with each other.
    /// </summary>
    [Collection("Forms")]
    public sealed class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, and the Guid makes each directory distinct,
        /// so two tests never share a cache.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), "mews-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Recursive, so the cache file and the article data files under the directory are
            // removed too.
            Directory.Delete(this.directory, true);
        }

        [Fact]
        public void TheStartShowsEachArticleAndSavesAFollowupToTheOutbox()
        {
            using (var database = new Database(this.directory))
            {
                var host = database.AddHost("news.example.test");
                host.UserName = "Jörg";
                host.EmailAddress = "joerg@example.test";
                var group = host.AddGroup("test.group");
                // Article 1 refers to <0@x>, a message that is not in the cache, so its follow-up
                // must carry that reference as well as article 1's own ID.
                CacheTestHelper.AddInboundArticle(database, group, 1, "Newsgroups: test.group\r\nSubject: first\r\nMessage-ID: <1@x>\r\nReferences: <0@x>\r\n\r\nText\r\n", null, false, false);
                // Article 2 reuses the multipart message, whose attached part is what the later
                // HasAttachments check expects.
                CacheTestHelper.AddInboundArticle(database, group, 2, "Message-ID: <2@x>\r\n" + MessageTests.MixedMessage, null, false, false);
            }

            // Filled by script steps that run while the program's forms are open, so the selected
            // article can be read in the middle of the run.
            var selected = new long?[2];
            // The steps act in order on the forms the program opens: watch all, mark as unread,
            // follow up and post, then Done twice, reading the selected article number before each
            // Done.
            using (new FormScript(
                FormScript.Click("Watch all"),
                FormScript.Click("Mark as unread"),
                FormScript.Post("Follow up"),
                FormScript.Click("Post"),
                form => selected[0] = this.ReadSelectedNumber(),
                FormScript.Click("Done"),
                form => selected[1] = this.ReadSelectedNumber(),
                FormScript.Click("Done")))
            {
                Program.Main(new[] { this.directory });
            }

            using (var database = new Database(this.directory))
            {
                var host = database.Hosts.Single();
                var articles = host.Groups.Single().CreateQueryCache().GetOriginalInboundArticles().ToList();
                // Article 1 ends watched and unread, and its single text body has no attachment.
                Assert.Equal(new[] { true, false, false }, new[] { articles[0].IsBeingWatched, articles[0].HasBeenRead, articles[0].HasAttachments });
                // Article 2 ends unwatched and read, and its attached PDF sets HasAttachments.
                Assert.Equal(new[] { false, true, true }, new[] { articles[1].IsBeingWatched, articles[1].HasBeenRead, articles[1].HasAttachments });
                // The selection moved from article 1 to article 2 between the two Done clicks.
                Assert.Equal(new long?[] { 1, 2 }, selected);
                var followup = host.OutboundArticles.Single();
                Assert.Equal(SendStatus.Outbox, followup.SendStatus);
                var message = followup.LoadMessage();
                Assert.Equal("test.group", ((UnstructuredHeaderField)message.Fields["Newsgroups"].Single()).Body);
                Assert.Equal("Re: first", message.Subject);
                Assert.Equal(new Address("Jörg", "joerg@example.test"), message.FromField.Addresses.Single());
                // The follow-up's References are the original's References with the original's
                // Message-ID appended: <0@x>, then <1@x>.
                Assert.Equal(new[] { "<0@x>", "<1@x>" }, ((ReferencesHeaderField)message.Fields["References"].Single()).References);
                // The body quotes the original's "Text" line with "> ", and the Content-Type marks
                // it as format=flowed.
                Assert.Equal("> Text\r\n", ((TextBody)message.Body).Content);
                Assert.Equal("flowed", ((ParameterizedHeaderField)message.Fields["Content-Type"].Single()).Parameters["format"]);
            }
        }

        [Fact]
        public void TheStartShowsWhyACacheOfAnotherVersionIsNotOpened()
        {
            using (var database = new Database(this.directory))
            {
                CacheTestHelper.Execute(database, "UPDATE [Schema] SET [Version] = 2");
            }

            // Stays empty if no form is shown, which makes the Contains assertion below fail.
            var text = string.Empty;
            // Captures the form's title and the text of each direct child control, then closes the
            // form so that Main can return.
            using (new FormScript(form => { text = form.Text + " " + string.Join(" ", form.Controls.Cast<System.Windows.Forms.Control>().Select(control => control.Text)); form.Close(); }))
            {
                Program.Main(new[] { this.directory });
            }

            Assert.Contains("Incompatible database schema", text);
        }

        /// <summary>
        /// Opens a separate Database on the directory, so the value comes from what the program has
        /// already written to the cache.
        /// </summary>
        private long? ReadSelectedNumber()
        {
            using (var database = new Database(this.directory))
            {
                return database.Hosts.Single().Groups.Single().SelectedInboundArticleNumber;
            }
        }
    }
}
