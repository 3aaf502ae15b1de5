using System;
using System.Drawing;
using System.Windows.Forms;
using Mews.Mime;
using Message = Mews.Mime.Message;
using System.IO;
using System.ComponentModel;
using Mews.Application.Properties;
using System.Globalization;

namespace Mews.Application
{
    sealed class ShowArticleForm : Form
    {
        static readonly Version windowsMobile65 = new Version("5.2.21234");
        const string RedirectHtml = "<html><head><meta http-equiv=\"Refresh\" content=\"0;url={0}\" /></head><body /></html>";
        IContainer components;
        MenuItem watchAllMenuItem;
        WebBrowser webBrowser;
        MenuItem markAsReadMenuItem;
        MenuItem doneBackMenuItem;
        readonly string tempDirectory;
        Func<bool> toggleIsBeingWatched;
        Action<bool> setHasBeenRead;
        Action followUp;
        bool isBeingWatched;
        bool hasBeenRead;
        /// <summary>
        /// Null when the HTML was loaded inline. Otherwise it is the file location the Done/Back
        /// menu treats as the starting page.
        /// </summary>
        Uri startUrl;

        void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ShowArticleForm));
            MainMenu mainMenu = new MainMenu();
            MenuItem showArticleMenuItem = new MenuItem();
            MenuItem followUpMenuItem = new MenuItem();

            this.doneBackMenuItem = new MenuItem();
            this.watchAllMenuItem = new MenuItem();
            this.markAsReadMenuItem = new MenuItem();
            this.webBrowser = new WebBrowser();
            this.SuspendLayout();

            mainMenu.MenuItems.Add(this.doneBackMenuItem);
            mainMenu.MenuItems.Add(showArticleMenuItem);

            resources.ApplyResources(this.doneBackMenuItem, "doneBackMenuItem");
            this.doneBackMenuItem.Click += new EventHandler(this.OnDoneBackMenuItem_Click);

            showArticleMenuItem.MenuItems.Add(followUpMenuItem);
            showArticleMenuItem.MenuItems.Add(this.watchAllMenuItem);
            showArticleMenuItem.MenuItems.Add(this.markAsReadMenuItem);
            resources.ApplyResources(showArticleMenuItem, "showArticleMenuItem");
            resources.ApplyResources(this.watchAllMenuItem, "watchAllMenuItem");
            this.watchAllMenuItem.Click += new EventHandler(this.OnWatchAllMenuItem_Click);
            resources.ApplyResources(this.markAsReadMenuItem, "markAsReadMenuItem");
            this.markAsReadMenuItem.Click += new EventHandler(this.OnMarkAsReadMenuItem_Click);

            resources.ApplyResources(this.webBrowser, "webBrowser");
            this.webBrowser.Name = "webBrowser";
            this.webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(this.OnWebBrowser_DocumentCompleted);
            this.webBrowser.Navigated += new WebBrowserNavigatedEventHandler(this.OnWebBrowser_Navigated);

            resources.ApplyResources(followUpMenuItem, "followUpMenuItem");
            followUpMenuItem.Click += OnFollowUpMenuItem_Click;

            this.AutoScaleDimensions = new SizeF(96f, 96f);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.webBrowser);
            this.Menu = mainMenu;
            this.MinimizeBox = false;
            this.Name = "ShowArticleForm";
            this.Closing += new CancelEventHandler(this.OnArticleForm_Closing);
            this.ResumeLayout(false);
        }

        internal ShowArticleForm(Form owner, string tempDirectory)
        {
            this.tempDirectory = tempDirectory;
            this.InitializeComponent();
            this.Owner = owner;
        }

        internal void ShowDialog(Func<bool> newToggleIsBeingWatched, Action<bool> newSetHasBeenRead, Action<Form, string, string, Message> newFollowUp, Action<bool> setHasAttachments, Stream content, bool newIsBeingWatched)
        {
            // The caller's stream is disposed when this method returns or throws.
            using (content)
            {
                try
                {
                    Cursor.Current = Cursors.WaitCursor;
                    this.toggleIsBeingWatched = newToggleIsBeingWatched;
                    // This must be assigned before SetHasBeenRead(true) below, because
                    // SetHasBeenRead invokes it.
                    this.setHasBeenRead = newSetHasBeenRead;

                    Message message = Message.Parse(content);
                    // Captures the parsed message so that a later follow-up gets the subject
                    // prefixed with "Re: " and the quoted text.
                    this.followUp = delegate
                    {
                         newFollowUp(this, "Re: " + message.Subject, TextConverter.ToText(message, 1), message);
                    };

                    this.SetIsBeingWatched(newIsBeingWatched);

                    bool hasAttachments;
                    string html = HtmlConverter.ToHtml(message, this.tempDirectory, out hasAttachments);
                    setHasAttachments(hasAttachments);
                    this.startUrl = html.StartsWith("file://", StringComparison.Ordinal) ? new Uri(html) : null;
                    if (this.startUrl == null)
                    {
                        this.webBrowser.DocumentText = html;
                    }
                    else if (Environment.OSVersion.Version < windowsMobile65)
                    {
                        this.webBrowser.DocumentText = string.Format(CultureInfo.InvariantCulture, RedirectHtml, html);
                    }
                    else
                    {
                        this.webBrowser.Url = this.startUrl;
                    }

                    // Hidden until OnWebBrowser_DocumentCompleted shows it, which also restores
                    // the cursor. On an exception, the catch block restores the cursor instead.
                    this.webBrowser.Hide();
                    this.SetHasBeenRead(true);
                    this.ShowDialog();
                }
                catch
                {
                    Cursor.Current = Cursors.Default;
                    throw;
                }
            }
        }

        protected sealed override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        void OnDoneBackMenuItem_Click(object sender, EventArgs e)
        {
            // The mode is taken from the menu text set in OnWebBrowser_Navigated: Done closes the
            // form, and anything else steps the browser back.
            if (this.doneBackMenuItem.Text == Mews.Application.Properties.Resources.Done)
            {
                this.Close();
            }
            else
            {
                this.webBrowser.GoBack();
            }
        }

        void OnWatchAllMenuItem_Click(object sender, EventArgs e)
        {
            // The callback performs the toggle and returns the new state, which is then reflected
            // in the menu.
            this.SetIsBeingWatched(this.toggleIsBeingWatched());
        }

        void OnMarkAsReadMenuItem_Click(object sender, EventArgs e)
        {
            this.SetHasBeenRead(!this.hasBeenRead);
        }

        void OnWebBrowser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            // Back appears only after navigating away from a file-based start page. Inline
            // articles always show Done.
            this.doneBackMenuItem.Text = this.startUrl == null || e.Url == this.startUrl ? Mews.Application.Properties.Resources.Done : Mews.Application.Properties.Resources.Back;
        }

        void OnWebBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            Cursor.Current = Cursors.Default;
            this.webBrowser.Show();
        }

        void OnArticleForm_Closing(object sender, CancelEventArgs e)
        {
            // The page is cleared and the callbacks are dropped before closing, so no further read
            // or watch changes reach the caller.
            this.webBrowser.DocumentText = string.Empty;
            this.setHasBeenRead = null;
            this.toggleIsBeingWatched = null;
            // The temporary directory is deleted only for file-based articles, and an IOException
            // during deletion is ignored.
            if (this.startUrl != null)
            {
                try
                {
                    Directory.Delete(this.tempDirectory, true);
                }
                catch (IOException)
                {
                }
            }
        }

        void SetIsBeingWatched(bool value)
        {
            this.isBeingWatched = value;
            // The menu offers the opposite action: WatchNone while watched, WatchAll otherwise.
            this.watchAllMenuItem.Text = this.isBeingWatched ? Mews.Application.Properties.Resources.WatchNone : Mews.Application.Properties.Resources.WatchAll;
        }

        void SetHasBeenRead(bool value)
        {
            this.hasBeenRead = value;
            // Same pattern as watching: the text offers the reverse state, and each change is also
            // reported to the caller's callback.
            this.markAsReadMenuItem.Text = this.hasBeenRead ? Mews.Application.Properties.Resources.MarkAsUnread : Mews.Application.Properties.Resources.MarkAsRead;
            this.setHasBeenRead(value);
        }

        void OnFollowUpMenuItem_Click(object sender, EventArgs e)
        {
            this.followUp();
        }
    }
}
