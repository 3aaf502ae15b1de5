/*
 * Tests a group's query cache: which threads the group's inbound article filter selects, and
 * whether article flags set through the query cache are stored. AddThreeThreads builds a fixed set
 * of threads through the SQL helper. Article gives each number a distinct text of the same shape,
 * so subject, sender, date and content can be checked. The filter is read from the group when a
 * query runs, so changing it on an open query cache changes the next result.
 */
namespace Mews.Tests.Cache
{
    using System;
    using System.IO;
    using System.Linq;
    using Mews.Net.Nntp.Cache;
    using Xunit;

    public sealed class QueryCacheTests : IDisposable
    {
        private readonly string directory = Path.Combine(Path.GetTempPath(), "mews-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(this.directory, true);
        }

        internal static string Article(long number)
        {
            return "From: A <a@example.test>\r\nSubject: article " + number + "\r\nMessage-ID: <" + number + "@example.test>\r\nDate: Tue, 1 Jul 2003 10:52:37 +0000\r\n\r\nBody " + number + "\r\n";
        }

        /// <summary>
        /// Arguments are the filter's values for original watched, original read, follow-up watched
        /// and follow-up read, where null leaves a value unchecked. Traced on the fixture, (null,
        /// false, null, false) keeps thread 1 by its unread original and thread 3 by its unread
        /// follow-up. Thread 5 is dropped, having a read original and no follow-up.
        /// </summary>
        [Theory]
        [InlineData(null, null, null, null, new long[] { 1, 3, 5 })]
        [InlineData(null, false, null, null, new long[] { 1 })]
        [InlineData(null, false, null, false, new long[] { 1, 3 })]
        [InlineData(true, null, null, null, new long[] { 5 })]
        [InlineData(null, null, null, true, new long[] { 1 })]
        [InlineData(false, true, null, null, new long[] { 3 })]
        public void TheGroupsFilterSelectsThreadsByTheirOriginalOrAFollowup(bool? isOriginalBeingWatched, bool? hasOriginalBeenRead, bool? isFollowupBeingWatched, bool? hasFollowupBeenRead, long[] expected)
        {
            using (var database = new Database(this.directory))
            {
                var group = this.AddThreeThreads(database);
                group.InboundArticleFilter = new InboundArticleFilter(isOriginalBeingWatched, hasOriginalBeenRead, isFollowupBeingWatched, hasFollowupBeenRead);
                using (var queryCache = group.CreateQueryCache())
                {
                    // Original numbers come back in ascending order, and the thread count agrees
                    // with the length of that list.
                    Assert.Equal(expected, queryCache.GetOriginalInboundArticles().Select(article => article.Number));
                    Assert.Equal(expected.Length, queryCache.GetThreadCount());
                }
            }
        }

        [Fact]
        public void AQueryCacheFollowsTheGroupsFilterAndArticlesKeepTheirFlags()
        {
            using (var database = new Database(this.directory))
            {
                var group = this.AddThreeThreads(database);
                using (var queryCache = group.CreateQueryCache())
                {
                    // With no filter set, all three threads count.
                    Assert.Equal(3, queryCache.GetThreadCount());
                    // The open query cache sees the new filter without being recreated, and only
                    // thread 5's original is watched.
                    group.InboundArticleFilter = new InboundArticleFilter(true, null, null, null);
                    Assert.Equal(1, queryCache.GetThreadCount());
                    // NullFilter shows every thread again, so First is article 1.
                    group.InboundArticleFilter = InboundArticleFilter.NullFilter;
                    var first = queryCache.GetOriginalInboundArticles().First();
                    // From keeps the field's raw text, and the +0000 date converts to the same
                    // clock time.
                    Assert.Equal(new object[] { "article 1", "A <a@example.test>", new DateTime(2003, 7, 1, 10, 52, 37) }, new object[] { first.Subject, first.From, first.DateUtc });
                    // These flags are stored at once; the reopened cache below reads them back.
                    first.IsBeingWatched = true;
                    first.HasBeenRead = true;
                    first.HasAttachments = true;
                    // The content is exactly the text that was written to the article's data file.
                    using (var content = new StreamReader(first.GetContent()))
                    {
                        Assert.Equal(Article(1), content.ReadToEnd());
                    }
                }
            }

            // A new Database and query cache show the flags came from the file and not from
            // memory.
            using (var database = new Database(this.directory))
            using (var queryCache = database.Hosts.Single().Groups.Single().CreateQueryCache())
            {
                var first = queryCache.GetOriginalInboundArticles().First();
                Assert.Equal(new[] { true, true, true }, new[] { first.IsBeingWatched, first.HasBeenRead, first.HasAttachments });
            }
        }

        /// <summary>
        /// 1: unread original with a read follow-up 2; 3: read original with an unread follow-up 4;
        /// 5: watched and read original with no follow-up.
        /// </summary>
        private IGroup AddThreeThreads(Database database)
        {
            var group = database.AddHost("news.example.test").AddGroup("test.group");
            // Each follow-up links to its original by the row ID that AddInboundArticle returns,
            // not by the article number.
            var first = CacheTestHelper.AddInboundArticle(database, group, 1, Article(1), null, false, false);
            CacheTestHelper.AddInboundArticle(database, group, 2, Article(2), first, false, true);
            var third = CacheTestHelper.AddInboundArticle(database, group, 3, Article(3), null, false, true);
            CacheTestHelper.AddInboundArticle(database, group, 4, Article(4), third, false, false);
            CacheTestHelper.AddInboundArticle(database, group, 5, Article(5), null, true, true);
            return group;
        }
    }
}
