/*
 * Holds one inbound article row in memory; its message is kept in a file on disk. Each of the
 * three flag setters updates its column before changing the field. Files are spread over
 * directories by Id, at most MaxFilesPerDirectory to a directory. InboundArticleSelector reads
 * either a group's originals or one original's follow-ups through Group's list-building reader.
 */
namespace Mews.Net.Nntp.Cache
{
	using System;
	using System.Collections.Generic;
	using System.Data.SqlServerCe;
	using System.Globalization;
	using System.IO;

	/// <summary>
	/// An article of a group as the cache keeps it: a row of InboundArticle, and the article itself
	/// (header and body) in the file In\{Id / 128 * 128}\{Id}.eml under its host's data directory.
	/// </summary><remarks>1.0.0.0</remarks>
	internal sealed class InboundArticle : IntIdObject<InboundArticle, IInboundArticle>, IInboundArticle
	{
		// Lifetime managed fields
		private const int MaxFilesPerDirectory = 128;
		private readonly Group group;
		private readonly long number;
		private readonly string subject;
		private readonly string from;
		private readonly DateTime? dateUtc;
		// variable fields:
		private bool isBeingWatched;
		private bool hasBeenRead;
		private bool hasAttachments;

		public long Number
		{
			get
			{
				return this.number;
			}
		}

		public string Subject
		{
			get
			{
				return this.subject;
			}
		}

		public string From
		{
			get
			{
				return this.from;
			}
		}

		public DateTime? DateUtc
		{
			get
			{
				return this.dateUtc;
			}
		}

		public bool IsBeingWatched
		{
			get
			{
				return this.isBeingWatched;
			}

			set
			{
				// The row is written first, so a failed update leaves the field unchanged.
				this.Update("IsBeingWatched", value);
				this.isBeingWatched = value;
			}
		}

		public bool HasBeenRead
		{
			get
			{
				return this.hasBeenRead;
			}

			set
			{
				this.Update("HasBeenRead", value);
				this.hasBeenRead = value;
			}
		}

		public bool HasAttachments
		{
			get
			{
				return this.hasAttachments;
			}

			set
			{
				this.Update("HasAttachments", value);
				this.hasAttachments = value;
			}
		}

		public Stream GetContent()
		{
			// Opens the file for reading; the caller owns the stream and must dispose it. A
			// missing file throws.
			return File.OpenRead(InboundArticle.GetDataFilePath(this.group.HostObject.DataDirectory, this.Id));
		}
		#region Internal Members
		internal InboundArticle(Group group, SqlCeDataReader reader)
			: base((int)reader["Id"])
		{
			this.group = group;
			this.number = (long)reader["Number"];
			this.subject = SqlCeHelper.GetNullableColumn<string>(reader, "Subject");
			this.from = SqlCeHelper.GetNullableColumn<string>(reader, "From");
			this.dateUtc = SqlCeHelper.GetNullableColumn<DateTime?>(reader, "DateUtc");
			this.isBeingWatched = (bool)reader["IsBeingWatched"];
			this.hasBeenRead = (bool)reader["HasBeenRead"];
			this.hasAttachments = (bool)reader["HasAttachments"];
		}

		internal static string GetDataFilePath(string hostDataDirectory, int id)
		{
			// Example: Id 300 gives 300 / 128 * 128 = 256, so the path is In\256\300.eml. Ids 0 to
			// 127 go to In\0.
			var subdirectory = (id / MaxFilesPerDirectory * MaxFilesPerDirectory).ToString(CultureInfo.InvariantCulture);
			return Path.Combine(Path.Combine(Path.Combine(hostDataDirectory, "In"), subdirectory), id.ToString(CultureInfo.InvariantCulture) + ".eml");
		}
		#endregion
		#region Private Members
		private void Update(string column, bool value)
		{
			// The column name is placed into the command text. The only callers are the three
			// setters, and each passes a fixed name.
			using (var command = CommandHelper.CreateText(this.group.HostObject.Connection, "UPDATE [InboundArticle] SET [" + column + "] = @Value WHERE [Id] = @Id", "@Value", value, "@Id", this.Id))
				command.ExecuteNonQuery();
		}
		#endregion
	}

	/// <summary>Selects the inbound articles of a group.</summary><remarks>1.0.0.0</remarks>
	internal static class InboundArticleSelector
	{
		/// <summary>With no original, the group's originals; else the follow-ups of that original.</summary>
		internal static IEnumerable<IInboundArticle> GetArticles(Group group, InboundArticle original)
		{
			// Follow-ups are found by their original's Id alone, without checking the group.
			var command = original == null
				? CommandHelper.CreateText(group.HostObject.Connection, "SELECT * FROM [InboundArticle] WHERE [GroupId] = @GroupId AND [OriginalInboundArticleId] IS NULL ORDER BY [Number]", "@GroupId", group.Id)
				: CommandHelper.CreateText(group.HostObject.Connection, "SELECT * FROM [InboundArticle] WHERE [OriginalInboundArticleId] = @Id ORDER BY [Number]", "@Id", original.Id);
			// Passes true, so the command is disposed once all rows have been read.
			return group.GetOriginalInboundArticlesCore(command, true);
		}
	}
}
