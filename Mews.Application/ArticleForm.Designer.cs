using System.Windows.Forms;

namespace Mews.Application
{
    internal sealed partial class ArticleForm
    {
        // Required designer variable.
        private System.ComponentModel.IContainer components;

        private MenuItem watchAllMenuItem;
        private MenuItem markAsReadMenuItem;
        private MenuItem doneBackMenuItem;
        private WebBrowser webBrowser;

        #region Windows Form Designer generated code

        /// <summary>
        /// A method that loads the designer’s configured settings.
        /// DO NO MODIFY this method’s content with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ArticleForm));
            this.doneBackMenuItem = new MenuItem();
            this.watchAllMenuItem = new MenuItem();
            this.markAsReadMenuItem = new MenuItem();
            this.webBrowser = new WebBrowser();
            MainMenu mainMenu = new MainMenu();
            MenuItem articleMenuItem = new MenuItem();
            this.SuspendLayout();
            // 
            // mainMenu
            // 
            mainMenu.MenuItems.Add(this.doneBackMenuItem);
            mainMenu.MenuItems.Add(articleMenuItem);
            // 
            // doneBackMenuItem
            // 
            resources.ApplyResources(this.doneBackMenuItem, "doneBackMenuItem");
            this.doneBackMenuItem.Click += OnDoneBackMenuItem_Click;
            // 
            // articleMenuItem
            // 
            articleMenuItem.MenuItems.Add(this.watchAllMenuItem);
            articleMenuItem.MenuItems.Add(this.markAsReadMenuItem);
            resources.ApplyResources(articleMenuItem, "articleMenuItem");
            // 
            // watchAllMenuItem
            // 
            resources.ApplyResources(this.watchAllMenuItem, "watchAllMenuItem");
            this.watchAllMenuItem.Click += OnWatchAllMenuItem_Click;
            // 
            // markAsReadMenuItem
            // 
            resources.ApplyResources(this.markAsReadMenuItem, "markAsReadMenuItem");
            this.markAsReadMenuItem.Click += OnMarkAsReadMenuItem_Click;
            // 
            // webBrowser
            // 
            resources.ApplyResources(this.webBrowser, "webBrowser");
            this.webBrowser.Name = "webBrowser";
            this.webBrowser.DocumentCompleted += OnWebBrowser_DocumentCompleted;
            this.webBrowser.Navigated += OnWebBrowser_Navigated;
            // 
            // ArticleForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.webBrowser);
            this.Menu = mainMenu;
            this.MinimizeBox = false;
            this.Name = "ArticleForm";
            this.Closing += OnArticleForm_Closing;
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected sealed override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
                this.components.Dispose();

            base.Dispose(disposing);
        }

        #endregion
    }
}
