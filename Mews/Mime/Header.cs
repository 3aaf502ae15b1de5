using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Mews.Mime
{
    /// <summary> Represents a mail message's header. </summary>
    /// <remarks>
    /// <para>
    /// To extract the header from a <see cref="Stream">stream</see>, use the <see cref="Parse(Stream)"/>
    /// or <see cref="Parse(Stream,Int32)"/> method.
    /// </para>
    /// </remarks>
    public sealed class Header
    {
        /// <summary>
        /// Grouped by field name, ignoring case; a name missing from the header yields an empty
        /// sequence, not an error.
        /// </summary>
        private readonly ILookup<string, IHeaderField> headerFields;

        /// <summary> 
        /// Gets the field in memory representation of the <c>Date</c> header field.
        /// Returns <c>null</c> if the header does not contain the field.
        /// </summary>
        /// <remarks>
        /// For the syntax of the <c>Date</c> header field, see Section 3.6.1 of [RFC 2822].
        /// </remarks>
        public DateHeaderField DateField { get { return GetField<DateHeaderField>("Date"); } }

        /// <summary> Gets the parsed All-Caps <c>Date</c> header field. </summary>
        /// <remarks>
        /// <para>
        /// This property returns <c>null</c> if the header does not contain the <c>Date</c> field.
        /// </para>
        /// <para>
        /// For the syntax of the <c>Date</c> header field, see Section 3.6.1 of [RFC 2822].
        /// </para>
        /// </remarks>
        public DateTime? Date { get { var field = DateField; return field == null ? null : (DateTime?)field.DateUtc; } }

        /// <summary> Gets the field in memory representation of the All-Caps <c>From</c> header field, returns <c>null</c> if the header doesn't contain such a field.</summary>
        public UnstructuredHeaderField FromField { get { return GetUnstructuredField("From"); } }

        /// <summary> Gets the value of the All-Caps <c>From</c> header field.</summary>
        /// <remarks>
        /// Returns <c>null</c> if the header doesn't contain such a field.
        /// </remarks>
        public string From { get { var field = FromField; return field == null ? null : field.Body;  } }

        /// <summary> Gets the field in memory representation of the All-Caps <c>Message-ID</c> header field, returns <c>null</c> if the header doesn't contain such a field.</summary>
        public UnstructuredHeaderField MessageIdField { get { return GetUnstructuredField("Message-ID"); } }

        /// <summary> 
        /// Gets the value of the All-Caps <c>Message-ID</c> header field.
        /// returns <c>null</c> if the header doesn't contain such a field.
        /// </summary>
        public string MessageId { get { var field = MessageIdField; return field == null ? null : field.Body;  } }

        /// <summary> 
        /// Gets the field in memory representation of the All-Caps <c>In-Reply-To</c> header field. 
        /// Returns <c>null</c> if the header doesn't contain such a field.
        /// </summary>
        public ReferencesHeaderField InReplyToField { get { return GetField<ReferencesHeaderField>("In-Reply-To");  } }

        /// <summary> 
        /// Gets the value of the All-Caps <c>In-Reply-To</c> header field.
        /// Returns <c>null</c> if the header doesn't contain such a field.
        /// </summary>
        public IList<string> InReplyTo
        { 
            // The returned list belongs to the field object; this getter makes no copy.
            get
            { 
                ReferencesHeaderField field = InReplyToField;
                return field == null ? null : field.References;
            }
        }

        /// <summary>
        /// Gets the field in memory representation of the All-Caps <c>References</c> header field.
        /// Returns <c>null</c> if the header doesn't contain such a field.
        /// </summary>
        public ReferencesHeaderField ReferencesField { get { return GetField<ReferencesHeaderField>("References"); } }

        /// <summary> Gets the value of the All-Caps <c>References</c> header field as an ordered collection of message IDs. Returns <c>null</c> if the header doesn't contain such a field.</summary>
        public IList<string> References
        {
            get
            {
                ReferencesHeaderField field = ReferencesField;
                return field == null ? null : field.References;
            }
        }

        /// <summary> Gets the field in memory representation of the All-Caps <c>Subject</c> header field. Returns <c>null</c> if the header doesn't contain such a field.</summary>
        public UnstructuredHeaderField SubjectField { get { return GetUnstructuredField("Subject"); } }

        /// <summary> 
        /// Gets the value of the All-Caps <c>Subject</c> header field.
        /// Returns <c>null</c> if the header doesn't contain such a field.
        /// </summary>
        public string Subject { get { var field = SubjectField; return field == null ? null : field.Body;  } }

        /// <summary> 
        /// Gets the field in memory representation of the All-Caps <c>Content-Type</c> header field.
        /// Returns <c>null</c> if the header doesn't contain such a field.
        /// </summary>
        public ParameterizedHeaderField ContentTypeField { get { return GetParameterizedField("Content-Type");  } }

        /// <summary> 
        /// Gets the field in memory representation of the All-Caps <c>Content-Transfer-Encoding</c> header field.
        /// Returns <c>null</c> if the header doesn't contain such a field.
        /// </summary>
        public ParameterizedHeaderField ContentTransferEncodingField { get { return GetParameterizedField("Content-Transfer-Encoding"); } }

        /// <summary> 
        /// Gets the field in memory representation of the All-Caps <c>Content-Disposition</c> header field.
        /// Returns <c>null</c> if the header doesn't contain such a field. 
        /// </summary>
        public ParameterizedHeaderField ContentDispositionField { get { return GetParameterizedField("Content-Disposition");  } }

        /// <summary> 
        /// Gets a list of all of the header fields in this headers.
        /// </summary>
        public ILookup<string, IHeaderField> Fields { get { return headerFields; } }

        /// <summary> Extracts a <see cref="Header"/> object from a <see cref="Stream"/> and advances its position beyond the headers.</summary>
        /// <param name="stream">A <see cref="Stream"/> that contains a mail message.</param>
        /// <returns>The headers read from the stream.</returns>
        /// <remarks>
        /// <para>This method reads from the stream using a buffer of 8192 bytes.</para>
        /// </remarks>
        public static Header Parse(Stream stream)
        {
            return Parse(stream, 8192);
        }

        /// <summary>
        /// The header is parsed by a HeaderProcessor, so reading stops once the empty line after
        /// the header has been seen, which leaves the stream just past the header.
        /// </summary>
        public static Header Parse(Stream stream, int bufferSize)
        {
            return ParseHelper.Parse<HeaderProcessor, Header>(stream, bufferSize);
        }

        /// <summary>
        /// The lookup is stored as given; Fields hands back this same instance.
        /// </summary>
        internal Header(ILookup<string, IHeaderField> headerFields)
        {
            this.headerFields = headerFields;
        }

        private ParameterizedHeaderField GetParameterizedField(string name)
        {
            return GetField<ParameterizedHeaderField>(name);
        }

        private UnstructuredHeaderField GetUnstructuredField(string name)
        {
            return GetField<UnstructuredHeaderField>(name);
        }

        /// <summary>
        /// Only the first field of that name is returned, so a repeated field such as a second
        /// Subject is ignored here but still listed in Fields. The cast throws if the first field
        /// of that name is of another type.
        /// </summary>
        private TField GetField<TField>(string name) where TField : HeaderField<TField>
        {
            return (TField)Fields[name].FirstOrDefault();
        }
    }
}
