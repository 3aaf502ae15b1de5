/*
 * Goes through every host, group and original inbound article of a cache and shows each one in a
 * modal viewer in turn. The viewer writes the watch, read and attachment flags back through
 * callbacks. A follow-up written from the viewer is saved as a new outbound article: a MIME
 * message with Newsgroups, Subject, From, References and a flowed plain-text body. The Database is
 * opened first and disposed last, and each group's QueryCache lives only while that group's
 * articles are shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Mews.IO;
using Mews.Mime;
using Mews.Net.Nntp.Cache;
using Mews.Application.Properties;
using Message = Mews.Mime.Message;

namespace Mews.Application
{
    /// <summary>
    /// Opens the cache in the data directory given as the first argument and shows the original
    /// inbound articles of each group, one after the other; Done goes on to the next one.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        internal static void Main(string[] args)
        {
            // The variable is declared outside the try, so the catch can return before the using
            // takes ownership of it.
            Database database;
            try
            {
                // Only IncompatibleCacheException is caught here. The message box is all the user
                // sees, and the program then ends.
                database = new Database(args[0]);
            }
            catch (IncompatibleCacheException)
            {
                MessageBox.Show(Resources.IncompatibleDatabaseText, Resources.IncompatibleDatabaseCaption, MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                return;
            }

            // Every host, group and article works through this database's connection and updaters,
            // so the database must outlast all the loops.
            using (database)
            {
                foreach (IHost host in database.Hosts)
                {
                    foreach (IGroup group in host.Groups)
                    {
                        // The query cache is disposed after all of its group's originals have been
                        // shown.
                        using (QueryCache queryCache = group.CreateQueryCache())
                        {
                            // Each dialog is modal, so the next article opens only after the
                            // previous one has been closed.
                            foreach (IInboundArticle article in queryCache.GetOriginalInboundArticles())
                            {
                                ShowArticle(database, host, group, article);
                            }
                        }
                    }
                }
            }
        }

        private static void ShowArticle(Database database, IHost host, IGroup group, IInboundArticle article)
        {
            // The selection is written to the group's row before the dialog opens.
            group.SelectedInboundArticleNumber = article.Number;
            // Each article gets a new directory name from a GUID in N format (32 hex digits, no
            // dashes), so the temporary files of different articles stay apart.
            string tempDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            using (ShowArticleForm form = new ShowArticleForm(null, tempDirectory))
            {
                // The arguments are, in order: toggle watch, set read, write a follow-up, set
                // attachments, the content stream, and the starting watch state.
                form.ShowDialog(
                    () => article.IsBeingWatched = !article.IsBeingWatched,
                    value => article.HasBeenRead = value,
                    (owner, subject, text, original) => FollowUp(database, host, owner, subject, text, original),
                    value => article.HasAttachments = value,
                    article.GetContent(),
                    article.IsBeingWatched);
            }
        }

        /// <summary>
        /// Post saves the follow-up to the host's outbox, Save to drafts as a draft; Cancel and a
        /// close with no edit save nothing.
        /// </summary>
        private static void FollowUp(Database database, IHost host, Form owner, string subject, string text, Message original)
        {
            // The groups to post to start from the original's first Newsgroups field. If that
            // field is missing or is not an UnstructuredHeaderField, the form starts with null.
            UnstructuredHeaderField newsgroups = original.Fields["Newsgroups"].FirstOrDefault() as UnstructuredHeaderField;
            EditArticleForm form = new EditArticleForm(owner, false, newsgroups == null ? null : newsgroups.Body, subject, database.OutboundArticleSubjectMaxLength, text);
            DialogResult result = FormHelper.ShowDialog(form);
            // Yes means Post and No means Save. Any other result returns here, and nothing is
            // stored.
            if (result != DialogResult.Yes && result != DialogResult.No)
            {
                return;
            }

            Message message = new Message();
            message.Fields.Add(new UnstructuredHeaderField("Newsgroups") { Body = form.Groups });
            message.Subject = form.Subject;
            AddressListHeaderField from = new AddressListHeaderField("From");
            from.Addresses.Add(new Address(host.UserName, host.EmailAddress));
            message.Fields.Add(from);
            // The original's references are copied in order and its Message-ID goes last. For
            // example, references <a> <b> and id <c> become <a> <b> <c>.
            ReferencesHeaderField references = new ReferencesHeaderField("References");
            foreach (ReferencesHeaderField field in original.Fields["References"].OfType<ReferencesHeaderField>())
            {
                foreach (string reference in field.References)
                {
                    references.References.Add(reference);
                }
            }

            if (original.MessageId != null)
            {
                references.References.Add(original.MessageId);
            }

            message.Fields.Add(references);
            // The format=flowed parameter matches the body that ToFlowed produces.
            ParameterizedHeaderField contentType = new ParameterizedHeaderField("Content-Type") { Value = "text/plain" };
            contentType.Parameters["format"] = "flowed";
            message.Fields.Add(contentType);
            message.Body = new TextBody("plain") { Content = ToFlowed(form.Body) };

            // The new article is inserted as a Draft. Only Post moves it to the Outbox, and it
            // does so after the message has been saved.
            IOutboundArticle article = host.CreateOutboundArticle();
            article.SaveMessage(message);
            if (result == DialogResult.Yes)
            {
                article.SendStatus = SendStatus.Outbox;
            }
        }

        private static string ToFlowed(string text)
        {
            using (MemoryStream content = new MemoryStream())
            {
                // The inner usings end before ToArray is called, so the writer and FlowedStream
                // have flushed everything they hold into content.
                using (ForwardingStream forwarder = new ForwardingStream(content))
                using (FlowedStream flowedStream = new FlowedStream(forwarder, false, false))
                using (StreamWriter writer = new StreamWriter(flowedStream))
                {
                    writer.Write(text);
                }

                // StreamWriter writes UTF-8 by default, so the bytes are decoded with UTF-8 too.
                return new UTF8Encoding(false).GetString(content.ToArray());
            }
        }
    }
}
