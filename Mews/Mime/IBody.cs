/*
 * Declares a visitable MIME body exposing its subtype, disposition and fallback reason.
 */
namespace Mews.Mime
{
    public interface IBody : IVisitable<IBody>
    {
        string Subtype { get; }
        Disposition Disposition { get; }
        FallbackReason FallbackReason { get; }
    }
}
