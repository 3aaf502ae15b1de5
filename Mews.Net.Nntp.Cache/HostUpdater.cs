/*
 * Holds one updatable result set over the Host table so that a host row's user name, e-mail
 * address, account name and password can be written by id through a shared private Update. The
 * constructor reads five column sizes from the result set's schema. For the account name and
 * password these sizes limit the byte arrays that UpdateAccountName and UpdatePassword write as
 * given. The object owns its command and result set until Dispose.
 */
namespace Mews.Net.Nntp.Cache
{
	using System;
	using System.Data.SqlServerCe;

	/// <summary>1.0.0.0</summary>
	internal sealed class HostUpdater : IDisposable
	{
		// Lifetime management fields
		private static readonly string[] userNameColumn = { "UserName" };
		private static readonly string[] emailAddressColumn = { "EmailAddress" };
		private static readonly string[] accountNameColumn = { "AccountName" };
		private static readonly string[] passwordColumn = { "Password" };
		private readonly SqlCeCommand   command;
		private readonly SqlCeResultSet resultSet;
		private readonly int            hostNameMaxLength;
		private readonly int            userNameMaxLength;
		private readonly int            emailAddressMaxLength;
		private readonly int            accountNameMaxEncryptedLength;
		private readonly int            passwordMaxEncryptedLength;

		public void Dispose()
		{
			// Disposal runs in the reverse of creation: first the result set, then the command
			// that produced it.
			this.resultSet.Dispose();
			this.command.Dispose();
		}
		#region Constructors
		internal HostUpdater(SqlCeConnection connection)
		{
			using (var commandGuard = ScopeGuard.Create(this.command = CommandHelper.Create(connection, "Host")))
			using (var resultSetGuard = ScopeGuard.Create(this.resultSet = this.command.ExecuteResultSet(ResultSetOptions.Updatable)))
			{
				using (var schemaTable = this.resultSet.GetSchemaTable())
				{
					// Sets up readonly fields
					this.hostNameMaxLength = SqlCeHelper.GetColumnSize(schemaTable, "Name");
					this.userNameMaxLength = SqlCeHelper.GetColumnSize(schemaTable, "UserName");
					this.emailAddressMaxLength = SqlCeHelper.GetColumnSize(schemaTable, "EmailAddress");
					this.accountNameMaxEncryptedLength = SqlCeHelper.GetColumnSize(schemaTable, "AccountName");
					this.passwordMaxEncryptedLength = SqlCeHelper.GetColumnSize(schemaTable, "Password");

				}
				// Both guards are dismissed last, after all five sizes are read, so the resources
				// stay open only once construction has succeeded.
				commandGuard.Dismiss();
				resultSetGuard.Dismiss();
			}
		}
		#endregion
		#region Internal Members
		internal int HostNameMaxLength
		{
			get
			{
				return this.hostNameMaxLength;
			}
		}

		internal int UserNameMaxLength
		{
			get
			{
				return this.userNameMaxLength;
			}
		}

		internal int EmailAddressMaxLength
		{
			get
			{
				return this.emailAddressMaxLength;
			}
		}

		internal int AccountNameMaxEncryptedLength
		{
			get
			{
				return this.accountNameMaxEncryptedLength;
			}
		}

		internal int PasswordMaxEncryptedLength
		{
			get
			{
				return this.passwordMaxEncryptedLength;
			}
		}

		internal void UpdateUserName(int hostId, string userName)
		{
			this.Update(hostId, HostUpdater.userNameColumn, userName);
		}

		internal void UpdateEmailAddress(int hostId, string emailAddress)
		{
			this.Update(hostId, HostUpdater.emailAddressColumn, emailAddress);
		}

		internal void UpdateAccountName(int hostId, byte[] accountName)
		{
			this.Update(hostId, HostUpdater.accountNameColumn, accountName);
		}

		internal void UpdatePassword(int hostId, byte[] password)
		{
			this.Update(hostId, HostUpdater.passwordColumn, password);
		}
		#endregion
		/// <summary>
		/// Every public updater funnels through here, wrapping the host id as the single key value
		/// and passing the columns and values in matching order.
		/// </summary>
		private void Update(int hostId, string[] columnNames, params object[] values)
		{
			SqlCeHelper.Update(this.resultSet, new object[] { hostId }, columnNames, values);
		}
	}
}
