using System.Net;
using System.Net.Http;
using Xunit;

namespace EAT.Tests
{
    /// <summary>
    /// The running site (./eat.sh start) over HTTP.
    /// </summary>
    public class SiteTests
    {
        [Fact]
        public void RootShowsTheSignInForm()
        {
            using (WebSession session = new WebSession())
            {
                HttpResponseMessage root = session.Send(HttpMethod.Get, "/");
                Assert.Equal(HttpStatusCode.Found, root.StatusCode);
                Assert.Equal("/Default/Index", root.Headers.Location.OriginalString);

                string page = session.Get("/Default/Index");
                Assert.Contains("name=\"url\"", page);
                Assert.Contains("name=\"password\"", page);
                Assert.Contains("value=\"Server\"", page);
            }
        }

        [Fact]
        public void VersionAndTimeoutAnswers()
        {
            using (WebSession session = new WebSession())
            {
                Assert.Equal("{\"version\":\"1.0.0.0\"}", session.Get("/Default/getVersion"));
                Assert.Equal("timeout", session.PostJson("Logout")["MsgType"]);
            }
        }
    }
}
