/*
 * Exercises PostSubmitter against a loopback HttpListener that each test instance starts on a free
 * port and serves on a background task. The server records every request in received and answers
 * with the body's length. Each test sends with one PostTypeEnum, then compares the reply and the
 * recorded line. Dispose closes the listener, which ends the serving loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SoltaDor.Tests
{
    public class PostSubmitterTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Filled by the serving task under a lock, one line per request in arrival order.
        /// </summary>
        private readonly List<string> received = new List<string>();
        private readonly string url;

        /// <summary>
        /// A server on 127.0.0.1 that records each request as "METHOD query content-type body"
        /// and answers "got N" with the body's length.
        /// </summary>
        public PostSubmitterTests()
        {
            int port = SqlServerFixture.FreeLoopbackPort();
            url = "http://127.0.0.1:" + port + "/echo/";
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(() => Serve());
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext throws once Dispose closes the listener; returning then ends the
                    // task.
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                lock (received)
                {
                    received.Add(context.Request.HttpMethod + " " + context.Request.Url.Query + " " + context.Request.ContentType + " " + body);
                }
                // N is the body's length in characters after UTF-8 decoding. The trailing ü lets
                // the tests check that the reply is decoded as UTF-8 too.
                byte[] reply = Encoding.UTF8.GetBytes("got " + body.Length + " ü");
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private static NameValueCollection Values()
        {
            return new NameValueCollection { { "name", "a b&c" }, { "n", "1" } };
        }

        [Fact]
        public void Get_SendsTheItemsInTheQuery()
        {
            var post = new PostSubmitter(url, Values()) { Type = PostSubmitter.PostTypeEnum.Get };

            Assert.Equal("got 0 ü", post.Post());
            // With GET the items go into the query, with + for the space and %26 for the
            // ampersand. Content type and body are empty, which leaves two trailing spaces.
            Assert.Equal("GET ?name=a+b%26c&n=1  ", received[0]);
        }

        [Fact]
        public void Post_SendsAFormBody_AndKeepsNewValues()
        {
            var post = new PostSubmitter { Type = PostSubmitter.PostTypeEnum.Post };

            // The 16 characters are name=a+b%26c&n=1, sent as a form body. Post(url, values) also
            // stores both the url and the items on the object.
            Assert.Equal("got 16 ü", post.Post(url, Values()));
            Assert.Equal("POST  application/x-www-form-urlencoded name=a+b%26c&n=1", received[0]);
            Assert.Equal(url, post.Url);
            Assert.Equal("1", post.PostItems["n"]);
        }

        [Fact]
        public void PostMultipart_SendsItemsAndBase64Files()
        {
            var post = new PostSubmitter(url) { Type = PostSubmitter.PostTypeEnum.PostMultipart };
            post.PostItems.Add("name", "x");
            post.PostFiles.Add(new byte[] { 1, 2, 3 });
            string nl = Environment.NewLine;

            using (var reply = new StreamReader(post.PostEx()))
            {
                Assert.StartsWith("got ", reply.ReadToEnd());
            }
            // The boundary is fixed. Items become form-data parts, and each file becomes a base64
            // part named file0 with filename file0.zip. The closing boundary is followed by a
            // blank line.
            Assert.Equal("POST  multipart/form-data; boundary=gc0p4Jq0M2Yt08j34c0p --gc0p4Jq0M2Yt08j34c0p" + nl
                + "Content-Disposition: form-data; name=\"name\"" + nl + nl + "x" + nl
                + "--gc0p4Jq0M2Yt08j34c0p" + nl
                + "Content-Disposition: file; name=\"file0\"; filename=\"file0.zip\"" + nl
                + "Content-Transfer-Encoding: base64" + nl + "Content-Type: application/octet-stream" + nl + nl
                + "AQID" + nl + "--gc0p4Jq0M2Yt08j34c0p--" + nl + nl, received[0]);
        }

        [Fact]
        public void PostRaw_SendsTheRawStringAsAscii()
        {
            var post = new PostSubmitter(url, Values()) { Type = PostSubmitter.PostTypeEnum.PostRaw };
            post.SetRawFromString("{\"raw\":\"é\"}");

            // Non-ASCII characters become ? in the raw body, which still counts 11 characters. The
            // content type is empty and the form values are not sent.
            Assert.Equal("got 11 ü", post.Post(url));
            Assert.Equal("POST   {\"raw\":\"?\"}", received[0]);
        }
    }
}
