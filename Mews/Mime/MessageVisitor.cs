namespace Mews.Mime {
    /// <summary>
    /// Walks a message: one OnVisit for each part of it. The base ones go down the tree: a message
    /// to its body, a multipart body to each of its parts, a body part to its body.
    /// </summary>
    public abstract class MessageVisitor : IVisitor<Body>, IVisitor<TextBody>, IVisitor<ImageBody>, IVisitor<ApplicationBody>, IVisitor<MultipartBody>, IVisitor<MessageBody> {
        public virtual void OnVisit(Message visitable) {
            if (visitable.Body != null) {
                visitable.Body.Accept(this);
            }
        }

        public virtual void OnVisit(BodyPart visitable) {
            if (visitable.Body != null) {
                visitable.Body.Accept(this);
            }
        }

        public virtual void OnVisit(MultipartBody visitable) {
            foreach (var part in visitable.Parts) {
                OnVisit(part);
            }
        }

        public virtual void OnVisit(TextBody visitable) { }

        public virtual void OnVisit(ImageBody visitable) { }

        public virtual void OnVisit(ApplicationBody visitable) { }

        public virtual void OnVisit(MessageBody visitable) { }

        void IVisitor<Body>.OnVisit(Body visitable) { }
    }
}
