/*
 * Keeps one updatable result set open on the Group table so that single columns of a group row can
 * be changed by id without building a new command each time. The constructor opens the command and
 * result set and reads the Name and DisplayName column sizes from its schema, and callers can use
 * these to check lengths before writing. Each Update method pairs a fixed column-name array with
 * its value and hands both to one private Update, which keys the row by the group id. Dispose
 * releases the result set and the command.
 */
namespace Mews.Net.Nntp.Cache
{
	using System;
	using System.Data.SqlServerCe;

	/// <summary>1.0.0.0</summary>
	internal sealed class GroupUpdater : IDisposable
	{
		// Lifetime management fields
		private static readonly string[] displayNameColumn = { "DisplayName" };
		private static readonly string[] newInboundArticlesReceiveLimitColumn = { "NewInboundArticlesReceiveLimit" };
		private static readonly string[] cachedInboundArticlesLimitColumn = { "CachedInboundArticlesLimit" };
		private static readonly string[] selectedInboundArticleNumberColumn = { "SelectedInboundArticleNumber" };
		/// <summary>
		/// The four filter columns are in the same order as the arguments
		/// UpdateInboundArticleFilter passes, so each nullable flag lands in its own column.
		/// </summary>
		private static readonly string[] inboundArticleFilterColumns = { "IsOriginalInboundArticleBeingWatchedFilter", "HasOriginalInboundArticleBeenReadFilter",
		                                                                 "IsFollowupInboundArticleBeingWatchedFilter", "HasFollowupInboundArticleBeenReadFilter" };
		private readonly SqlCeCommand command;
		private readonly SqlCeResultSet resultSet;
		private readonly int            groupNameMaxLength;
		private readonly int            groupDisplayNameMaxLength;
		
		public void Dispose()
		{
			// The result set is disposed before the command it was produced from.
			this.resultSet.Dispose();
			this.command.Dispose();
		}
		#region Constructors
		internal GroupUpdater(SqlCeConnection connection)
		{
			using (var commandGuard = ScopeGuard.Create(this.command = CommandHelper.Create(connection, "Group")))
			using (var resultSetGuard = ScopeGuard.Create(this.resultSet = this.command.ExecuteResultSet(ResultSetOptions.Updatable)))
			{
				using (var schemaTable = this.resultSet.GetSchemaTable())
				{
					// Sets up readonly fields
					this.groupNameMaxLength = SqlCeHelper.GetColumnSize(schemaTable, "Name");
					this.groupDisplayNameMaxLength = SqlCeHelper.GetColumnSize(schemaTable, "DisplayName");
				}
				// The guards are dismissed only after both column sizes have been read, so the
				// command and result set are kept for the object's lifetime only when the
				// constructor completes.
				commandGuard.Dismiss();
				resultSetGuard.Dismiss();
			}
		}
		#endregion
		#region Internal Members
		internal int GroupNameMaxLength
		{
			get
			{
				return this.groupNameMaxLength;
			}
		}

		internal int GroupDisplayNameMaxLength
		{
			get
			{
				return this.groupDisplayNameMaxLength;
			}
		}

		internal void UpdateDisplayName(int groupId, string displayName)
		{
			this.Update(groupId, GroupUpdater.displayNameColumn, displayName);
		}

		internal void UpdateNewInboundArticlesReceiveLimit(int groupId, int newInboundArticlesReceiveLimit)
		{
			this.Update(groupId, GroupUpdater.newInboundArticlesReceiveLimitColumn, newInboundArticlesReceiveLimit);
		}

		internal void UpdateCachedInboundArticlesLimit(int groupId, int cachedInboundArticlesLimit)
		{
			this.Update(groupId, GroupUpdater.cachedInboundArticlesLimitColumn, cachedInboundArticlesLimit);
		}

		internal void UpdateInboundArticleFilter(int groupId, InboundArticleFilter articleFilter)
		{
			this.Update(groupId, GroupUpdater.inboundArticleFilterColumns, articleFilter.IsOriginalBeingWatched, articleFilter.HasOriginalBeenRead, articleFilter.IsFollowupBeingWatched, articleFilter.HasFollowupBeenRead);
		}

		internal void UpdateSelectedInboundArticleNumber(int groupId, long? selectedInboundArticleNumber)
		{
			this.Update(groupId, GroupUpdater.selectedInboundArticleNumberColumn, selectedInboundArticleNumber);
		}
		#endregion
		private void Update(int groupId, string[] columnNames, params object[] values)
		{
			SqlCeHelper.Update(this.resultSet, new object[] { groupId }, columnNames, values);
		}
	}
}
