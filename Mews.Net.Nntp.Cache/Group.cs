/*
 * Holds one group row of the cache in memory. Each setter first writes its column through the
 * database's shared GroupUpdater and only then changes the field, so a failed write leaves the
 * object unchanged. The thread queries pick the group's originals (rows with no
 * OriginalInboundArticleId) that match the original side of an InboundArticleFilter, or that have
 * at least one follow-up matching the follow-up side. FormatQueryBodies builds the two condition
 * strings. CreateOriginalInboundArticlesCommand and CreateThreadCountCommand put those strings
 * into SelectThreads and bind the values. The Core methods run the commands.
 */
namespace Mews.Net.Nntp.Cache
{
	using System;
	using System.Collections.Generic;
	using System.Data.SqlServerCe;

	/// <summary>Non-thread safe.</summary><remarks>1.0.0.0</remarks>
	internal sealed class Group : IntIdObject<Group, IGroup>, IGroup
	{
		// Lifetime managed fields
		private const string SelectThreads = " FROM [InboundArticle] AS o WHERE o.[GroupId] = @GroupId AND o.[OriginalInboundArticleId] IS NULL AND (({0}) OR EXISTS (SELECT 1 FROM [InboundArticle] AS f WHERE f.[OriginalInboundArticleId] = o.[Id] AND {1}))";
		private readonly Host host;
		private readonly string name;
		// variable fields:
		private string displayName;
		private int newInboundArticlesReceiveLimit;
		private int cachedInboundArticlesLimit;
		private InboundArticleFilter inboundArticleFilter;
		private long? selectedInboundArticleNumber;

		public IHost Host
		{
			get
			{
				return this.host;
			}
		}

		public string Name
		{
			get
			{
				return this.name;
			}
		}

		public string DisplayName
		{
			get
			{
				return this.displayName;
			}

			set
			{
				// The length is checked before the write, so a name that is too long never reaches
				// the database.
				Mews.Net.Nntp.Cache.Host.AssertMaxLength(value, this.Updater.GroupDisplayNameMaxLength);
				this.Updater.UpdateDisplayName(this.Id, value);
				this.displayName = value;
			}
		}

		public int NewInboundArticlesReceiveLimit
		{
			get
			{
				return this.newInboundArticlesReceiveLimit;
			}

			set
			{
				// There is no range check here; the value goes straight to the updater.
				this.Updater.UpdateNewInboundArticlesReceiveLimit(this.Id, value);
				this.newInboundArticlesReceiveLimit = value;
			}
		}

		public int CachedInboundArticlesLimit
		{
			get
			{
				return this.cachedInboundArticlesLimit;
			}

			set
			{
				this.Updater.UpdateCachedInboundArticlesLimit(this.Id, value);
				this.cachedInboundArticlesLimit = value;
			}
		}

		public InboundArticleFilter InboundArticleFilter
		{
			get
			{
				return this.inboundArticleFilter;
			}

			set
			{
				this.Updater.UpdateInboundArticleFilter(this.Id, value);
				this.inboundArticleFilter = value;
			}
		}

		public long? SelectedInboundArticleNumber
		{
			get
			{
				return this.selectedInboundArticleNumber;
			}

			set
			{
				this.Updater.UpdateSelectedInboundArticleNumber(this.Id, value);
				this.selectedInboundArticleNumber = value;
			}
		}

		public QueryCache CreateQueryCache()
		{
			return new QueryCache(this);
		}
		#region Internal Members
		/// <summary>
		/// The reader must be on a [Group] row that has every column read below.
		/// </summary>
		internal Group(Host host, SqlCeDataReader reader)
			: base((int)reader["Id"])
		{
			this.host = host;
			this.name = (string)reader["Name"];
			this.displayName = SqlCeHelper.GetNullableColumn<string>(reader, "DisplayName");
			this.newInboundArticlesReceiveLimit = (int)reader["NewInboundArticlesReceiveLimit"];
			this.cachedInboundArticlesLimit = (int)reader["CachedInboundArticlesLimit"];
			// A null filter column means that criterion is not set.
			this.inboundArticleFilter = new InboundArticleFilter(
				SqlCeHelper.GetNullableColumn<bool?>(reader, "IsOriginalInboundArticleBeingWatchedFilter"),
				SqlCeHelper.GetNullableColumn<bool?>(reader, "HasOriginalInboundArticleBeenReadFilter"),
				SqlCeHelper.GetNullableColumn<bool?>(reader, "IsFollowupInboundArticleBeingWatchedFilter"),
				SqlCeHelper.GetNullableColumn<bool?>(reader, "HasFollowupInboundArticleBeenReadFilter"));
			this.selectedInboundArticleNumber = SqlCeHelper.GetNullableColumn<long?>(reader, "SelectedInboundArticleNumber");
		}

		internal Host HostObject
		{
			get
			{
				return this.host;
			}
		}

		/// <summary>
		/// The conditions on an original (alias o) and on a follow-up (alias f) that the filter
		/// sets, their values as parameters. A side with no criterion set selects nothing on its
		/// own; the null filter selects every original.
		/// </summary>
		internal static void FormatQueryBodies(InboundArticleFilter filter, out string originalsQueryBody, out string followupsQueryBody)
		{
			// With the null filter, every original matches (1 = 1) and the follow-up side adds
			// nothing (1 = 0).
			if (filter == InboundArticleFilter.NullFilter)
			{
				originalsQueryBody = "1 = 1";
				followupsQueryBody = "1 = 0";
				return;
			}
			// Example: only IsOriginalBeingWatched set gives "o.[IsBeingWatched] =
			// @IsOriginalBeingWatched AND 1 = 1" and "1 = 0", so only watched originals are
			// selected.
			originalsQueryBody = Group.FormatQueryBody("o", filter.IsOriginalBeingWatched, "@IsOriginalBeingWatched", filter.HasOriginalBeenRead, "@HasOriginalBeenRead");
			followupsQueryBody = Group.FormatQueryBody("f", filter.IsFollowupBeingWatched, "@IsFollowupBeingWatched", filter.HasFollowupBeenRead, "@HasFollowupBeenRead");
		}

		internal SqlCeCommand CreateOriginalInboundArticlesCommand(InboundArticleFilter filter, string originalsQueryBody, string followupsQueryBody)
		{
			// The same WHERE clause as the count, ordered by article number.
			return this.CreateQueryCommand("SELECT o.*" + string.Format(Group.SelectThreads, originalsQueryBody, followupsQueryBody) + " ORDER BY o.[Number]", filter);
		}

		internal SqlCeCommand CreateThreadCountCommand(InboundArticleFilter filter, string originalsQueryBody, string followupsQueryBody)
		{
			return this.CreateQueryCommand("SELECT COUNT(*)" + string.Format(Group.SelectThreads, originalsQueryBody, followupsQueryBody), filter);
		}

		/// <summary>
		/// All rows are read into a list before returning, so the reader is already closed when the
		/// caller enumerates. The command is disposed only when the caller asks for it.
		/// </summary>
		internal IEnumerable<IInboundArticle> GetOriginalInboundArticlesCore(SqlCeCommand command, bool disposeCommand)
		{
			try
			{
				var articles = new List<IInboundArticle>();
				using (var reader = command.ExecuteReader())
					while (reader.Read())
						articles.Add(new InboundArticle(this, reader));
				return articles;
			}
			finally
			{
				if (disposeCommand)
					command.Dispose();
			}
		}

		internal static int GetThreadCountCore(SqlCeCommand command, bool disposeCommand)
		{
			try
			{
				return Convert.ToInt32(command.ExecuteScalar());
			}
			finally
			{
				if (disposeCommand)
					command.Dispose();
			}
		}
		#endregion
		#region Private Members
		private GroupUpdater Updater
		{
			get
			{
				return this.host.Database.GroupUpdater;
			}
		}

		private static string FormatQueryBody(string alias, bool? isBeingWatched, string isBeingWatchedParameter, bool? hasBeenRead, string hasBeenReadParameter)
		{
			// With neither criterion set, this side selects nothing.
			if (isBeingWatched == null && hasBeenRead == null)
				return "1 = 0";
			// An unset criterion becomes 1 = 1, so the AND keeps only the criterion that is set.
			return (isBeingWatched == null ? "1 = 1" : alias + ".[IsBeingWatched] = " + isBeingWatchedParameter)
				+ " AND " + (hasBeenRead == null ? "1 = 1" : alias + ".[HasBeenRead] = " + hasBeenReadParameter);
		}

		private SqlCeCommand CreateQueryCommand(string commandText, InboundArticleFilter filter)
		{
			// All five parameters are bound every time, including those the condition strings
			// leave out.
			return CommandHelper.CreateText(this.host.Connection, commandText, "@GroupId", this.Id,
				"@IsOriginalBeingWatched", filter.IsOriginalBeingWatched, "@HasOriginalBeenRead", filter.HasOriginalBeenRead,
				"@IsFollowupBeingWatched", filter.IsFollowupBeingWatched, "@HasFollowupBeenRead", filter.HasFollowupBeenRead);
		}
		#endregion
	}
}
