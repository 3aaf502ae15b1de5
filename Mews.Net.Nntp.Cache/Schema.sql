CREATE TABLE [Schema] (
	[Version] int NOT NULL
);
INSERT INTO [Schema] ([Version]) VALUES (1);
CREATE TABLE [Host] (
	[Id] int IDENTITY(1,1) PRIMARY KEY,
	[Name] nvarchar(100) NOT NULL,
	[UserName] nvarchar(100) NULL,
	[EmailAddress] nvarchar(100) NULL,
	[AccountName] varbinary(512) NULL,
	[Password] varbinary(512) NULL
);
CREATE TABLE [Group] (
	[Id] int IDENTITY(1,1) PRIMARY KEY,
	[HostId] int NOT NULL REFERENCES [Host] ([Id]),
	[Name] nvarchar(100) NOT NULL,
	[DisplayName] nvarchar(100) NULL,
	[NewInboundArticlesReceiveLimit] int NOT NULL DEFAULT 100,
	[CachedInboundArticlesLimit] int NOT NULL DEFAULT 1000,
	[IsOriginalInboundArticleBeingWatchedFilter] bit NULL,
	[HasOriginalInboundArticleBeenReadFilter] bit NULL,
	[IsFollowupInboundArticleBeingWatchedFilter] bit NULL,
	[HasFollowupInboundArticleBeenReadFilter] bit NULL,
	[SelectedInboundArticleNumber] bigint NULL
);
CREATE TABLE [InboundArticle] (
	[Id] int IDENTITY(1,1) PRIMARY KEY,
	[GroupId] int NOT NULL REFERENCES [Group] ([Id]),
	[Number] bigint NOT NULL,
	[MessageId] nvarchar(250) NOT NULL,
	[Subject] nvarchar(250) NULL,
	[From] nvarchar(250) NULL,
	[DateUtc] datetime NULL,
	[OriginalInboundArticleId] int NULL REFERENCES [InboundArticle] ([Id]),
	[IsBeingWatched] bit NOT NULL DEFAULT 0,
	[HasBeenRead] bit NOT NULL DEFAULT 0,
	[HasAttachments] bit NOT NULL DEFAULT 0
);
CREATE TABLE [OutboundArticle] (
	[Id] int IDENTITY(1,1) PRIMARY KEY,
	[HostId] int NOT NULL REFERENCES [Host] ([Id]),
	[DateUtc] datetime NULL,
	[Subject] nvarchar(250) NULL,
	[SendStatus] int NOT NULL,
	[IsDeleted] bit NOT NULL DEFAULT 0
);
CREATE INDEX [IsDeletedSendStatusDateUtc] ON [OutboundArticle] ([IsDeleted], [SendStatus], [DateUtc]);
CREATE INDEX [HostIdIsDeletedSendStatusDateUtc] ON [OutboundArticle] ([HostId], [IsDeleted], [SendStatus], [DateUtc])
