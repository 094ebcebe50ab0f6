/*
 * Proxy switch, address and credentials as one settable group.
 */
namespace Sonata.UtilsCOM
{
    public interface IProxySettings
    {
        bool Use { get; set; }
        string Host { get; set; }
        int Port { get; set; }
        string UserName { get; set; }
        string Password { get; set; }
        void Clear();
    }
}
