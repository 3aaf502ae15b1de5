/*
 * Declares a visitable MIME header field that exposes its name.
 */
namespace Mews.Mime
{
    public interface IHeaderField : IVisitable<IHeaderField>
    {
        string Name { get; }
    }
}
