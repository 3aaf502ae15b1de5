/*
 * Shows a parsed mail message as HTML in a web browser dialog and keeps the caller's watched and
 * read state in step through delegates passed to ShowDialog. When the converter returns a file
 * URL, a redirect page loads it, and navigation events then switch the left menu item between Done
 * and Back. Closing clears the page, drops the delegates and deletes the temporary directory if a
 * file URL was used.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Mews.Application.Properties;

namespace Mews.Application
{
    internal sealed partial class ArticleForm : Form
    {
        /// <summary>
        /// The {0} slot takes the file URL, and the zero-second refresh makes the browser navigate
        /// there at once.
        /// </summary>
        private const string RedirectHtml = "<html><head><meta http-equiv=\"Refresh\" content=\"0; url={0}\" /></head><body /></html>";
        private readonly string tempDirectory;
        private Func<bool> toggleIsBeingWatched;
        private Action<bool> setHasBeenRead;
        private bool isBeingWatched;
        private bool hasBeenRead;
        private Uri startUrl;

        internal ArticleForm(Form owner, string tempDirectory)
        {
            this.tempDirectory = tempDirectory;
            InitializeComponent();
            Owner = owner;
        }

        /// <summary>
        /// The content stream is disposed on every path. After a failure the wait cursor is reset
        /// here; on success, DocumentCompleted resets it.
        /// </summary>
        internal DialogResult ShowDialog(Func<bool> newToggleIsBeingWatched,
                                         Action<bool> newSetHasBeenRead,
                                         Action<bool> setHasAttachments,
                                         Stream content,
                                         bool newIsBeingWatched)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;

                this.toggleIsBeingWatched = newToggleIsBeingWatched;
                this.setHasBeenRead = newSetHasBeenRead;

                SetIsBeingWatched(newIsBeingWatched);

                var message = Mews.Mime.Message.Parse(content);
                var hasAttachments = false;
                var html = MessageConverter.ToHtml(message, tempDirectory, out hasAttachments);
                setHasAttachments(hasAttachments);
                // A non-null startUrl also decides whether the temporary directory is deleted on
                // close.
                startUrl = html.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(html) : null;
                if (startUrl != null)
                {
                    html = string.Format(CultureInfo.InvariantCulture, RedirectHtml, html);
                }
                webBrowser.DocumentText = html;
                // The browser stays hidden until DocumentCompleted shows it.
                webBrowser.Hide();

                SetHasBeenRead(true);

                return ShowDialog();

            }
            catch
            {
                Cursor.Current = Cursors.Default;
                throw;
            }
            finally
            {
                content.Dispose();
            }
        }

        private void OnDoneBackMenuItem_Click(object sender, EventArgs e)
        {
            // The item's current text, set in OnWebBrowser_Navigated, chooses between closing and
            // going back.
            if (doneBackMenuItem.Text == Resources.Done)
            {
                Close();
            }
            else
            {
                webBrowser.GoBack();
            }
        }

        private void OnWatchAllMenuItem_Click(object sender, EventArgs e)
        {
            SetIsBeingWatched(toggleIsBeingWatched());
        }

        private void OnMarkAsReadMenuItem_Click(object sender, EventArgs e)
        {
            SetHasBeenRead(!hasBeenRead);
        }

        private void OnWebBrowser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            // Trace: the redirect page loads first, and its URL differs from startUrl, so the item
            // briefly reads Back; the refresh then reaches startUrl and it reads Done. With no
            // startUrl it always reads Done.
            doneBackMenuItem.Text = (startUrl == null) || (e.Url == startUrl) ? Resources.Done : Resources.Back;
        }

        private void OnWebBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            Cursor.Current = Cursors.Default;
            webBrowser.Show();
        }

        private void OnArticleForm_Closing(object sender, CancelEventArgs e)
        {
            webBrowser.DocumentText = string.Empty;
            setHasBeenRead = null;
            toggleIsBeingWatched = null;
            if (startUrl != null)
            {
                try
                {
                    // An IOException is ignored, so a directory still in use is left behind.
                    Directory.Delete(tempDirectory, true);
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// The menu text offers the opposite of the current state.
        /// </summary>
        private void SetIsBeingWatched(bool value)
        {
            isBeingWatched = value;
            watchAllMenuItem.Text = isBeingWatched ? Resources.WatchNone : Resources.WatchAll;
        }

        /// <summary>
        /// This also reports the value to the caller, so opening an article marks it read there
        /// too.
        /// </summary>
        private void SetHasBeenRead(bool value)
        {
            hasBeenRead = value;
            markAsReadMenuItem.Text = hasBeenRead ? Resources.MarkAsUnread : Resources.MarkAsRead;
            setHasBeenRead(value);
        }
    }
}
