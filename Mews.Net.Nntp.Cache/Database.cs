/*
 * Opens the SQL Server Compact cache file in a data directory, creating the file and its schema on
 * first use, and checks the schema version. It owns the single connection and the three updaters
 * that hosts, groups and outbound articles write through. All hosts are read once, at
 * construction, into a list that AddHost appends to. Construction holds each resource in a guard
 * until every step has succeeded. Dispose releases the updaters before the connection they were
 * made on.
 */
namespace Mews.Net.Nntp.Cache
{
	using System;
	using System.Collections.Generic;
	using System.Data.Common;
	using System.Data.SqlServerCe;
	using System.IO;
	using System.Linq;

	/// <summary>The cache in a data directory: its file is made there on first use.</summary><remarks>1.0.0.0</remarks>
	public sealed class Database : IDisposable
	{
		// Lifetime management fields
		private const string FileName = "Cache.sdf";
		/// <summary>
		/// This is compared with the value in the [Schema] table. Any other value makes the file
		/// incompatible.
		/// </summary>
		private const int SchemaVersion = 1;
		private readonly string dataDirectory;
		private readonly SqlCeConnection connection;
		private readonly HostUpdater hostUpdater;
		private readonly GroupUpdater groupUpdater;
		private readonly OutboundArticleUpdater outboundArticleUpdater;
		private readonly List<Host> hosts = new List<Host>();

		/// <exception cref="IncompatibleCacheException">The cache file is of another version.</exception>
		public Database(string dataDirectory)
		{
			this.dataDirectory = dataDirectory;
			Directory.CreateDirectory(dataDirectory);
			var filePath = Path.Combine(dataDirectory, Database.FileName);
			var connectionString = "Data Source=" + filePath;
			// This is decided before the engine creates the file. A new file then gets its schema,
			// while an existing one only gets the version check.
			var isNew = !File.Exists(filePath);
			if (isNew)
				using (var engine = new SqlCeEngine(connectionString))
					engine.CreateDatabase();

			// Dismiss is reached only when every step inside has succeeded. Until then the guard
			// still holds the connection.
			using (var connectionGuard = ScopeGuard.Create(this.connection = new SqlCeConnection(connectionString)))
			{
				if (isNew)
					this.CreateSchema();
				// For a new file, CreateSchema has already opened the connection, so isNew is
				// passed as isOpen.
				this.OpenAndAssertCompatible(isNew);
				using (var hostUpdaterGuard = ScopeGuard.Create(this.hostUpdater = new HostUpdater(this.connection)))
				using (var groupUpdaterGuard = ScopeGuard.Create(this.groupUpdater = new GroupUpdater(this.connection)))
				{
					// The last updater has no guard of its own: if it throws, the two guards above
					// are still active.
					this.outboundArticleUpdater = new OutboundArticleUpdater(this.connection);
					hostUpdaterGuard.Dismiss();
					groupUpdaterGuard.Dismiss();
				}
				// Hosts are read in Id order, so Hosts yields them in the order they were created.
				using (var command = CommandHelper.CreateText(this.connection, "SELECT * FROM [Host] ORDER BY [Id]"))
				using (var reader = command.ExecuteReader())
					while (reader.Read())
						this.hosts.Add(new Host(this, reader));
				connectionGuard.Dismiss();
			}
		}

		public IEnumerable<IHost> Hosts
		{
			get
			{
				return this.hosts.Cast<IHost>();
			}
		}

		/// <summary>The longest subject that an outbound article keeps.</summary>
		public int OutboundArticleSubjectMaxLength
		{
			get
			{
				return this.outboundArticleUpdater.SubjectMaxLength;
			}
		}

		/// <exception cref="ArgumentException">The name is empty or longer than its column.</exception>
		public IHost AddHost(string name)
		{
			// An empty or null name throws, and so does a name longer than the column.
			if (string.IsNullOrEmpty(name) || name.Length > this.hostUpdater.HostNameMaxLength)
				throw new ArgumentException("Must be between 1 and " + this.hostUpdater.HostNameMaxLength + " characters long.", "name");
			// Insert hands back a reader on the new row, and Host reads its columns from that
			// reader.
			var host = new Host(this, this.Insert("INSERT INTO [Host] ([Name]) VALUES (@Name)", "Host", "@Name", name));
			this.hosts.Add(host);
			return host;
		}

		public void Dispose()
		{
			this.outboundArticleUpdater.Dispose();
			this.groupUpdater.Dispose();
			this.hostUpdater.Dispose();
			this.connection.Dispose();
		}
		#region Internal Members
		internal string DataDirectory
		{
			get
			{
				return this.dataDirectory;
			}
		}

		internal SqlCeConnection Connection
		{
			get
			{
				return this.connection;
			}
		}

		internal HostUpdater HostUpdater
		{
			get
			{
				return this.hostUpdater;
			}
		}

		internal GroupUpdater GroupUpdater
		{
			get
			{
				return this.groupUpdater;
			}
		}

		internal OutboundArticleUpdater OutboundArticleUpdater
		{
			get
			{
				return this.outboundArticleUpdater;
			}
		}

		/// <summary>
		/// This cache holds no send or receive, so there is never one in progress to refuse an edit.
		/// </summary>
		internal void AssertSendReceiveNotInProgress()
		{
		}

		/// <summary>
		/// Runs the insert and returns a reader on the new row of the table.
		/// </summary>
		internal SqlCeDataReader Insert(string insertText, string table, params object[] parameterNamesAndValues)
		{
			// @@IDENTITY gives the identity created by the last insert on this connection. The
			// select must therefore follow on the same connection, with no other insert in
			// between.
			using (var insert = CommandHelper.CreateText(this.connection, insertText, parameterNamesAndValues))
				insert.ExecuteNonQuery();
			using (var select = CommandHelper.CreateText(this.connection, "SELECT * FROM [" + table + "] WHERE [Id] = @@IDENTITY"))
			{
				// The reader is left open for the caller, already moved onto the new row by Read.
				var reader = select.ExecuteReader();
				reader.Read();
				return reader;
			}
		}
		#endregion
		#region Private Members
		/// <summary>
		/// Opens the connection and leaves it open. Then it runs the embedded Schema.sql one
		/// statement at a time, split at each ';'.
		/// </summary>
		private void CreateSchema()
		{
			this.connection.Open();
			using (var schema = new StreamReader(typeof(Database).Assembly.GetManifestResourceStream(typeof(Database).Namespace + ".Schema.sql")))
				foreach (var statement in schema.ReadToEnd().Split(';'))
					using (var command = CommandHelper.CreateText(this.connection, statement))
						command.ExecuteNonQuery();
		}

		/// <summary>
		/// isOpen is true when CreateSchema has already opened the connection. A file that is not a
		/// readable cache throws a DbException, which is rethrown as IncompatibleCacheException.
		/// </summary>
		private void OpenAndAssertCompatible(bool isOpen)
		{
			object version;
			try
			{
				if (!isOpen)
					this.connection.Open();
				using (var command = CommandHelper.CreateText(this.connection, "SELECT [Version] FROM [Schema]"))
					version = command.ExecuteScalar();
			}
			catch (DbException exception)
			{
				throw new IncompatibleCacheException("The file is no cache of this version.", exception);
			}
			// An empty [Schema] table makes ExecuteScalar return null, which is treated as
			// incompatible too.
			if (version == null || Convert.ToInt32(version) != Database.SchemaVersion)
				throw new IncompatibleCacheException("The cache is of version " + version + ", not " + Database.SchemaVersion + ".");
		}
		#endregion
	}
}
