/*
 * Enumerates four standard HTTP request methods as values of one type.
 */
namespace Mimevo.Client
{
    public enum httpVerb
    {
        GET, POST, PUT, DELETE
    }
}
