/*
 * Names the HTTP methods that makeRequest sends as method text.
 */
namespace PelreTo
{
    public enum httpVerb
    {
        GET,
        POST,
        PUT,
        DELETE
    }
}
