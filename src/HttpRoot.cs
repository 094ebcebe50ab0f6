/*
 * Sends GET, text POST and multipart file POST requests over HttpWebRequest and returns the
 * response body as a string, or null on failure. Each public call builds a request through
 * PrepareRequest, which uses CreateRequest for the shared headers, timeouts and proxy and then
 * writes any body, and passes it to SendRequest to read the reply. Failures are not thrown: they
 * are kept in LastError and StatusCode, which each call resets, and reported through Log.
 * ContentType, Autorization, Timeout and the proxy settings are read on every request, so set them
 * before the call they should affect.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace Sonata.UtilsCOM
{
    public class HttpRoot : IHttpRoot
    {
        /// <summary>
        /// Raised by Log with each message; Log checks for null, so having no subscriber is fine.
        /// </summary>
        public event VoidDelegate<string> OnLog;
        /// <summary>
        /// Empty after a successful call; otherwise holds an exception message or, for a non-2xx
        /// reply read without an exception, the code and status text.
        /// </summary>
        public string LastError { get; private set; }
        /// <summary>
        /// Stays 0 when no reply arrived, for example when the request could not be prepared or the
        /// connection failed.
        /// </summary>
        public int StatusCode { get; private set; }
        /// <summary>
        /// Created in the constructor, filled by SetProxySettings and read by CreateRequest for
        /// every request.
        /// </summary>
        private IProxySettings ProxySettings;

        private void Log(string mess)
        {
            SonDebug.Log(LogType.Net, mess, false);
            if (OnLog != null) OnLog(mess);
        }

        /// <summary>
        /// Overwrites all five fields, so calling with only use=false also blanks the host, port
        /// and credentials; the change applies from the next request.
        /// </summary>
        public void SetProxySettings(bool use, string host = "", int port = 0, string userName = "", string password = "")
        {
            ProxySettings.Use = use;
            ProxySettings.Host = host;
            ProxySettings.Port = port;
            ProxySettings.UserName = userName;
            ProxySettings.Password = password;
        }

        /// <summary>
        /// When true, each request URL and response body is logged, with a password in the URL or a
        /// body holding access_token masked.
        /// </summary>
        public bool UseDebug { get; set; } = false;

        /// <summary>
        /// Значение таймаута (в милисекундах) для GET и POST-запросов. По умолчанию - 20000 мсек (20 сек)
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Заголовок авторизации. Например, "Bearer sfgsdfg223ggsdg"
        /// </summary>
        public string Autorization { get; set; }

        /// <summary>
        /// Заголовок типа контента. Например, "application/json"
        /// </summary>
        public string ContentType { get; set; }
        /// <summary>
        /// Only the 2xx range counts as success: 204 passes, 301 does not.
        /// </summary>
        private Boolean IsSuccessStatusCode(int code)
        {
            return (code >= 200 && code <= 299);
        }
        private Boolean IsSuccessStatusCode(HttpStatusCode code)
        {
            return IsSuccessStatusCode((int)code);
        }

        /// <summary>
        /// ProxySettings starts cleared with Use false, so requests go direct until
        /// SetProxySettings is called.
        /// </summary>
        public HttpRoot()
        {
            Timeout = 20000;
            ProxySettings = new ProxySettings();
        }

        private HttpWebRequest CreateRequest(string url)
        {
            // SecurityProtocol is static, so this setting reaches all HttpWebRequest use in the
            // application domain, not just this instance.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "Sonata WebUtils " + Assembly.GetExecutingAssembly().GetName().Version;

            request.ContentType = ContentType;
            request.Timeout = Timeout;
            request.ReadWriteTimeout = Timeout;
            request.KeepAlive = true;
            // DefaultCredentials answers server authentication challenges with the current
            // security context, apart from the Authorization header below.
            request.Credentials = CredentialCache.DefaultCredentials;

            // The value goes out as given, so the caller must include the scheme, as in "Bearer "
            // plus the token.
            if (Autorization != null && Autorization != "")
                request.Headers.Add(HttpRequestHeader.Authorization, Autorization);

            if (ProxySettings.Use)
            {
                var proxy = new WebProxy(ProxySettings.Host, ProxySettings.Port);
                // An empty user name means the proxy is used without explicit credentials;
                // BypassProxyOnLocal false sends local addresses through the proxy as well.
                if (ProxySettings.UserName != "")
                {
                    proxy.BypassProxyOnLocal = false;
                    proxy.UseDefaultCredentials = false;
                    proxy.Credentials = new NetworkCredential(ProxySettings.UserName, ProxySettings.Password);
                }
                request.Proxy = proxy;
            }

            return request;
        }

        /// <summary>
        /// Returns null with LastError set when anything fails; SendRequest then returns null
        /// without touching LastError, so the message survives to the caller.
        /// </summary>
        private HttpWebRequest PrepareRequest(string url, string method, string reqObject = null)
        {
            LastError = "";
            try
            {
                if (UseDebug)
                {
                    string logUrl = url;
                    // Everything from "password=" onward is cut off, not just the value:
                    // "a?user=x&password=p&y=1" logs as "a?user=x&password=***".
                    int passwordPos = logUrl.IndexOf("password=", StringComparison.OrdinalIgnoreCase);
                    if (passwordPos >= 0) logUrl = logUrl.Substring(0, passwordPos) + "password=***";
                    Log("");
                    Log("Відправлення " + method + "-запиту до серверу " + logUrl);
                }

                var request = CreateRequest(url);
                request.Method = method;

                // A null or empty body sends no body and no ContentLength; ContentLength counts
                // UTF-8 bytes, so "é" counts as 2.
                if (reqObject != null && reqObject != "")
                {
                    byte[] body = Encoding.UTF8.GetBytes(reqObject);
                    request.ContentLength = body.Length;
                    // A connection error raised while opening the stream is caught below, so it
                    // reaches LastError before SendRequest runs.
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }

                return request;
            }
            catch (Exception e)
            {
                Log("  " + e.Message);
                LastError = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Builds a two-part multipart body. It holds a plain field named by field with value
        /// fileName, then a file part with the same field name, fileName as its filename and data as
        /// octet-stream content.
        /// </summary>
        private HttpWebRequest PrepareRequest(string url, string field, string fileName, byte[] data)
        {
            LastError = "";
            try
            {
                if (UseDebug)
                {
                    Log("");
                    Log("Відправлення POST-запиту до серверу " + url);
                }

                HttpWebRequest request = CreateRequest(url);
                request.Method = "POST";

                // The POST request boundary
                // The boundary comes from the current clock ticks in hex, so each call gets a new
                // one.
                string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
                // Each boundary starts with CRLF, which ends the previous part's content, so the
                // field values and the file data are written without a trailing line break.
                byte[] formBoundaryBytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
                // Set before GetRequestStream: a header can't change once the stream is open.
                request.ContentType = "multipart/form-data; boundary=" + boundary;

                using (Stream postDataStream = request.GetRequestStream())
                {
                    // add first form field
                    string formItem = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                    postDataStream.Write(formBoundaryBytes, 0, formBoundaryBytes.Length);
                    // The plain field carries the file name as its value under the same field name
                    // as the file part.
                    string item = string.Format(formItem, field, fileName);
                    byte[] formItemBytes = Encoding.UTF8.GetBytes(item);
                    postDataStream.Write(formItemBytes, 0, formItemBytes.Length);

                    // add second form field
                    const string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";
                    postDataStream.Write(formBoundaryBytes, 0, formBoundaryBytes.Length);
                    string header = string.Format(headerTemplate, field, fileName, "application/octet-stream");
                    byte[] headerBytes = Encoding.UTF8.GetBytes(header);
                    postDataStream.Write(headerBytes, 0, headerBytes.Length);
                    // Bytes are written raw after the part header; a null data array throws here
                    // and the catch turns it into a null result.
                    postDataStream.Write(data, 0, data.Length);

                    // add closing boundary for POST request
                    byte[] endBoundaryBytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
                    // The closing boundary has a trailing "--", which marks the end of the
                    // multipart body.
                    postDataStream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
                }

                return request;
            }
            catch (Exception e)
            {
                Log("  " + e.Message);
                LastError = e.Message;
                return null;
            }
        }

        private string SendRequest(HttpWebRequest request)
        {
            StatusCode = 0;
            // Clearing StatusCode before this check means a failed prepare reports 0 rather than
            // the previous call's code.
            if (request == null) return null;

            LastError = "";
            try
            {
                using (HttpWebResponse webResponse = (HttpWebResponse)request.GetResponse())
                {
                    // GetResponse throws for a 4xx or 5xx reply: the catch below then takes the
                    // code from the exception's response, and a call with no reply keeps 0.
                    StatusCode = (int)webResponse.StatusCode;
                    if (UseDebug)
                        Log("    результат запиту (" + StatusCode + "): " + GetHttpStatusText(webResponse.StatusCode));

                    // A reply outside 200–299 that gets here is a failure too; for code 300,
                    // LastError becomes "300  Ambiguous".
                    if (!IsSuccessStatusCode(webResponse.StatusCode))
                    {
                        LastError = StatusCode + "  " + GetHttpStatusText(webResponse.StatusCode);
                        return null;
                    }

                    string result = null;
                    // StreamReader decodes as UTF-8 by default, using a byte order mark if one is
                    // present; the response charset header is not consulted.
                    using (Stream stream = webResponse.GetResponseStream())
                    {
                        using (var sr = new StreamReader(stream))
                        {
                            result = sr.ReadToEnd();
                        }
                    }
                    if (UseDebug)
                        Log("    отримано відповідь: " + (result != null && result.Contains("access_token") ? "***" : result));

                    return result;
                }
            }
            catch (Exception e)
            {
                // When an error reply exists, its code, such as 400, is stored so callers can tell
                // a rejected request from a timeout; LastError still gets the exception message,
                // not the status text.
                if ((e as WebException)?.Response is HttpWebResponse errorResponse)
                    using (errorResponse) StatusCode = (int)errorResponse.StatusCode;
                Log("  " + e.Message);
                LastError = e.Message;
                return null;
            }
        }

        /// <summary>
        /// No body is written, but the ContentType property is still sent as the header.
        /// </summary>
        public string Get(string url)
        {
            var request = PrepareRequest(url, "GET");
            return SendRequest(request);
        }

        /// <summary>
        /// A null or empty reqObject sends a POST with no body.
        /// </summary>
        public string Post(string url, string reqObject)
        {
            var request = PrepareRequest(url, "POST", reqObject);
            return SendRequest(request);
        }

        /// <summary>
        /// The request's content type becomes multipart with a boundary; the ContentType property
        /// itself is left unchanged for later calls.
        /// </summary>
        public string Post(string url, string field, string fileName, byte[] data)
        {
            var request = PrepareRequest(url, field, fileName, data);
            return SendRequest(request);
        }


        /// <summary>
        /// Gives English text used only in the debug log and in LastError; a code not listed, such
        /// as 429, yields an empty string.
        /// </summary>
        private String GetHttpStatusText(HttpStatusCode code)
        {
            switch (code)
            {
                case HttpStatusCode.Accepted:
                    return "Accepted";
                case HttpStatusCode.Continue:
                    return "Continue";
                case HttpStatusCode.Created:
                    return "Created";
                case HttpStatusCode.NoContent:
                    return "No Content";
                case HttpStatusCode.NonAuthoritativeInformation:
                    return "Non Authoritative Information";
                case HttpStatusCode.OK:
                    return "OK";
                case HttpStatusCode.PartialContent:
                    return "Partial Content";
                case HttpStatusCode.ResetContent:
                    return "Reset Content";
                case HttpStatusCode.SwitchingProtocols:
                    return "Switching Protocols";
                case HttpStatusCode.MultipleChoices:
                    return "Ambiguous";
                case HttpStatusCode.BadGateway:
                    return "Bad Gateway";
                case HttpStatusCode.BadRequest:
                    return "Bad Request";
                case HttpStatusCode.Conflict:
                    return "Conflict";
                case HttpStatusCode.ExpectationFailed:
                    return "Expectation Failed";
                case HttpStatusCode.Forbidden:
                    return "Forbidden";
                case HttpStatusCode.GatewayTimeout:
                    return "Gateway Timeout";
                case HttpStatusCode.Gone:
                    return "Gone";
                case HttpStatusCode.HttpVersionNotSupported:
                    return "Http Version Not Supported";
                case HttpStatusCode.InternalServerError:
                    return "Internal Server Error";
                case HttpStatusCode.LengthRequired:
                    return "Length Required";
                case HttpStatusCode.MethodNotAllowed:
                    return "Method Not Allowed";
                case HttpStatusCode.MovedPermanently:
                    return "Moved";
                case HttpStatusCode.NotAcceptable:
                    return "Not Acceptable";
                case HttpStatusCode.NotFound:
                    return "Not Found";
                case HttpStatusCode.NotImplemented:
                    return "Not Implemented";
                case HttpStatusCode.NotModified:
                    return "Not Modified";
                case HttpStatusCode.PaymentRequired:
                    return "Payment Required";
                case HttpStatusCode.PreconditionFailed:
                    return "Precondition Failed";
                case HttpStatusCode.ProxyAuthenticationRequired:
                    return "Proxy Authentication Required";
                case HttpStatusCode.Redirect:
                    return "Redirect";
                case HttpStatusCode.RedirectMethod:
                    return "Redirect Method";
                case HttpStatusCode.RequestEntityTooLarge:
                    return "Request Entity Too Large";
                case HttpStatusCode.RequestTimeout:
                    return "Request Timeout";
                case HttpStatusCode.RequestUriTooLong:
                    return "Request Uri Too Long";
                case HttpStatusCode.RequestedRangeNotSatisfiable:
                    return "Requested Range Not Satisfiable";
                case HttpStatusCode.ServiceUnavailable:
                    return "Service Unavailable";
                case HttpStatusCode.TemporaryRedirect:
                    return "Temporary Redirect";
                case HttpStatusCode.Unauthorized:
                    return "Unauthorized";
                case HttpStatusCode.UnsupportedMediaType:
                    return "Unsupported Media Type";
                case HttpStatusCode.Unused:
                    return "Unused";
                case HttpStatusCode.UseProxy:
                    return "Use Proxy";
                default:
                    return "";
            }
        }
    }
}
