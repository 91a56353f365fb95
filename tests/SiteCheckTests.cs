/*
 * Drives SiteCheck.CheckWebsiteHost and CheckUpdates.CheckUpdate against a local TestServer and
 * asserts the result each one returns. Every site check goes through one helper that fixes the
 * other arguments, including a default "X-Check: custom" header and a text/plain content type.
 * Each test then varies only the URL, expected text, status list, verb, headers and posted data.
 */
using System;
using System.Net;
using SiteMonitorE.Common;
using Xunit;

namespace SiteMonitorEnterprise.Tests
{
    public class SiteCheckTests
    {
        /// <summary>
        /// The response time and description are discarded, and only the result and the status code
        /// in code reach the caller.
        /// </summary>
        private static WebCheckResult Check(string url, string txt, string scmatch, out int code,
                                            string verb = null, string headers = null, string postdata = null)
        {
            TimeSpan response;
            string description;
            return SiteCheck.CheckWebsiteHost(url, txt, null, out response, out description, out code,
                                              false, null, null, "X-Check: custom", scmatch, verb, "text/plain", headers, postdata);
        }

        [Fact]
        public void StatusListAndTextDecideTheResult()
        {
            using (TestServer web = new TestServer())
            {
                web.Page("/error", 500, "hello");
                web.Page("/moved", 301, "hello");
                int code;
                // A 500 listed in "404, 500" whose body holds "hello" is Positive, while the same
                // page without the expected text is NoMatch.
                Assert.Equal(WebCheckResult.Positive, Check(web.Url("/error"), "hello", "404, 500", out code));
                Assert.Equal(WebCheckResult.NoMatch, Check(web.Url("/error"), "absent", "500", out code));
                // Unknown paths get 404 from TestServer, and neither that nor the unlisted 301
                // counts as success, so both are Negative.
                Assert.Equal(WebCheckResult.Negative, Check(web.Url("/missing"), null, "200,500", out code));
                Assert.Equal(WebCheckResult.Negative, Check(web.Url("/moved"), null, "200", out code));
            }
        }

        [Fact]
        public void RequestCarriesVerbHeadersAndData()
        {
            using (TestServer web = new TestServer())
            {
                web.Page("/post", 200, "posted");
                int code;
                Assert.Equal(WebCheckResult.Positive, Check(web.Url("/post"), "posted", null, out code, "POST", "X-Check: site", "a=1"));
                // Each request is recorded as method, URL, X-Check value and body, and passing
                // "X-Check: site" replaces the default custom value.
                Assert.Equal("POST " + web.Url("/post") + " site a=1", web.Requests[0]);
                Check(web.Url("/post"), null, null, out code);
                Assert.Equal("GET " + web.Url("/post") + " custom ", web.Requests[1]);
                // With no verb given, posted data still produces a POST, and headers without
                // X-Check keep the default.
                Assert.Equal(WebCheckResult.Positive, Check(web.Url("/post"), "posted", null, out code, null, "User-Agent: probe\nReferer: http://a/", "b=2"));
                Assert.Equal("POST " + web.Url("/post") + " custom b=2", web.Requests[2]);
            }
        }

        [Fact]
        public void UpdateIsFoundWhenTheServedVersionIsNewer()
        {
            using (TestServer web = new TestServer())
            {
                double newest;
                web.Page("/version", 200, "3.90");
                // A served 3.90 against the running 3.81 reports an update, but an equal version
                // does not.
                Assert.True(CheckUpdates.CheckUpdate(3.81, web.Url("/version"), false, out newest));
                web.Page("/version", 200, "3.81");
                Assert.False(CheckUpdates.CheckUpdate(3.81, web.Url("/version"), false, out newest));
            }
        }
    }
}
