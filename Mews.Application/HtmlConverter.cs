/*
 * Renders a MIME message as an XHTML page. ToHtml creates a converter whose constructor lays out a
 * fixed skeleton: a head with content type, title and style, and a body with header, attachments
 * and body divs. The message then accepts the converter as a visitor, and each OnVisit overload
 * fills the header or appends parts to the attachments or body div. Application parts, image parts
 * and attached text parts are written as files into the temporary directory and referenced by bare
 * file name. When any such file is written, ToHtml saves the page into the same directory and
 * returns a file URL; otherwise it returns the markup itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Mews.Application
{
    internal sealed class HtmlConverter : Mime.MessageVisitor
    {
        /// <summary>
        /// Width of one indent level in the XHTML output. It is used both for the space before each
        /// text line and for the newline-plus-indent text that lays out quoted paragraphs.
        /// </summary>
        private const int SpacesPerIndent = 2;

        private static readonly XNamespace xhtml =
            "http://www.w3.org/1999/xhtml";
        private static readonly string cssContent;
        /// <summary>
        /// Leading '&gt;' characters mark quoted lines in plain text bodies.
        /// </summary>
        private static readonly char[] quoteChar = { '>' };

        private readonly string tempDirectory;
        private readonly XElement contentTypeElement;
        private readonly XElement titleElement;
        private readonly XElement headerElement;
        private readonly XElement attachmentsElement;
        private readonly XElement bodyElement;
        private readonly XDocument document;
        /// <summary>
        /// Set as soon as any part file is written, which decides whether ToHtml saves the page to
        /// disk or returns a string.
        /// </summary>
        private bool tempFilesCreated;
        /// <summary>
        /// Set only by AddAttachment, and reported back to the caller through ToHtml's out
        /// parameter.
        /// </summary>
        private bool hasAttachments;

        /// <summary>
        /// Writes the raw content to a file, using the disposition file name or a generated name
        /// ending in ".bin". The file becomes a link in either the attachments div or the body div,
        /// depending on the disposition.
        /// </summary>
        public sealed override void OnVisit(Mime.ApplicationBody visitable)
        {
            using (FileStream fileStream = CreateBodyFileStream(visitable, ".bin"))
            {
                byte[] content = visitable.GetContent();
                fileStream.Write(content, 0, content.Length);
                bool isAttachment = IsAttachment(visitable);
                if (isAttachment)
                {
                    AddAttachment(CreateLinkElement(fileStream.Name, isAttachment));
                }
                else
                {
                    AddInline(CreateLinkElement(fileStream.Name, isAttachment));
                }
            }
        }

        /// <summary>
        /// Image parts use their subtype as the fallback extension, so a "png" subtype gives
        /// ".png". Inline images are shown directly at their natural size; attached images become
        /// links.
        /// </summary>
        public sealed override void OnVisit(Mime.ImageBody visitable)
        {
            using (FileStream fileStream = CreateBodyFileStream(
                visitable,
                '.' + visitable.Subtype))
            {
                byte[] contentBytes = visitable.GetContentBytes();
                fileStream.Write(contentBytes, 0, contentBytes.Length);
                if (IsAttachment(visitable))
                {
                    AddAttachment(CreateLinkElement(fileStream.Name, true));
                }
                else
                {
                    AddInline(CreateParagraphElement(
                        0, 
                        CreateImageElement(fileStream.Name, null, null)));
                }
            }
        }

        /// <summary>
        /// Attached text is saved to a file. Inline text is split into paragraphs, with a new
        /// paragraph started whenever the quote depth changes, so consecutive lines at the same
        /// depth share one paragraph.
        /// </summary>
        public sealed override void OnVisit(Mime.TextBody visitable)
        {
            if (IsAttachment(visitable))
            {
                using (FileStream fileStream = CreateBodyFileStream(visitable, ".txt"))
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                {
                    streamWriter.Write(visitable.Content);
                    AddAttachment(CreateLinkElement(fileStream.Name, true));
                }
            }
            else
            {
                string spaceText = new String(' ', SpacesPerIndent);
                using (StringReader reader = new StringReader(visitable.Content))
                {
                    string line;
                    // Starting at int.MinValue ensures that the first line always differs from the
                    // current depth and opens a paragraph.
                    int currentQuoteDepth = int.MinValue;
                    XElement paragraph = null;
                    string indentText = null;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // The quote depth is the number of leading '>' characters. For ">>hi",
                        // contentLine is "hi" and quoteDepth is 2. For "> > x", only the first '>'
                        // is removed, so the depth is 1.
                        string contentLine = line.TrimStart(quoteChar);
                        int quoteDepth = line.Length - contentLine.Length;
                        if (currentQuoteDepth != quoteDepth)
                        {
                            currentQuoteDepth = quoteDepth;
                            paragraph = CreateParagraphElement(quoteDepth);
                            AddInline(paragraph);
                            // This runs after AddInline, so the ancestors are the blockquotes plus
                            // the body div, the body element and the html element. At depth 0 that
                            // is 3 ancestors and 6 spaces; at depth 1 it is 4 ancestors and 8
                            // spaces.
                            indentText = Environment.NewLine + 
                                new String(' ', paragraph.Ancestors().Count() * SpacesPerIndent);
                            paragraph.Add(indentText);
                        }
                        paragraph.Add(spaceText);
                        paragraph.Add(ReplaceLeadingWhiteSpace(contentLine));
                        paragraph.Add(new XElement(xhtml + "br"));
                        paragraph.Add(indentText);
                    }
                }
            }
        }

        /// <summary>
        /// Embedded message bodies add nothing to the page.
        /// </summary>
        public sealed override void OnVisit(Mime.MessageBody visitable)
        {
        }

        /// <summary>
        /// For multipart/alternative only the first part is rendered. Every other multipart, or an
        /// alternative with no parts, falls back to the base visitor.
        /// </summary>
        public sealed override void OnVisit(Mime.MultipartBody visitable)
        {
            if (visitable.Subtype == "alternative" && visitable.Parts.Count > 0)
            {
                OnVisit(visitable.Parts[0]);
            }
            else
            {
                base.OnVisit(visitable);
            }
        }

        public sealed override void OnVisit(Mime.BodyPart visitable)
        {
            base.OnVisit(visitable);
        }

        /// <summary>
        /// Fills the title and the header div from the message's header fields. A missing field
        /// gives an empty div, because null content adds nothing. The base visit then walks the
        /// body.
        /// </summary>
        public sealed override void OnVisit(Mime.Message visitable)
        {
            titleElement.Add(visitable.Subject);
            // Only the first Newsgroups field is used.
            Mime.UnstructuredHeaderField newsgroups =
                (Mime.UnstructuredHeaderField)visitable.Fields["Newsgroups"].FirstOrDefault();
            XElement groupsElement = CreateDivElement(
                "groups",
                newsgroups == null ? null : newsgroups.Body);
            var sendDate = visitable.Date;
            // The date is converted to local time and uses the "f" pattern of the current culture,
            // which gives a long date with a short time.
            var sentElement = CreateDivElement(
                "sent",
                sendDate == null ? null : sendDate.Value.ToLocalTime().ToString(
                    "f",
                    CultureInfo.CurrentCulture));
            var fromAddress = 
                visitable.FromField == null || visitable.FromField.Addresses.Count == 0 ? 
                null : 
                visitable.FromField.Addresses[0].ToString();
            XElement fromElement = CreateDivElement("from", fromAddress);
            XElement subjectElement = CreateDivElement("subject", visitable.Subject);
            headerElement.Add(
                groupsElement, 
                sentElement, 
                fromElement, 
                subjectElement);
            base.OnVisit(visitable);
        }

        /// <summary>
        /// A converter is meant to be used once: WriteTo adds the content attribute each time it is
        /// called, and XLinq rejects a duplicate attribute on the same element.
        /// </summary>
        internal static string ToHtml(Mime.Message message, string tempDirectory, out bool hasAttachments)
        {
            HtmlConverter visitor = new HtmlConverter(tempDirectory);
            message.Accept(visitor);
            hasAttachments = visitor.hasAttachments;
            if (visitor.tempFilesCreated)
            {
                var filePath = Path.Combine(tempDirectory, GetTempFileName() + ".html");
                using (var writer = File.CreateText(filePath))
                {
                    visitor.WriteTo(writer);
                }
                return "file://" + filePath.Replace('\\', '/');
            }
            else
            {
                // A StringWriter reports UTF-16 as its encoding, so the content type written by
                // WriteTo names utf-16 here, while File.CreateText above yields utf-8.
                using (StringWriter writer = new StringWriter(new StringBuilder(1024*8), CultureInfo.InvariantCulture))
                {
                    visitor.WriteTo(writer);
                    return writer.GetStringBuilder().ToString();
                }
            }
        }

        private HtmlConverter(string tempDirectory)
        {
            this.tempDirectory = tempDirectory;

            this.contentTypeElement = new XElement(
                xhtml + "meta",
                new XAttribute("http-equiv", "Content-Type"));
            this.titleElement = new XElement(xhtml + "title");
            // The CSS is wrapped in an XML comment inside the style element, so any characters
            // that are special in markup are not escaped.
            var cssElement = new XElement(
                xhtml + "style",
                new XAttribute("type", "text/css"),
                new XComment(Environment.NewLine + cssContent));
            this.headerElement = CreateDivElement("header");
            this.attachmentsElement = CreateDivElement("attachments");
            this.bodyElement = CreateDivElement("body");
            this.document =
                new XDocument(
                    new XElement(
                        xhtml + "html",
                        new XElement(
                            xhtml + "head",
                            this.contentTypeElement, 
                            this.titleElement,
                            cssElement),
                        new XElement(
                            xhtml + "body",
                            this.headerElement,
                            this.attachmentsElement,
                            this.bodyElement)));
        }

        /// <summary>
        /// Creates the file for a body part in the temporary directory and returns it open; the
        /// caller disposes it. The disposition file name is reduced to its last path segment. If
        /// that name is taken, or creating it throws an argument, IO, not-supported or access
        /// exception, the loop retries with a GUID name that keeps the same extension. A failure on
        /// a GUID name is rethrown.
        /// </summary>
        private FileStream CreateBodyFileStream(Mime.Body body, string extensionFallback)
        {
            Directory.CreateDirectory(this.tempDirectory);
            this.tempFilesCreated = true;
            string fileName = body.Disposition == null ? null : body.Disposition.FileName;
            string extension = fileName == null ?
                extensionFallback : 
                Path.GetExtension(fileName);
            // temp is reset on every pass, so it is true only while the current name is generated.
            for (bool temp = false; ; temp = false)
            {
                if (fileName == null)
                {
                    fileName = GetTempFileName() + extension;
                    temp = true;
                }
                else
                {
                    fileName = Path.GetFileName(fileName);
                }
                var filePath = Path.Combine(this.tempDirectory, fileName);
                if (!File.Exists(filePath))
                {
                    try
                    {
                        return File.Create(filePath, 1024 * 32);
                    }
                    catch (Exception ex)
                    {
                        if (temp ||
                            !(ex is ArgumentException || ex is IOException || ex is NotSupportedException ||
                            ex is UnauthorizedAccessException))
                        {
                            throw;
                        }
                    }
                }
                // Clearing the name makes the next pass generate a GUID name.
                fileName = null;
            }
        }

        /// <summary>
        /// Loads the embedded Css.css resource and replaces the BAKGND, BORDER and FORGND
        /// placeholders with the current system colors as six-digit hex. Every converter shares the
        /// result.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline",
            Justification = "There's no way around a static ctor.")]
        static HtmlConverter()
        {
            using (var cssReader = new StreamReader(
                typeof(HtmlConverter).Assembly.GetManifestResourceStream(
                    typeof(HtmlConverter).Namespace + ".Css.css")))
            {
                cssContent = cssReader.ReadToEnd()
                    .Replace("BAKGND", ToHtmlColor(SystemColors.Control))
                    .Replace("BORDER", ToHtmlColor(SystemColors.InactiveCaption))
                    .Replace("FORGND", ToHtmlColor(SystemColors.MenuText));
            }
        }

        /// <summary>
        /// Returns the outermost ancestor, so that a paragraph nested in blockquotes is added
        /// together with all of them.
        /// </summary>
        private static XElement GetRoot(XElement element)
        {
            while (element.Parent != null)
            {
                element = element.Parent;
            }
            return element;
        }

        private static bool IsAttachment(Mime.Body body)
        {
            return body.Disposition != null && body.Disposition.Kind == Mime.DispositionKind.Attachment;
        }

        /// <summary>
        /// Link paragraphs have no blockquotes, but GetRoot is still used for symmetry with
        /// AddInline.
        /// </summary>
        private void AddAttachment(XElement attachment)
        {
            this.hasAttachments = true;
            this.attachmentsElement.Add(GetRoot(attachment));
        }

        private void AddInline(XElement inline)
        {
            this.bodyElement.Add(GetRoot(inline));
        }

        /// <summary>
        /// Writes the XHTML 1.0 Strict doctype, then the document without an XML declaration.
        /// </summary>
        private void WriteTo(TextWriter textWriter)
        {
            textWriter.Write(
                "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\"\r\n" +
                "  \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\">\r\n");

            // The charset is taken from the writer, so the declared encoding matches the encoding
            // actually written.
            this.contentTypeElement.Add(
                new XAttribute("content", "application/xhtml+xml; charset=" + textWriter.Encoding.WebName));
            // An empty attachments div is dropped from the page.
            RemoveIfHasNoElements(this.attachmentsElement);

            var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
            using (var xmlWriter = XmlWriter.Create(textWriter, settings))
            {
                this.document.Save(xmlWriter);
            }
        }

        /// <summary>
        /// Replaces each leading whitespace character with a no-break space, so HTML keeps the
        /// indentation. For example, "  x" becomes two U+00A0 characters followed by "x", and a tab
        /// counts as one character.
        /// </summary>
        private static string ReplaceLeadingWhiteSpace(string line)
        {
            int i;
            for (i = 0; i < line.Length && Char.IsWhiteSpace(line[i]); i++)
            {
            }
            if (i != 0)
            {
                return new String('\u00A0', i) + line.Substring(i);
            }
            return line;
        }

        /// <summary>
        /// Builds a paragraph holding an optional 16x16 file-type icon and a link whose href and
        /// text are the bare file name. Attachment links get the "header" CSS class.
        /// </summary>
        private static XElement CreateLinkElement(string path, bool isAttachment)
        {
            string fileName = Path.GetFileName(path);
            string iconPath = GetIconPath(path, isAttachment);
            var link = new XElement(
                xhtml + "a",
                isAttachment ? new XAttribute("class", "header") : null,
                new XAttribute("href", fileName), 
                fileName);
            return CreateParagraphElement(0, 
                iconPath == null ? null : CreateImageElement(iconPath, 16, 16),
                link);
        }

        /// <summary>
        /// Returns the innermost p element, not the outermost blockquote. Depth 2 gives blockquote
        /// &gt; blockquote &gt; p, and callers reach the top of that chain through GetRoot.
        /// </summary>
        private static XElement CreateParagraphElement(int quoteDepth, params object[] content)
        {
            XElement paragraph = new XElement(
                xhtml + "p",
                content);
            XElement parent = paragraph;
            for (; quoteDepth > 0; quoteDepth--)
            {
                parent = new XElement(
                    xhtml + "blockquote",
                    parent);
            }
            return paragraph;
        }

        /// <summary>
        /// src is only the file name, which resolves because the page is saved in the same
        /// directory as the part files. Null sizes omit the attribute.
        /// </summary>
        private static XElement CreateImageElement(string imagePath, int? width, int? height)
        {
            string fileName = Path.GetFileName(imagePath);
            return new XElement(
                xhtml + "img",
                new XAttribute("src", fileName),
                new XAttribute("alt", fileName),
                width == null ? null : new XAttribute("width", width),
                height == null ? null : new XAttribute("height", height));
        }

        private static XElement CreateDivElement(string id, params object[] content)
        {
            return new XElement(
                xhtml + "div",
                new XAttribute("id", id),
                content);
        }

        private static void RemoveIfHasNoElements(XElement element)
        {
            if (element.Parent != null && !element.HasElements)
            {
                element.Remove();
            }
        }

        /// <summary>
        /// A GUID in "N" format is 32 hex digits with no hyphens, which is usable as a file name.
        /// </summary>
        private static string GetTempFileName()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Masking drops the alpha byte. For example, opaque white 0xFFFFFFFF becomes 0xFFFFFF and
        /// is written as "FFFFFF".
        /// </summary>
        private static string ToHtmlColor(Color color)
        {
            return (color.ToArgb() & 0xffffff).ToString("X6", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Asks the shell for the small icon of the file's type, paints it onto a background that
        /// matches its section, and saves it as a PNG beside the file. Returns null if the shell
        /// returns no icon.
        /// </summary>
        private static string GetIconPath(string path, bool isAttachment)
        {
            NativeMethods.SHFILEINFO fileInfo = new NativeMethods.SHFILEINFO();
            if (NativeMethods.SHGetFileInfo(
                path,
                0,
                ref fileInfo,
                (uint)Marshal.SizeOf(fileInfo),
                NativeMethods.SHGFI.SMALLICON | 
                NativeMethods.SHGFI.USEFILEATTRIBUTES | 
                NativeMethods.SHGFI.ICON | 
                NativeMethods.SHGFI.LINKOVERLAY) == IntPtr.Zero)
            {
                return null;
            }
            Icon icon;
            try
            {
                // Icon.FromHandle does not take ownership of the handle, so a copy that owns its
                // own handle is kept for drawing.
                icon = (Icon)Icon.FromHandle(fileInfo.hIcon).Clone();
            }
            finally
            {
                // The native handle is destroyed whatever happens.
                NativeMethods.DestroyIcon(fileInfo.hIcon);
            }
            using (icon)
            {
                using (Bitmap bitmap = IconHelper.ConvertToBitmap(
                    icon,
                    isAttachment ?
                    SystemColors.Control :
                    SystemColors.Window))
                {
                    // The icon path is the file path plus ".png", so "a.txt" gives "a.txt.png".
                    // Its link target therefore resolves the same way as the file's own.
                    string iconPath = path + ".png";
                    bitmap.Save(iconPath, ImageFormat.Png);
                    return iconPath;
                }
            }
        }
    }
}
