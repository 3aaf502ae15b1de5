/*
 * Base for all responses, making each one visitable as an IResponse through its concrete type.
 */
namespace Mews.Net
{
    public abstract class Response<TMostDerived> : Visitable<TMostDerived, IResponse>, IResponse where TMostDerived : Response<TMostDerived>
    {
        protected Response() : base()
        {
        }
    }
}
