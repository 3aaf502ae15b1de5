/*
 * Turns a parsed MIME message into an XHTML page by visiting its parts. The header block gets the
 * newsgroups, the local sent time, the first sender and the subject; plain-text parts become
 * paragraphs, and binary parts and attachments are written as files in a temp directory and linked
 * by file name. ToHtml builds a converter, lets the message accept it, then calls WriteTo, which
 * sets the charset and drops an empty attachments section. If any file was written, the page is
 * saved beside those files and a file URL is returned so relative links resolve; otherwise the
 * markup itself is returned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Mews.Mime;

namespace Mews.Application {

	internal sealed class MessageConverter : MessageVisitor {

		private const int SpacesPerIndent = 2;
		/// <summary>
		/// Prefixed to every inline text line, so body text sits one indent step deeper than its
		/// paragraph.
		/// </summary>
		private static readonly string bodyLineIndent;
		private static readonly XNamespace xhtml;
		private static readonly string cssContent;

		private readonly string tempDirectory;
		private readonly XElement contentTypeElement;
		private readonly XElement titleElement;
		private readonly XElement headerElement;
		private readonly XElement attachmentsElement;
		private readonly XElement bodyElement;
		private readonly XDocument document;
		/// <summary>
		/// Newline plus indentation matching the body div's depth, added as text so the saved
		/// markup keeps one text line per output line.
		/// </summary>
		private readonly string lineBreak;
		/// <summary>
		/// Set by CreateBodyFileStream; ToHtml uses it to choose between returning a file URL and
		/// returning a string.
		/// </summary>
		private bool tempFilesCreated;
		private bool hasAttachments;

		public sealed override void OnVisit(ApplicationBody visitable) {

			// Without a disposition file name the part is stored under a generated name ending in
			// ".bin"; only the stream's Name is used for the link.
			using (var stream = CreateBodyFileStream(visitable, ".bin")) {

				var content = visitable.GetContent();
				stream.Write(content, 0, content.Length);

				bool isAttachment = IsAttachment(visitable);

				if (isAttachment) {
					AddAttachment(CreateLinkElement(stream.Name, isAttachment));
				} else {
					AddInline(CreateLinkElement(stream.Name, isAttachment));
				}
			}
		}

		public sealed override void OnVisit(ImageBody visitable) {

			// The fallback extension comes from the subtype, e.g. an image/png part without a file
			// name is stored as "<guid>.png".
			using (var stream = CreateBodyFileStream(visitable, '.' + visitable.Subtype)) {

				var content = visitable.GetContentBytes();
				stream.Write(content, 0, content.Length);

				if (IsAttachment(visitable)) {
					AddAttachment(CreateLinkElement(stream.Name, true));
				} else {
					// Inline images are embedded with no width or height, so they show at natural
					// size.
					AddInline(CreateParagraphElement(CreateImageElement(stream.Name, null, null)));
				}
			}
		}

		public sealed override void OnVisit(TextBody visitable) {
			if (IsAttachment(visitable)) {
				using (var stream = CreateBodyFileStream(visitable, ".txt")) {
					// Disposing the writer also closes the file stream.
					using (var writer = new StreamWriter(stream)) {
						writer.Write(visitable.Content);
						AddAttachment(CreateLinkElement(stream.Name, true));
					}
				}
			} else {
				var element = CreateParagraphElement();
				// The leading break starts the first text line on its own indented line.
				element.Add(lineBreak);

				using (var reader = new StringReader(visitable.Content)) {
					while (true) {
						var line = reader.ReadLine();
						if (line == null) {
							break;
						}

						// "    x = 1" becomes two plain spaces, four non-breaking spaces and "x =
						// 1", so the leading indentation survives HTML whitespace collapsing.
						element.Add(bodyLineIndent + ReplaceLeadingWhiteSpace(line));
						element.Add(new XElement(xhtml + "br"));
						element.Add(lineBreak);
					}
				}

				AddInline(element);
			}
		}

		/// <summary>
		/// Embedded messages produce no output.
		/// </summary>
		public sealed override void OnVisit(MessageBody visitable) {
		}

		public sealed override void OnVisit(MultipartBody visitable) {

			// for multipart/alternative just visit the first part.
			if (visitable.Subtype == "alternative") {
				// Only the first alternative is rendered; First throws if the multipart has no
				// parts.
				OnVisit(visitable.Parts.First());
			} else {
				base.OnVisit(visitable);
			}
		}

		public sealed override void OnVisit(BodyPart visitable) {
			base.OnVisit(visitable);
		}

		public sealed override void OnVisit(Message visitable) {

			titleElement.Add(visitable.Subject);

			var groupsField = (UnstructuredHeaderField)visitable.Fields["Newsgroups"].FirstOrDefault();
			// With no Newsgroups field, the content is null and the div is left empty.
			var groupsElement = CreateDivElement("groups", groupsField == null ? null : groupsField.Body);
			// Rendered in local time with the current culture's "f" pattern: full date, short
			// time.
			var sentElement = CreateDivElement("sent", visitable.Date == null ? null : visitable.Date.Value.ToLocalTime().ToString("f", CultureInfo.CurrentCulture));
			// Only the first From address is shown.
			var fromElement = CreateDivElement("from", visitable.FromField == null || visitable.FromField.Addresses.Count == 0 ? null : visitable.FromField.Addresses[0].ToString());
			var subjectElement = CreateDivElement("subject", visitable.Subject);
			headerElement.Add(
				groupsElement, sentElement,
				fromElement, subjectElement
			);

			// The header is filled before the body parts are visited.
			base.OnVisit(visitable);
		}

		internal static string ToHtml(Message message, string tempDirectory, out bool hasAttachments) {

			var converter = new MessageConverter(tempDirectory);
			message.Accept(converter);
			hasAttachments = converter.hasAttachments;

			if (converter.tempFilesCreated) {
				// The page gets a random GUID name so it cannot clash with the part files in the
				// same directory.
				string htmlPath = Path.Combine(tempDirectory, GetTempFileName() + ".html");
				using (var writer = File.CreateText(htmlPath)) {
					converter.WriteTo(writer);
				}

				return "file://" + htmlPath.Replace('\\', '/');
			} else {
				using (var writer = new StringWriter(new StringBuilder(8192), CultureInfo.InvariantCulture)) {
					converter.WriteTo(writer);
					return writer.GetStringBuilder().ToString();
				}
			}
		}

		/// <summary>
		/// Builds the page skeleton; the meta element gets its content attribute later, in WriteTo,
		/// once the output encoding is known.
		/// </summary>
		private MessageConverter(string tempDirectory) {
			this.tempDirectory = tempDirectory;

			contentTypeElement = new XElement(xhtml + "meta",
				new XAttribute("http-equiv", "Content-Type")
			);

			titleElement = new XElement(xhtml + "title");

			var cssElement = new XElement(xhtml + "style",
				new XAttribute("type", "text/css"),
				new XComment(Environment.NewLine + cssContent)
			);

			var headElement = new XElement(xhtml + "head", contentTypeElement, titleElement, cssElement);

			headerElement = CreateDivElement("header");
			attachmentsElement = CreateDivElement("attachments");
			bodyElement = CreateDivElement("body");

			var htmlElement = new XElement(xhtml + "html", headElement, new XElement(xhtml + "body", headerElement, attachmentsElement, bodyElement));
			document = new XDocument(htmlElement);
			// The body div, the body and html give three elements, times two spaces, so six spaces
			// follow each newline.
			lineBreak = Environment.NewLine + new string(' ', bodyElement.AncestorsAndSelf().Count() * SpacesPerIndent);
		}

		/// <summary>
		/// Uses the disposition's file name stripped of any directory part; if that file exists, or
		/// creating it fails with one of the listed exceptions, it retries with a GUID name but
		/// keeps the extension, e.g. an existing "report.pdf" gives "&lt;guid&gt;.pdf". A failure
		/// on a generated name is rethrown.
		/// </summary>
		private FileStream CreateBodyFileStream(Body body, string extensionFallback) {

			Directory.CreateDirectory(tempDirectory);
			// Set before any file is created, so a failed creation still sends the output to a
			// file.
			tempFilesCreated = true;

			var fileName = body.Disposition != null ? body.Disposition.FileName : null;
			var extension = fileName == null ? extensionFallback : Path.GetExtension(fileName);
			var genFileName = false;

			while (true) {

				if (fileName == null) {
					fileName = GetTempFileName() + extension;
					genFileName = true;
				} else {
					fileName = Path.GetFileName(fileName);
				}

				var filePath = Path.Combine(tempDirectory, fileName);
				if (File.Exists(filePath)) {
					fileName = null;
					continue;
				}

				try {
					return File.Create(filePath, 1024 * 32);
				} catch (Exception x) {
					if (genFileName || (!(x is ArgumentException)
						 && !(x is IOException)
						 && !(x is NotSupportedException)
						 && !(x is UnauthorizedAccessException)
						)) {
						throw;
					}
				}

				// A swallowed failure on a supplied name falls through to a generated name.
				fileName = null;
			}
		}

		private void AddAttachment(XElement attachment) {
			hasAttachments = true;
			attachmentsElement.Add(attachment);
		}

		private void AddInline(XElement inline) {
			bodyElement.Add(inline);
		}

		/// <summary>
		/// Call at most once, after the visit: a second call would add a duplicate content
		/// attribute, which LINQ to XML rejects. A StringWriter reports utf-16.
		/// </summary>
		private void WriteTo(TextWriter textWriter) {

			contentTypeElement.Add(
				new XAttribute("content", "application/xhtml+xml; charset=" + textWriter.Encoding.WebName)
			);

			// The attachments div is dropped when no attachment was added.
			RemoveIfHasNoElements(attachmentsElement);
			document.Save(textWriter);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline", Justification = "There's no way around a static ctor.")]
		static MessageConverter() {

			bodyLineIndent = new string(' ', SpacesPerIndent);
			xhtml = "http://www.w3.org/1999/xhtml";
			// Reads the embedded stylesheet and swaps its three placeholder tokens for current
			// system colors.
			using (var reader = new StreamReader(typeof(MessageConverter).Assembly.GetManifestResourceStream(typeof(MessageConverter).Namespace + ".Css.css"))) {
				cssContent = reader.ReadToEnd()
					.Replace("BAKGND", ToHtmlColor(SystemColors.Control))
					.Replace("BORDER", ToHtmlColor(SystemColors.InactiveCaption))
					.Replace("FORGND", ToHtmlColor(SystemColors.MenuText));
			}
		}

		private static bool IsAttachment(Body body) {
			return body.Disposition != null && body.Disposition.Kind == DispositionKind.Attachment;
		}

		private static string ReplaceLeadingWhiteSpace(string line) {

			var position = 0;
			// A line of only whitespace becomes entirely non-breaking spaces.
			while (position < line.Length && char.IsWhiteSpace(line[position])) {
				position++;
			}

			if (position == 0) {
				return line;
			}

			// Non-breaking space.
			return new string('\xA0', position) + line.Substring(position);
		}

		/// <summary>
		/// The href holds only the file name, which resolves because the page is saved in the same
		/// directory; attachment links get the "header" class.
		/// </summary>
		private static XElement CreateLinkElement(string path, bool isAttachment) {

			var fileName = Path.GetFileName(path);
			var iconPath = GetIconPath(path, isAttachment);

			var fileElement = new XElement(xhtml + "a",
				isAttachment ? new XAttribute("class", "header") : null,
				new XAttribute("href", fileName),
				fileName
			);

			// When the shell supplies an icon, a 16×16 image precedes the link.
			return CreateParagraphElement(iconPath == null ? null : CreateImageElement(iconPath, 16, 16), fileElement);
		}

		private static XElement CreateParagraphElement(params object[] content) {
			return new XElement(xhtml + "p", content);
		}

		private static XElement CreateImageElement(string imagePath, int? width, int? height) {

			var fileName = Path.GetFileName(imagePath);

			return new XElement(xhtml + "img",
				new XAttribute("src", fileName),
				new XAttribute("alt", fileName),
				!width.HasValue ? null : new XAttribute("width", width.ToString()),
				!height.HasValue ? null : new XAttribute("height", height.ToString())
			);
		}

		private static XElement CreateDivElement(string id, params object[] content) {
			return new XElement(xhtml + "div",
				new XAttribute("id", id),
				content
			);
		}

		private static void RemoveIfHasNoElements(XElement element) {
			// The Parent check keeps Remove from throwing on a detached element.
			if (element.Parent != null && !element.HasElements) {
				element.Remove();
			}
		}

		private static string GetTempFileName() {
			// "N" gives 32 hex digits without hyphens.
			return Guid.NewGuid().ToString("N");
		}

		private static string ToHtmlColor(Color color) {
			// Masks off alpha, so opaque ARGB FFF0F0F0 yields "F0F0F0" with no leading "#".
			return (color.ToArgb() & 0xffffff).ToString("X6", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Returns a .PNG icon for the specified path or <c>null</c> if no icon is available.
		/// </summary>
		private static string GetIconPath(string path, bool isAttachment) {

			// USEFILEATTRIBUTES makes the shell choose the small icon by extension; a zero result
			// means no icon, and null is returned.
			NativeMethods.SHFILEINFO fileInfo = new NativeMethods.SHFILEINFO();
			if (NativeMethods.SHGetFileInfo(
				path,
				0,
				ref fileInfo,
				(uint)Marshal.SizeOf(fileInfo),
				NativeMethods.SHGFI.SMALLICON | NativeMethods.SHGFI.USEFILEATTRIBUTES | NativeMethods.SHGFI.ICON | NativeMethods.SHGFI.LINKOVERLAY
			) == IntPtr.Zero) {
				return null;
			}

			Icon icon;

			try {
				// DestroyIcon runs even if FromHandle throws, so the native handle from
				// SHGetFileInfo is released on every path; the clone owns a copy for drawing.
				icon = (Icon)Icon.FromHandle(fileInfo.hIcon).Clone();
			} finally {
				NativeMethods.DestroyIcon(fileInfo.hIcon);
			}

			using (icon)
			using (var bitmap = IconHelper.ConvertToBitmap(icon, isAttachment ? SystemColors.Control : SystemColors.Window)) {
				var path_png = path + ".png";
				bitmap.Save(path_png, ImageFormat.Png);
				return path_png;
			}
		}
	}
}
