namespace Mews.Net.Nntp.Cache
{
	using System;
	using System.Data.SqlServerCe;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.IO;
	using Mews.Mime;

	/// <summary>Thread safe.</summary><remarks>1.0.0.0</remarks>
	internal sealed class OutboundArticle : IntIdObject<OutboundArticle, IOutboundArticle>, IOutboundArticle
	{
		// Lifetime managed fields
		private const int    MaxFilesPerDirectory = 128;
		private readonly Host host;            // Invariant: not null
		// variable fields:
		private DateTime?    dateUtc;
		private string       subject;
		private SendStatus   sendStatus;
		private bool         isDeleted;

		public DateTime? DateUtc
		{
			get
			{
				return this.dateUtc;
			}
		}

		public string Subject
		{
			get
			{
				return this.subject;
			}
		}

		public SendStatus SendStatus
		{
			get
			{
				return this.sendStatus;
			}

			set
			{
				// The status is read fresh from the database, not from the cached field, so a send
				// that finished since this object was loaded still blocks the change.
				this.Host.Database.AssertSendReceiveNotInProgress();
				if (value == SendStatus.Sent)
					throw new ArgumentException("Must not be set to SendStatus.Sent");
				if (this.GetSendStatus() == SendStatus.Sent)
					throw new InvalidOperationException("Must not be modified once sent.");

				// The database is written first, so the cached field changes only if the update
				// succeeds.
				this.Host.Database.OutboundArticleUpdater.Update(this.Id, value);
				this.sendStatus = value;
			}
		}

		public bool IsDeleted
		{
			get
			{
				return this.isDeleted;
			}

			set
			{
				this.Host.Database.AssertSendReceiveNotInProgress();
				this.Host.Database.OutboundArticleUpdater.Update(this.Id, value);
				this.isDeleted = value;
			}
		}
		#region IOutboundArticle Members
		IHost IOutboundArticle.Host
		{
			get
			{
				return this.Host;
			}
		}

		public Message LoadMessage()
		{
			Message message;
			try
			{
				// A missing file or folder yields an empty message instead of an error; any other
				// IOException, such as a locked file, is thrown.
				using (var file = File.OpenRead(GetDataFilePath(this.Host.DataDirectory, this.Id)))
					message = Message.Parse(file);
			}
			catch (IOException e) when (e is FileNotFoundException || e is DirectoryNotFoundException)
			{
				// Message doesn't exist, return an empty one.
				message = new Message();
			}
			return message;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Rethrows exception.")]
		public void SaveMessage(Message message)
		{
			this.Host.Database.AssertSendReceiveNotInProgress();
			if (message == null)
				throw new ArgumentNullException("message");
			if (this.GetSendStatus() == SendStatus.Sent)
				throw new InvalidOperationException("Cannot modify sent article.");

			var originalFilePath = GetDataFilePath(this.Host.DataDirectory, this.Id);
			Directory.CreateDirectory(Path.GetDirectoryName(originalFilePath));
			var tempFilePath = Path.ChangeExtension(originalFilePath, ".temp.eml");

			// Open the original and temp files to check if they are
			// different after writing the changes to the temp file.
			using (var   original = new FileStream(originalFilePath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None))
			using (var tempFile = new FileStream(tempFilePath,     FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
			{
				// Set the message id if the article has been modified in any way so that the original
				// message will be orphaned instead of having two different articles with the same
				// message id. Also, it is required by many news servers.
				message.WriteTo(tempFile);
				// Rewinds the temp file so it can be compared with the original from the start.
				tempFile.Seek(0, SeekOrigin.Begin);
				// A new message id is assigned only when the written content differs from the
				// saved file, so saving an unchanged message keeps its id.
				if (!OutboundArticle.AreEqual(original, tempFile))
					message.MessageId = String.Concat
					(
						"<",
						Guid.NewGuid().ToString("N"),
						"@newsclient.example>"
					);

				// Set the date to current, and overwrite the temp file.
				message.Date = DateTime.UtcNow;
				// The second write overwrites the temp file from the start. Truncating to Position
				// removes leftover bytes when the new content is shorter than the old.
				tempFile.Seek(0, SeekOrigin.Begin);
				message.WriteTo(tempFile);
				tempFile.SetLength(tempFile.Position);
				// The database row and cached fields are updated before the file swap. If the
				// delete or move fails, they hold the new date and subject while the old file
				// remains.
				this.Host.Database.OutboundArticleUpdater.Update(this.Id, message.Date, message.Subject);
				this.dateUtc = message.Date;
				this.subject = message.Subject;
			}
			// File.Move fails if the destination exists, so the original is deleted first.
			File.Delete(originalFilePath);
			File.Move(tempFilePath, originalFilePath);
		}
		#endregion
		#region Internal Members
		internal OutboundArticle(Host host, SqlCeDataReader reader)
			: base((int)reader[OutboundArticleNames.IdColumn])
		{
			this.host     = host;
			this.dateUtc  = SqlCeHelper.GetNullableColumn<DateTime?>(reader, OutboundArticleNames.DateUtcColumn);
			this.subject  = SqlCeHelper.GetNullableColumn<string>(reader, OutboundArticleNames.SubjectColumn);
			this.sendStatus = (SendStatus)(int)reader[OutboundArticleNames.SendStatusColumn];
			this.isDeleted = (bool)reader[OutboundArticleNames.IsDeletedColumn];
		}

		internal Host Host
		{
			get
			{
				return this.host;
			}
		}

		internal static string GetDataFilePath(string hostDataDirectory, int id)
		{
			// Integer division groups ids into folders of 128. For example, id 300 goes in folder
			// 256, and ids 0 to 127 go in folder 0.
			var subdirectory = (id / MaxFilesPerDirectory * MaxFilesPerDirectory).ToString(CultureInfo.InvariantCulture);
			return Path.Combine(Path.Combine(Path.Combine(hostDataDirectory, "Out"), subdirectory), id.ToString(CultureInfo.InvariantCulture) + ".eml");
		}
		#endregion
		#region Private Members
		private SendStatus GetSendStatus()
		{
			using (var command = CommandHelper.Create(this.Host.Connection, OutboundArticleNames.Table))
			using (var reader = command.ExecuteReader())
			{
				// Seeks on the table's index by Id, so the index in use must be keyed on Id first.
				SqlCeHelper.SeekAndRead(reader, DbSeekOptions.FirstEqual, this.Id);
				return (SendStatus)(int)reader[OutboundArticleNames.SendStatusColumn];
			}
		}

		[SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Mono issue, check again after upgrading to later versions.")]
		private static bool AreEqual(FileStream original, FileStream temp)
		{
			// Compare the bytes.
			var originalBuffer  = new byte[0x400];
			var tempBuffer      = new byte[0x400];
			bool sameByteCount;
			int originalByteCount;
			// The loop stops when the two reads return different counts or both return zero. Each
			// read asks for the full buffer size.
			while ((sameByteCount = (originalByteCount = original.Read(originalBuffer, 0, originalBuffer.Length)) == temp.Read(tempBuffer, 0, tempBuffer.Length)) && originalByteCount > 0)
				for (int index = 0; index < originalByteCount; ++index)
					if (originalBuffer[index] != tempBuffer[index])
						return false;
			
			// Equal only if both streams ended together.
			return sameByteCount;
		}
		#endregion
	}
}
