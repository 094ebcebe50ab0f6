/*
 * Contract for the HTTP client behind the portal calls: connection settings are held as
 * properties, and StatusCode and LastError report on the calls made through Get and Post.
 */
namespace Sonata.UtilsCOM
{
    /// <summary>
    /// HTTP client of the portal calls, handed out by Factory.Http.
    /// </summary>
    public interface IHttpRoot
    {
        event VoidDelegate<string> OnLog;
        string LastError { get; }
        int StatusCode { get; }
        void SetProxySettings(bool use, string host = "", int port = 0, string userName = "", string password = "");
        bool UseDebug { get; set; }
        int Timeout { get; set; }
        /// <summary>
        /// After a sign-in, the tests expect this to hold "Bearer " followed by ISiteApiNbu.Token.
        /// </summary>
        string Autorization { get; set; }
        string ContentType { get; set; }
        string Get(string url);
        string Post(string url, string reqObject);
        string Post(string url, string field, string fileName, byte[] data);
    }
}
