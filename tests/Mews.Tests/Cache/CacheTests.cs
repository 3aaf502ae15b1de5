/*
 * Checks the cache's persistence rules through its public API. Host and group settings survive
 * closing and reopening, values longer than their columns are refused, and outbound articles
 * follow their send-status rules. A cache with another schema version, or a file that is no
 * database at all, is rejected. Each test works in its own temporary directory and reopens
 * Database on it, which shows the values reached the file rather than staying in memory.
 */
namespace Mews.Tests.Cache
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Mews.Mime;
    using Mews.Net.Nntp.Cache;
    using Xunit;

    public sealed class CacheTests : IDisposable
    {
        /// <summary>
        /// The Guid keeps each test instance's cache separate.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), "mews-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(this.directory, true);
        }

        [Fact]
        public void HostAndGroupSettingsAreKeptAcrossOpenings()
        {
            // Compared by equality after reopening, because the group returns a filter rebuilt
            // from the file, not this instance.
            var filter = new InboundArticleFilter(true, null, null, false);
            using (var database = new Database(this.directory))
            {
                var host = database.AddHost("news.example.test");
                host.UserName = "Jörg";
                host.EmailAddress = "joerg@example.test";
                host.AccountName = "account";
                host.Password = "secret-password";
                var group = host.AddGroup("test.group");
                group.DisplayName = "Test";
                group.NewInboundArticlesReceiveLimit = 7;
                group.CachedInboundArticlesLimit = 70;
                group.InboundArticleFilter = filter;
                // 12345678901 exceeds the int range of 2147483647, so this checks that the column
                // keeps 64-bit numbers.
                group.SelectedInboundArticleNumber = 12345678901;
            }

            // The second opening reads every value back from the file.
            using (var database = new Database(this.directory))
            {
                var host = database.Hosts.Single();
                var group = host.Groups.Single();
                Assert.Equal(
                    new object[] { "news.example.test", "Jörg", "joerg@example.test", "account", "secret-password" },
                    new object[] { host.Name, host.UserName, host.EmailAddress, host.AccountName, host.Password });
                Assert.Equal(
                    new object[] { "test.group", "Test", 7, 70, filter, 12345678901L },
                    new object[] { group.Name, group.DisplayName, group.NewInboundArticlesReceiveLimit, group.CachedInboundArticlesLimit, group.InboundArticleFilter, group.SelectedInboundArticleNumber });
                // Resetting the selected number to null must be accepted.
                group.SelectedInboundArticleNumber = null;
                // The group's Host is the very instance that the Database handed out, not a copy.
                Assert.Same(host, group.Host);
            }

            // Reads the raw cache file as UTF-8 text to see what is stored in readable form.
            var file = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(this.directory, "Cache.sdf")));
            // The password must not appear as plain text in the file. The e-mail address does,
            // which shows the search would find plainly stored text.
            Assert.DoesNotContain("secret-password", file);
            Assert.Contains("joerg@example.test", file);
        }

        [Fact]
        public void ValuesLongerThanTheirColumnsAreRefused()
        {
            using (var database = new Database(this.directory))
            {
                // Host, user, group and display names accept 100 characters, and 101 throws
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => database.AddHost(new string('h', 101)));
                var host = database.AddHost(new string('h', 100));
                Assert.Throws<ArgumentException>(() => host.UserName = new string('u', 101));
                // 600 characters exceed the password's limit; this test does not pin down the
                // exact limit.
                Assert.Throws<ArgumentException>(() => host.Password = new string('p', 600));
                Assert.Throws<ArgumentException>(() => host.AddGroup(new string('g', 101)));
                // The group with the 100-character name is added, and only the display name
                // assignment throws.
                Assert.Throws<ArgumentException>(() => host.AddGroup(new string('g', 100)).DisplayName = new string('d', 101));
                // The refused host was not added, so only the valid one exists.
                Assert.Single(database.Hosts);
            }
        }

        [Fact]
        public void OutboundArticlesAreSavedLoadedSentAndDeletedByTheRules()
        {
            using (var database = new Database(this.directory))
            {
                var host = database.AddHost("news.example.test");
                var article = host.CreateOutboundArticle();
                // A new outbound article starts as a draft whose loaded message is empty.
                Assert.Equal(SendStatus.Draft, article.SendStatus);
                Assert.Null(article.LoadMessage().Subject);

                var message = new Message { Subject = "Hello", Body = new TextBody("plain") { Content = "Text" } };
                // Saving assigns a Message-ID to the message and copies its Subject and Date into
                // the article's columns.
                article.SaveMessage(message);
                var firstId = message.MessageId;
                Assert.NotNull(firstId);
                Assert.Equal("Hello", article.Subject);
                Assert.Equal(message.Date, article.DateUtc);

                var loaded = article.LoadMessage();
                Assert.Equal(firstId, loaded.MessageId);
                Assert.Equal("Text", ((TextBody)loaded.Body).Content);
                // Saving an unchanged message keeps its ID, while any change, such as the subject
                // below, makes the save assign a new one.
                article.SaveMessage(loaded);
                Assert.Equal(firstId, loaded.MessageId);
                loaded.Subject = "Changed";
                article.SaveMessage(loaded);
                Assert.NotEqual(firstId, loaded.MessageId);
                Assert.Equal("Changed", host.OutboundArticles.Single().Subject);

                // Draft and Outbox may be set in either direction. Setting Sent directly throws
                // ArgumentException and leaves the stored status at Draft.
                article.SendStatus = SendStatus.Outbox;
                article.SendStatus = SendStatus.Draft;
                Assert.Throws<ArgumentException>(() => article.SendStatus = SendStatus.Sent);
                Assert.Equal(SendStatus.Draft, host.OutboundArticles.Single().SendStatus);

                var sent = host.CreateOutboundArticle();
                // Stores status value 2 for every article except the first, bypassing the property
                // that refuses Sent.
                CacheTestHelper.Execute(database, "UPDATE [OutboundArticle] SET [SendStatus] = 2 WHERE [Id] <> (SELECT MIN([Id]) FROM [OutboundArticle])");
                // Once the article is sent, changing its status or saving a message into it throws
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => sent.SendStatus = SendStatus.Outbox);
                Assert.Throws<InvalidOperationException>(() => sent.SaveMessage(new Message()));

                // A deleted article drops out of OutboundArticles, leaving only the sent one.
                article.IsDeleted = true;
                Assert.Equal(new[] { sent }, host.OutboundArticles);
            }
        }

        [Fact]
        public void ACacheOfAnotherVersionIsRefused()
        {
            using (var database = new Database(this.directory))
            {
                CacheTestHelper.Execute(database, "UPDATE [Schema] SET [Version] = 2");
            }

            // The version mismatch makes the constructor throw IncompatibleCacheException.
            Assert.Throws<IncompatibleCacheException>(() => new Database(this.directory));
            // A file that is not a database at all is reported with the same exception.
            File.WriteAllText(Path.Combine(this.directory, "Cache.sdf"), "no database");
            Assert.Throws<IncompatibleCacheException>(() => new Database(this.directory));
        }
    }
}
