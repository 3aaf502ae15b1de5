/*
 * Caches the SQL commands for a group's original-article and thread-count queries and rebuilds
 * them only when the group's inbound article filter changes. Each query method first calls
 * UpdateQueryBodies, which compares the stored filter with the group's current one. On a change it
 * reformats both query bodies and disposes the commands, so the next call creates a fresh command
 * lazily. Dispose releases whatever commands exist.
 */
namespace Mews.Net.Nntp.Cache
{
	using System;
	using System.Collections.Generic;
	using System.Data.SqlServerCe;

	/// <summary>Non-thread safe.</summary><remarks>1.0.0.0</remarks>
	public sealed class QueryCache : IDisposable
	{
		// Lifetime management fields
		private readonly Group      group;
		private InboundArticleFilter articleFilter = InboundArticleFilter.NullFilter;
		private string cachedOriginalsQueryBody;    // Local copy to allow different default values.
		private string cachedFollowupsQueryBody;    // Local copy to allow different default values.
		private SqlCeCommand  cachedOriginalInboundArticlesCommand;
		private SqlCeCommand  cachedThreadCountCommand;

		/// <summary>.</summary><remarks>1.0.0.0</remarks>
		public IGroup Group
		{
			get
			{
				return this.group;
			}
		}

		/// <summary>Invoke multiple times to execute efficently.</summary><remarks>1.0.0.0</remarks>
		public IEnumerable<IInboundArticle> GetOriginalInboundArticles()
		{
			this.UpdateQueryBodies();
			// With the null filter no command is built and the articles come from
			// InboundArticleSelector instead; GetThreadCount still uses a command in that case.
			if (this.articleFilter == InboundArticleFilter.NullFilter)
				return InboundArticleSelector.GetArticles(this.group, null);
			else
			{
				// The cast to object makes the null test a plain reference check.
				if ((object)this.cachedOriginalInboundArticlesCommand == null)
					this.cachedOriginalInboundArticlesCommand = this.group.CreateOriginalInboundArticlesCommand(this.articleFilter, this.cachedOriginalsQueryBody, this.cachedFollowupsQueryBody);
				return this.group.GetOriginalInboundArticlesCore(this.cachedOriginalInboundArticlesCommand, false);
			}
		}

		/// <summary>Invoke multiple times to execute efficently.</summary><remarks>1.0.0.0</remarks>
		public int GetThreadCount()
		{
			this.UpdateQueryBodies();
			if ((object)this.cachedThreadCountCommand == null)
				this.cachedThreadCountCommand = this.group.CreateThreadCountCommand(this.articleFilter, this.cachedOriginalsQueryBody, this.cachedFollowupsQueryBody);
			return Mews.Net.Nntp.Cache.Group.GetThreadCountCore(this.cachedThreadCountCommand, false);
		}
		#region IDisposable Members
		public void Dispose()
		{
			this.DisposeCommands();
		}
		#endregion
		#region Internal Members
		internal QueryCache(Group group)
		{
			this.group = group;
			// The starting filter is NullFilter, so query bodies for it are ready before the first
			// call, and UpdateQueryBodies reformats only if the group holds a different filter.
			Mews.Net.Nntp.Cache.Group.FormatQueryBodies(this.articleFilter, out this.cachedOriginalsQueryBody, out this.cachedFollowupsQueryBody);
		}
		#endregion
		#region Private/Overriding Members
		private void UpdateQueryBodies()
		{
			if (this.articleFilter != this.group.InboundArticleFilter)
			{
				this.articleFilter = this.group.InboundArticleFilter;
				Mews.Net.Nntp.Cache.Group.FormatQueryBodies(this.articleFilter, out this.cachedOriginalsQueryBody, out this.cachedFollowupsQueryBody);
				this.DisposeCommands();
			}
		}

		private void DisposeCommands()
		{
			if ((object)this.cachedThreadCountCommand != null)
			{
				this.cachedThreadCountCommand.Dispose();
				// Clearing the fields lets the commands be rebuilt on the next query and makes a
				// repeated Dispose do nothing.
				this.cachedThreadCountCommand = null;
			}
			if ((object)this.cachedOriginalInboundArticlesCommand != null)
			{
				this.cachedOriginalInboundArticlesCommand.Dispose();
				this.cachedOriginalInboundArticlesCommand = null;
			}
		}
		#endregion
	}
}
