/*
 * Central table, column and index names for outbound articles, shared by OutboundArticle and
 * OutboundArticleUpdater so both refer to the same schema.
 */
namespace Mews.Net.Nntp.Cache
{
	/// <summary>1.0.0.0</summary>
	internal static class OutboundArticleNames
	{
		internal const string Table = "OutboundArticle";

		internal const string IdColumn        = "Id";
		internal const string HostIdColumn    = "HostId";
		internal const string DateUtcColumn   = "DateUtc";
		internal const string SubjectColumn   = "Subject";
		internal const string SendStatusColumn = "SendStatus";
		internal const string IsDeletedColumn = "IsDeleted";

		internal const string IsDeletedSendStatusDateUtcIndex = "IsDeletedSendStatusDateUtc";
		internal const string HostIdIsDeletedSendStatusDateUtcIndex = "HostIdIsDeletedSendStatusDateUtc";
		/// <summary>
		/// Only the host id and send status are listed as insertable; no other column names are
		/// given here.
		/// </summary>
		internal static readonly string[] InsertableColumns = new string[] { HostIdColumn, SendStatusColumn };

	}
}
