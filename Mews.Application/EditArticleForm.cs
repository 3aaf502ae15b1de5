/*
 * Shows an article editing dialog with groups, subject and body boxes, and reports the user's
 * choice through DialogResult: Yes means post, No means save to drafts, Cancel means discard. The
 * constructor fills the boxes and can lock them read-only, and the caller reads Groups, Subject
 * and Body after the dialog closes. On load the body is written through a FlowedStream, and the
 * Body property later reads the edited text back through one, so the conversion runs in opposite
 * directions.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using Mews.Application.Properties;
using Mews.IO;
using System.IO;
using Mews.Mime;

namespace Mews.Application
{
    sealed class EditArticleForm : Form
    {
        IContainer components;
        TextBox subjectTextBox;
        TextBox groupsTextBox;
        TextBox bodyTextBox;
        MenuItem postMenuItem;
        MenuItem saveToDraftsMenuItem;

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(EditArticleForm));
            MainMenu mainMenu = new MainMenu();
            MenuItem editArticleMenuItem = new MenuItem();
            MenuItem separator1 = new MenuItem();
            MenuItem cancelMenuItem = new MenuItem();
            Label subjectLabel = new Label();
            Label groupsLabel = new Label();

            this.postMenuItem = new MenuItem();
            this.saveToDraftsMenuItem = new MenuItem();
            this.subjectTextBox = new TextBox();
            this.groupsTextBox = new TextBox();
            this.bodyTextBox = new TextBox();
            this.SuspendLayout();

            mainMenu.MenuItems.Add(this.postMenuItem);
            mainMenu.MenuItems.Add(editArticleMenuItem);

            resources.ApplyResources(this.postMenuItem, "postMenuItem");
            this.postMenuItem.Click += new EventHandler(this.OnPostMenuItem_Click);
            editArticleMenuItem.MenuItems.Add(this.saveToDraftsMenuItem);
            editArticleMenuItem.MenuItems.Add(separator1);
            editArticleMenuItem.MenuItems.Add(cancelMenuItem);
            resources.ApplyResources(editArticleMenuItem, "editArticleMenuItem");
            resources.ApplyResources(this.saveToDraftsMenuItem, "saveToDraftsMenuItem");
            this.saveToDraftsMenuItem.Click += new EventHandler(this.OnSaveToDraftsMenuItem_Click);
            resources.ApplyResources(separator1, "separator1");
            resources.ApplyResources(cancelMenuItem, "cancelMenuItem");
            cancelMenuItem.Click += new EventHandler(this.OnCancelArticleMenuItem_Click);
            resources.ApplyResources(subjectLabel, "subjectLabel");
            subjectLabel.Name = "subjectLabel";
            resources.ApplyResources(groupsLabel, "groupsLabel");
            groupsLabel.Name = "groupsLabel";
            resources.ApplyResources(this.subjectTextBox, "subjectTextBox");
            this.subjectTextBox.Name = "subjectTextBox";
            resources.ApplyResources(this.groupsTextBox, "groupsTextBox");
            this.groupsTextBox.Name = "groupsTextBox";
            this.bodyTextBox.AcceptsReturn = true;
            resources.ApplyResources(this.bodyTextBox, "bodyTextBox");
            this.bodyTextBox.Name = "bodyTextBox";

            this.AutoScaleDimensions = new SizeF(96f, 96f);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.bodyTextBox);
            this.Controls.Add(this.subjectTextBox);
            this.Controls.Add(subjectLabel);
            this.Controls.Add(this.groupsTextBox);
            this.Controls.Add(groupsLabel);
            this.Menu = mainMenu;
            this.MinimizeBox = false;
            this.Name = "EditArticleForm";
            this.Closed += new EventHandler(this.OnEditArticleForm_Closed);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// When readOnly is true, posting and saving are disabled and all three boxes are locked,
        /// but Cancel stays enabled so the dialog can still be dismissed.
        /// </summary>
        internal EditArticleForm(Form owner, bool readOnly, string groups, string subject, int subjectMaxLength, string body)
        {
            this.InitializeComponent();
            this.Owner = owner;
            this.postMenuItem.Enabled = !readOnly;
            this.saveToDraftsMenuItem.Enabled = !readOnly;
            this.groupsTextBox.ReadOnly = readOnly;
            this.subjectTextBox.ReadOnly = readOnly;
            this.bodyTextBox.ReadOnly = readOnly;
            this.groupsTextBox.Text = groups;
            this.subjectTextBox.Text = subject;
            this.subjectTextBox.MaxLength = subjectMaxLength;

            // Capacity is only a starting size: the body length, or 512 when body is null. Writing
            // a null body writes nothing, so the box ends up empty.
            using (MemoryStream content = new MemoryStream(body == null ? 512 : body.Length))
            {
                using (ForwardingStream forwarder = new ForwardingStream(content))
                using (FlowedStream flowedStream = new FlowedStream(forwarder, false, true, 40))
                using (StreamWriter writer = new StreamWriter(flowedStream))
                {
                    // Disposing the writer at the end of this block flushes its buffered output
                    // into content, which must happen before content is read below.
                    writer.Write(body);
                }

                // Rewinds so the reader starts at the first converted byte instead of at the end
                // of the written data.
                content.Seek(0, SeekOrigin.Begin);
                using (StreamReader reader = new StreamReader(content))
                {
                    this.bodyTextBox.Text = reader.ReadToEnd();
                }
            }

            // An empty or null subject puts the cursor in the subject box first; otherwise it goes
            // straight to the body.
            if (string.IsNullOrEmpty(subject))
            {
                this.subjectTextBox.Focus();
            }
            else
            {
                this.bodyTextBox.Focus();
            }
        }

        internal string Groups
        {
            get
            {
                return this.groupsTextBox.Text;
            }
        }

        internal string Subject
        {
            get
            {
                return this.subjectTextBox.Text;
            }
        }

        internal string Body
        {
            get
            {
                // Writes the box text plainly into memory, rewinds, and then reads it back through
                // a FlowedStream, which is the reverse of the constructor's path.
                using (MemoryStream content = new MemoryStream(this.bodyTextBox.Text.Length))
                {
                    using (ForwardingStream forwarder = new ForwardingStream(content))
                    using (StreamWriter writer = new StreamWriter(forwarder))
                    {
                        writer.Write(this.bodyTextBox.Text);
                    }

                    content.Seek(0, SeekOrigin.Begin);

                    using (FlowedStream flowedStream = new FlowedStream(content, false, true, 40))
                    using (StreamReader reader = new StreamReader(flowedStream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        void OnPostMenuItem_Click(object sender, EventArgs e)
        {
            this.Close(DialogResult.Yes);
        }

        void OnSaveToDraftsMenuItem_Click(object sender, EventArgs e)
        {
            this.Close(DialogResult.No);
        }

        void OnCancelArticleMenuItem_Click(object sender, EventArgs e)
        {
            this.Close(DialogResult.Cancel);
        }

        void OnEditArticleForm_Closed(object sender, EventArgs e)
        {
            // A close that none of the three menu items set can leave DialogResult as OK. That
            // case is mapped so any edited box counts as save to drafts (No), and an untouched
            // form counts as Cancel.
            if (this.DialogResult == DialogResult.OK)
            {
                this.DialogResult = this.groupsTextBox.Modified || this.bodyTextBox.Modified || this.subjectTextBox.Modified ? DialogResult.No : DialogResult.Cancel;
            }
        }

        /// <summary>
        /// All three menu handlers go through here so DialogResult is set before Close raises
        /// Closed.
        /// </summary>
        void Close(DialogResult dialogResult)
        {
            this.DialogResult = dialogResult;
            this.Close();
        }
    }
}
