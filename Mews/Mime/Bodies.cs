using System.Collections.Generic;

namespace Mews.Mime {
    /// <summary>
    /// A text body, decoded to a string; a body that falls back to text is plain text.
    /// </summary>
    public sealed class TextBody : Body<TextBody> {
        public TextBody(string subtype)
            : base(subtype) { }

        internal TextBody(FallbackReason fallbackReason)
            : base("plain", fallbackReason) { }

        public string Content { get; set; }
    }

    public sealed class ImageBody : Body<ImageBody> {
        byte[] content;

        internal ImageBody(string subtype, byte[] content)
            : base(subtype, null) {
            this.content = content;
        }

        public byte[] GetContentBytes() {
            return content;
        }
    }

    /// <summary>
    /// Content kept as bytes: application data, and any body that can't be parsed as its type.
    /// </summary>
    public sealed class ApplicationBody : Body<ApplicationBody> {
        byte[] content = new byte[0];

        internal ApplicationBody(string subtype)
            : base(subtype, null) { }

        internal ApplicationBody(FallbackReason fallbackReason)
            : base("octet-stream", fallbackReason) { }

        public byte[] GetContent() {
            return content;
        }

        internal void SetContent(byte[] value) {
            content = value;
        }
    }

    public sealed class MultipartBody : Body<MultipartBody> {
        readonly List<BodyPart> parts = new List<BodyPart>();

        internal MultipartBody(string subtype, FallbackReason fallbackReason)
            : base(subtype, fallbackReason) { }

        public IList<BodyPart> Parts { get { return parts; } }
    }

    /// <summary>
    /// A message/rfc822 body: the enclosed message.
    /// </summary>
    public sealed class MessageBody : Body<MessageBody> {
        readonly Message message;

        internal MessageBody(string subtype, Message message)
            : base(subtype, null) {
            this.message = message;
        }

        public Message Message { get { return message; } }
    }

    /// <summary>
    /// One part of a multipart body: its header fields and its body.
    /// </summary>
    public sealed class BodyPart : Visitable<BodyPart, IEntity>, IEntity {
        readonly Header header;
        readonly Body body;

        internal BodyPart(Header header, Body body) {
            this.header = header;
            this.body = body;
        }

        public Header Header { get { return header; } }
        public Body Body { get { return body; } }

        IBody IEntity.Body { get { return body; } }
    }
}
