/*
 * Holds one host row of the cache in memory. Setters check the value, write it through the
 * database's HostUpdater, and then change the field. The account name and password are stored
 * encrypted with ProtectedData for the current Windows user and decrypted when the row is read.
 * Groups are loaded on first access and kept in a list that AddGroup extends. Outbound articles
 * are queried again on every access.
 */
namespace Mews.Net.Nntp.Cache
{
	using System;
	using System.Collections.Generic;
	using System.Data.SqlServerCe;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Security.Cryptography;
	using System.Text;

	/// <summary>Non-thread safe.</summary><remarks>1.0.0.0</remarks>
	internal sealed class Host : IntIdObject<Host, IHost>, IHost
	{
		// Lifetime managed fields
		private readonly Database database;
		private readonly string name;
		// variable fields:
		private string userName;
		private string emailAddress;
		private string accountName;
		private string password;
		private List<Group> groups;

		public string Name
		{
			get
			{
				return this.name;
			}
		}

		public string UserName
		{
			get
			{
				return this.userName;
			}

			set
			{
				// Null passes the length check and is written as it is.
				Host.AssertMaxLength(value, this.database.HostUpdater.UserNameMaxLength);
				this.database.HostUpdater.UpdateUserName(this.Id, value);
				this.userName = value;
			}
		}

		public string EmailAddress
		{
			get
			{
				return this.emailAddress;
			}

			set
			{
				Host.AssertMaxLength(value, this.database.HostUpdater.EmailAddressMaxLength);
				this.database.HostUpdater.UpdateEmailAddress(this.Id, value);
				this.emailAddress = value;
			}
		}

		/// <summary>Kept encrypted; the length limit is on the encrypted bytes.</summary>
		public string AccountName
		{
			get
			{
				return this.accountName;
			}

			set
			{
				// The value is encrypted before the write. A value too long once encrypted throws,
				// and then neither the row nor the field changes.
				this.database.HostUpdater.UpdateAccountName(this.Id, Host.Encrypt(value, this.database.HostUpdater.AccountNameMaxEncryptedLength));
				this.accountName = value;
			}
		}

		/// <summary>Kept encrypted; the length limit is on the encrypted bytes.</summary>
		public string Password
		{
			get
			{
				return this.password;
			}

			set
			{
				this.database.HostUpdater.UpdatePassword(this.Id, Host.Encrypt(value, this.database.HostUpdater.PasswordMaxEncryptedLength));
				this.password = value;
			}
		}

		public IEnumerable<IGroup> Groups
		{
			get
			{
				return this.GetGroups().Cast<IGroup>();
			}
		}

		public IEnumerable<IOutboundArticle> OutboundArticles
		{
			get
			{
				var articles = new List<IOutboundArticle>();
				// Deleted articles are skipped, and each access returns a new list.
				using (var command = CommandHelper.CreateText(this.Connection, "SELECT * FROM [OutboundArticle] WHERE [HostId] = @HostId AND [IsDeleted] = 0 ORDER BY [Id]", "@HostId", this.Id))
				using (var reader = command.ExecuteReader())
					while (reader.Read())
						articles.Add(new OutboundArticle(this, reader));
				return articles;
			}
		}

		/// <exception cref="ArgumentException">The name is empty or longer than its column.</exception>
		public IGroup AddGroup(string name)
		{
			if (string.IsNullOrEmpty(name))
				throw new ArgumentException("Cannot be null or empty.", "name");
			Host.AssertMaxLength(name, this.database.GroupUpdater.GroupNameMaxLength);
			// The list is loaded before the insert. Loading it afterwards would already include
			// the new row, and the Add below would then add it a second time.
			var groups = this.GetGroups();
			// DisplayName starts out equal to the name.
			using (var reader = this.database.Insert("INSERT INTO [Group] ([HostId], [Name], [DisplayName]) VALUES (@HostId, @Name, @Name)", "Group", "@HostId", this.Id, "@Name", name))
				groups.Add(new Group(this, reader));
			return groups[groups.Count - 1];
		}

		/// <summary>A draft with no message yet.</summary>
		public IOutboundArticle CreateOutboundArticle()
		{
			// This method is empty in this cache, so the call never throws.
			this.database.AssertSendReceiveNotInProgress();
			var columns = OutboundArticleNames.InsertableColumns;
			// Example: columns A and B give "INSERT INTO [T] ([A], [B]) VALUES (@A, @B)".
			var insert = "INSERT INTO [" + OutboundArticleNames.Table + "] ([" + string.Join("], [", columns) + "]) VALUES (@" + string.Join(", @", columns) + ")";
			using (var reader = this.database.Insert(insert, OutboundArticleNames.Table, "@" + OutboundArticleNames.HostIdColumn, this.Id, "@" + OutboundArticleNames.SendStatusColumn, (int)SendStatus.Draft))
				return new OutboundArticle(this, reader);
		}
		#region Internal Members
		internal Host(Database database, SqlCeDataReader reader)
			: base((int)reader["Id"])
		{
			this.database = database;
			this.name = (string)reader["Name"];
			this.userName = SqlCeHelper.GetNullableColumn<string>(reader, "UserName");
			this.emailAddress = SqlCeHelper.GetNullableColumn<string>(reader, "EmailAddress");
			// Null columns stay null; the others are decrypted for the current user.
			this.accountName = Host.Decrypt(SqlCeHelper.GetNullableColumn<byte[]>(reader, "AccountName"));
			this.password = Host.Decrypt(SqlCeHelper.GetNullableColumn<byte[]>(reader, "Password"));
		}

		internal Database Database
		{
			get
			{
				return this.database;
			}
		}

		internal SqlCeConnection Connection
		{
			get
			{
				return this.database.Connection;
			}
		}

		/// <summary>A folder of the host's own under the cache's directory.</summary>
		internal string DataDirectory
		{
			get
			{
				// Id 7 gives <data directory>\7. The invariant culture keeps the digits the same
				// in every culture.
				return Path.Combine(this.database.DataDirectory, this.Id.ToString(CultureInfo.InvariantCulture));
			}
		}

		/// <exception cref="ArgumentException">The value is longer than maxLength.</exception>
		internal static void AssertMaxLength(string value, int maxLength)
		{
			if (value != null && value.Length > maxLength)
				throw new ArgumentException("Must be at most " + maxLength + " characters long.", "value");
		}
		#endregion
		#region Private Members
		private List<Group> GetGroups()
		{
			// The groups are loaded once. Afterwards only AddGroup adds to the list.
			if (this.groups == null)
			{
				this.groups = new List<Group>();
				using (var command = CommandHelper.CreateText(this.Connection, "SELECT * FROM [Group] WHERE [HostId] = @HostId ORDER BY [Id]", "@HostId", this.Id))
				using (var reader = command.ExecuteReader())
					while (reader.Read())
						this.groups.Add(new Group(this, reader));
			}
			return this.groups;
		}

		private static byte[] Encrypt(string value, int maxEncryptedLength)
		{
			if (value == null)
				return null;
			// The bytes are tied to the current Windows user, with no extra entropy.
			var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
			// The limit applies to the encrypted length, so the check comes after encryption.
			if (encrypted.Length > maxEncryptedLength)
				throw new ArgumentException("Is too long once encrypted.", "value");
			return encrypted;
		}

		private static string Decrypt(byte[] value)
		{
			return value == null ? null : Encoding.UTF8.GetString(ProtectedData.Unprotect(value, null, DataProtectionScope.CurrentUser));
		}
		#endregion
	}
}
