/*
 * Holds the proxy on/off flag, host, port and credentials; the constructor calls Clear, so every
 * string starts empty, never null, with port 0.
 */
namespace Sonata.UtilsCOM
{
    public class ProxySettings : IProxySettings
    {

        public ProxySettings()
        {
            Clear();
        }

        public bool Use { get; set; }

        public string Host { get; set; }

        public int Port { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public void Clear()
        {
            this.Use = false;
            this.Host = "";
            this.Port = 0;
            this.UserName = "";
            this.Password = "";
        }
    }
}
