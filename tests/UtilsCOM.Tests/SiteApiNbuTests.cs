using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Sonata.UtilsCOM.Tests
{
    public class SiteApiNbuTests : IClassFixture<PortalFixture>
    {
        private const string Login = PortalFixture.Login;
        private const string Password = PortalFixture.Password;
        private readonly PortalFixture portal;
        /// <summary>
        /// Comes from Factory, so a token left by one test can be present in the next.
        /// </summary>
        private readonly ISiteApiNbu api = Factory.SiteApiNbu;

        public SiteApiNbuTests(PortalFixture portal)
        {
            this.portal = portal;
        }

        [Fact]
        public void SignInGivesTokenThatTheNextCallCarriesAsBearer()
        {
            Assert.True(api.Autorization(portal.Host, Login, Password, out string result), result);
            Assert.NotEqual("", api.Token);
            Assert.Equal("Bearer " + api.Token, Factory.Http.Autorization);
            Assert.NotNull(Factory.Http.Get(portal.Host + "v1/report"));
        }

        [Fact]
        public void GetBlanksSignsInByItselfOnTheFirstCall()
        {
            // GetBlanks must then succeed even though this test's only sign-in so far has failed.
            Assert.False(api.Autorization(portal.Host, Login, "", out _));

            Assert.True(api.GetBlanks(portal.Host, Login, Password, out string result), result);
            Assert.Equal(new[] { "01X", "02X", "6KX" }, JArray.Parse(result).Select(b => (string)b["id"]));
            Assert.NotEqual("", api.Token);
        }

        [Fact]
        public void SentFileIsFoundByGuidDateRangeAndAll()
        {
            // A fixed date lets the range queries bracket it: 30 March to 1 April includes 31
            // March, and from 1 April on excludes it.
            const string date = "2024-03-31T00:00:00+0000";
            byte[] data = Encoding.UTF8.GetBytes("<report>1</report>");
            Assert.True(api.SendFile(portal.Host, Login, Password, "01X", "report.xml", date, data, out string fileId), fileId);
            Assert.True(Guid.TryParse(fileId, out _), fileId);

            Assert.True(api.GetReportInfoGuid(portal.Host, Login, Password, fileId, out string info), info);
            // The date string must come back exactly as it was sent, not reformatted.
            Assert.Contains("\"reportdate\":\"" + date + "\"", info);
            JToken file = JArray.Parse(info).Single();
            Assert.Equal("report.xml", (string)file["filename"]);
            Assert.Equal(data.Length, (int)file["size"]);

            Assert.True(api.GetReportInfoDate(portal.Host, Login, Password, "2024-03-30T00:00:00+0000", "2024-04-01T00:00:00+0000", out string inRange), inRange);
            Assert.Contains(fileId, inRange);
            Assert.True(api.GetReportInfoDate(portal.Host, Login, Password, "2024-04-01T00:00:00+0000", "", out string afterIt), afterIt);
            Assert.DoesNotContain(fileId, afterIt);
            Assert.True(api.GetReportInfoAll(portal.Host, Login, Password, out string all), all);
            Assert.Contains(fileId, all);
        }

        [Fact]
        public void ProxyCarriesCallsForAHostThatDoesNotResolve()
        {
            Factory.Http.SetProxySettings(true, "127.0.0.1", portal.Port);
            try
            {
                Assert.True(api.GetBlanks("http://nbu-portal.invalid/", Login, Password, out string result), result);
            }
            finally
            {
                // Turns the proxy off so the shared client does not route later tests through it.
                Factory.Http.SetProxySettings(false);
            }
        }

        [Fact]
        public void DebugLogMasksThePasswordAndTheToken()
        {
            var lines = new List<string>();
            // The handler hooks Factory.Http, so the test sees the HTTP client's log, which is
            // switched on through api.UseDebug.
            VoidDelegate<string> log = lines.Add;
            Factory.Http.OnLog += log;
            api.UseDebug = true;
            try
            {
                Assert.True(api.Autorization(portal.Host, Login, Password, out string result), result);
            }
            finally
            {
                api.UseDebug = false;
                Factory.Http.OnLog -= log;
            }
            // Expects the token URL to be logged as host plus oauth/token, and a masked value to
            // appear as ": ***".
            Assert.Contains(lines, l => l.EndsWith(portal.Host + "oauth/token"));
            Assert.Contains(lines, l => l.EndsWith(": ***"));
            // Neither the password nor the issued token may appear in any log line.
            Assert.DoesNotContain(lines, l => l.Contains(Password) || l.Contains(api.Token));
        }

        [Fact]
        public void ErrorPaths()
        {
            // An empty host fails with its own message in result.
            Assert.False(api.GetBlanks("", Login, Password, out string noHost));
            Assert.Equal("Не вказано адресу серверу", noHost);

            // An empty login and an empty password each yield the same missing-credentials text in
            // LastError.
            Assert.False(api.Autorization(portal.Host, "", Password, out _));
            Assert.Contains("не вказано логін або пароль", api.LastError);
            Assert.False(api.Autorization(portal.Host, Login, "", out _));
            Assert.Contains("не вказано логін або пароль", api.LastError);

            // Another login with a wrong password signs in again rather than reusing the token,
            // fails with the hint, and leaves no token that the first login's next call would take.
            Assert.True(api.Autorization(portal.Host, Login, Password, out _));
            Assert.False(api.GetBlanks(portal.Host, "someone-else", "wrong", out string failed));
            Assert.Equal(400, Factory.Http.StatusCode);
            Assert.Contains("некоректний логін або пароль", failed);
            Assert.True(api.GetBlanks(portal.Host, Login, Password, out string blanks), blanks);
        }

        /// <summary>
        /// CallerLineNumber supplies the line of the call site.
        /// </summary>
        private static int Line([CallerLineNumber] int line = 0) => line;

        [Fact]
        public void SonExceptionCarriesWhereItWasRaisedAndWhatItWraps()
        {
            // Line() sits on the same source line as the constructor, so both see one line number.
            var raised = new SonException("boom"); int line = Line();
            Assert.StartsWith("boom", raised.Message);
            // The message must hold the file name, a comma, two spaces, then that line.
            Assert.Contains("SiteApiNbuTests.cs,  " + line, raised.Message);

            Exception inner;
            try { throw new InvalidOperationException("inner failure"); }
            catch (Exception e) { inner = e; }
            // Wrapping must keep both the inner message and its stack trace in the new message.
            var wrapped = new SonException(inner);
            Assert.Contains("inner failure", wrapped.Message);
            Assert.Contains(inner.StackTrace, wrapped.Message);
        }
    }
}
