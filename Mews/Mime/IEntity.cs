/*
 * Declares a visitable MIME entity pairing one header with one body.
 */
namespace Mews.Mime
{
    public interface IEntity : IVisitable<IEntity>
    {
        Header Header { get; }
        IBody Body { get; }
    }
}
