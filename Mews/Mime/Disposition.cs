/*
 * Immutable pair of a disposition kind and a file name, both set once in the constructor without
 * validation.
 */
namespace Mews.Mime {
    public sealed class Disposition {
        readonly DispositionKind kind;
        readonly string fileName;

        public Disposition(DispositionKind kind, string fileName) {
            this.kind = kind;
            this.fileName = fileName;
        }

        public DispositionKind Kind { get { return kind; } }
        public string FileName { get { return fileName; } }
    }
}
