/*
 * Writes cache rows directly with SQL, so tests can set up states that the public cache API does
 * not create, such as received inbound articles or a changed schema version. AddInboundArticle
 * parses the article text to fill the header columns and inserts the row. It then writes the same
 * text to the data file path that the cache derives from the new row's ID.
 */
namespace Mews.Tests.Cache
{
    using System;
    using System.IO;
    using System.Text;
    using Mews.Net.Nntp.Cache;

    /// <summary>
    /// Puts rows and inbound articles into a cache with SQL on its own file, as a receive would.
    /// </summary>
    internal static class CacheTestHelper
    {
        internal static void Execute(Database database, string commandText, params object[] parameterNamesAndValues)
        {
            using (var command = CommandHelper.CreateText(database.Connection, commandText, parameterNamesAndValues))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds an inbound article (a follow-up where original is given) and writes its file.
        /// </summary>
        internal static int AddInboundArticle(Database database, IGroup group, long number, string content, int? original, bool isBeingWatched, bool hasBeenRead)
        {
            // Parsing fills the Message-ID, Subject, From and Date columns from the same text that
            // is stored on disk, so the row and the file agree.
            var message = Mews.Mime.Message.Parse(new MemoryStream(Encoding.UTF8.GetBytes(content)));
            using (var reader = database.Insert(
                "INSERT INTO [InboundArticle] ([GroupId], [Number], [MessageId], [Subject], [From], [DateUtc], [OriginalInboundArticleId], [IsBeingWatched], [HasBeenRead]) " +
                "VALUES (@GroupId, @Number, @MessageId, @Subject, @From, @DateUtc, @Original, @IsBeingWatched, @HasBeenRead)",
                "InboundArticle",
                "@GroupId", ((Group)group).Id, "@Number", number, "@MessageId", message.MessageId, "@Subject", message.Subject,
                "@From", message.FromField == null ? null : message.FromField.Body, "@DateUtc", message.Date, "@Original", original,
                "@IsBeingWatched", isBeingWatched, "@HasBeenRead", hasBeenRead))
            {
                // The ID generated for the inserted row, which also names the article's data file.
                var id = (int)reader["Id"];
                var path = InboundArticle.GetDataFilePath(((Host)group.Host).DataDirectory, id);
                // The folder may not exist yet for a new host, and WriteAllText does not create
                // folders.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, content);
                return id;
            }
        }
    }
}
