/*
 * Keeps an updatable result set over the OutboundArticle table and writes article columns by id:
 * date and subject together, send status alone, or the deleted flag alone. The subject column size
 * is read once from the schema at construction. OutboundArticle calls these after its own checks
 * and before updating its in-memory fields.
 */
namespace Mews.Net.Nntp.Cache
{
	using System;
	using System.Data.SqlServerCe;

	/// <summary>1.0.0.0</summary>
	internal sealed class OutboundArticleUpdater : IDisposable
	{
		// Lifetime management fields
		private static readonly string[] articleColumns = new string[] { "DateUtc",      "Subject"       };
		private static readonly string[] sendStatusColumn = new string[] { "SendStatus"  };
		private static readonly string[] isDeletedColumn = new string[] { "IsDeleted"    };
		private readonly SqlCeCommand   command;
		private readonly SqlCeResultSet resultSet;
		private readonly int            subjectMaxLength;

		public void Dispose()
		{
			this.resultSet.Dispose();
			this.command.Dispose();
		}
		#region Constructors
		internal OutboundArticleUpdater(SqlCeConnection connection)
		{
			using (var commandGuard = ScopeGuard.Create(this.command = CommandHelper.Create(connection, OutboundArticleNames.Table)))
			using (var resultSetGuard = ScopeGuard.Create(this.resultSet = this.command.ExecuteResultSet(ResultSetOptions.Updatable)))
			{
				using (var schemaTable = this.resultSet.GetSchemaTable())
				{
					// Sets up readonly fields
					this.subjectMaxLength = SqlCeHelper.GetColumnSize(schemaTable, OutboundArticleNames.SubjectColumn);
				}
				commandGuard.Dismiss();
				resultSetGuard.Dismiss();
			}
		}
		#endregion
		#region Internal Members
		internal int SubjectMaxLength
		{
			get
			{
				return this.subjectMaxLength;
			}
		}

		internal void Update(int articleId, DateTime? dateUtc, string subject)
		{
			// Date and subject are written in one call, in the order of articleColumns, matching
			// how SaveMessage changes both at once.
			this.Update(articleId, OutboundArticleUpdater.articleColumns, dateUtc, subject);
		}

		internal void Update(int articleId, SendStatus sendStatus)
		{
			// The status is stored as an int; OutboundArticle reads it back with a matching cast
			// to SendStatus.
			this.Update(articleId, OutboundArticleUpdater.sendStatusColumn, (int)sendStatus);
		}

		internal void Update(int articleId, bool isDeleted)
		{
			this.Update(articleId, OutboundArticleUpdater.isDeletedColumn, isDeleted);
		}
		#endregion
		private void Update(int articleId, string[] columnNames, params object[] values)
		{
			SqlCeHelper.Update(this.resultSet, new object[] { articleId }, columnNames, values);
		}
	}
}
