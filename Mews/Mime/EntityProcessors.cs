using System;

namespace Mews.Mime {
    /// <summary>
    /// Parses a whole message: its header, then its body.
    /// </summary>
    sealed class MessageProcessor : EntityProcessor, ILineProcessor<Message> {
        public int ProcessFirstLine(ArraySegment<byte> segment) {
            return ProcessEvent(segment);
        }

        public Message GetResult() {
            return new Message(Header, (Body)GetEntityBody());
        }
    }

    /// <summary>
    /// Parses one part of a multipart body; in a digest, a part with no Content-Type is a message.
    /// </summary>
    sealed class BodyPartProcessor : EntityProcessor, ILineProcessor<BodyPart> {
        readonly bool isDigestPart;

        internal BodyPartProcessor(bool isDigestPart) {
            this.isDigestPart = isDigestPart;
        }

        public int ProcessFirstLine(ArraySegment<byte> segment) {
            return ProcessEvent(segment);
        }

        public BodyPart GetResult() {
            return new BodyPart(Header, (Body)GetEntityBody());
        }

        protected override ILineProcessor<IBody> CreateDefaultBodyProcessor(EncodingTransformation encodingTransformation, Disposition disposition) {
            return isDigestPart ? new MessageBodyProcessor("rfc822", disposition) : base.CreateDefaultBodyProcessor(encodingTransformation, disposition);
        }
    }
}
