namespace Mews.Net.Nntp.Cache
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using Mews.Mime;

	/// <summary>Where an outbound article is on its way to the host.</summary><remarks>1.0.0.0</remarks>
	public enum SendStatus
	{
		Draft,
		Outbox,
		Sent
	}

	/// <summary>A news server and what the cache keeps of it.</summary><remarks>1.0.0.0</remarks>
	public interface IHost : IEquatable<IHost>
	{
		string Name { get; }
		string UserName { get; set; }
		string EmailAddress { get; set; }
		string AccountName { get; set; }
		string Password { get; set; }
		IEnumerable<IGroup> Groups { get; }
		IEnumerable<IOutboundArticle> OutboundArticles { get; }
		IGroup AddGroup(string name);
		IOutboundArticle CreateOutboundArticle();
	}

	/// <summary>A newsgroup of a host.</summary><remarks>1.0.0.0</remarks>
	public interface IGroup : IEquatable<IGroup>
	{
		IHost Host { get; }
		string Name { get; }
		string DisplayName { get; set; }
		int NewInboundArticlesReceiveLimit { get; set; }
		int CachedInboundArticlesLimit { get; set; }
		InboundArticleFilter InboundArticleFilter { get; set; }
		long? SelectedInboundArticleNumber { get; set; }
		QueryCache CreateQueryCache();
	}

	/// <summary>An article written here, to be sent to its host.</summary><remarks>1.0.0.0</remarks>
	public interface IOutboundArticle : IEquatable<IOutboundArticle>
	{
		IHost Host { get; }
		DateTime? DateUtc { get; }
		string Subject { get; }
		SendStatus SendStatus { get; set; }
		bool IsDeleted { get; set; }
		Message LoadMessage();
		void SaveMessage(Message message);
	}

	/// <summary>An article received from a group: an original, or a follow-up in its thread.</summary><remarks>1.0.0.0</remarks>
	public interface IInboundArticle : IEquatable<IInboundArticle>
	{
		long Number { get; }
		string Subject { get; }
		string From { get; }
		DateTime? DateUtc { get; }
		bool IsBeingWatched { get; set; }
		bool HasBeenRead { get; set; }
		bool HasAttachments { get; set; }
		Stream GetContent();
	}
}
