/*
 * Tests two utilities. One test runs a local HttpListener that serves two requests, a GET that
 * returns CSV and then a POST whose body it records, and checks the REST helper and CSV parsing
 * against them. The other test checks AES and DES ECB round trips.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using GalreTix.Utils;
using GalreTix.Utils.Formatters;
using Xunit;

namespace GalreTix.Tests
{
    public class UtilityTests
    {
        [Fact]
        public async Task RestCallReturnsCsvThatParsesIntoColumns()
        {
            var listener = new HttpListener();
            // The upper bound of Next is exclusive, so the port falls between 20000 and 39999.
            int port = new Random().Next(20000, 40000);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            string seenHeader = null, seenPath = null, seenBody = null;
            Task server = Task.Run(() =>
            {
                var context = listener.GetContext();
                seenHeader = context.Request.Headers["X-Token"];
                seenPath = context.Request.Url.AbsolutePath;
                // The body holds a quoted field with a comma and a short row; the asserts expect
                // the short row to be skipped, which makes "D:,512" row 1.
                byte[] body = Encoding.UTF8.GetBytes("Name,Size\nC:,\"1,024\"\nshort row\nD:,512\n");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
                context = listener.GetContext();
                seenBody = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                context.Response.Close();
            });

            string uri = RESTAPIUtility.FormatConfigUri("http://127.0.0.1:" + port + "/report/$today");
            APIResponse response = RESTAPIUtility.InvokeRestMethod(uri, new Dictionary<string, string> { { "X-Token", "abc" } });
            RESTAPIUtility.InvokeRestMethod("http://127.0.0.1:" + port + "/post", null, "{\"q\":\"a b&c=é\"}", "POST");
            // Awaiting the server makes sure the captured header, path and body are set before
            // they are asserted.
            await server;
            listener.Stop();

            Assert.Equal(200, response.ResponseCode);
            Assert.Equal("abc", seenHeader);
            // The token $today is expected to be replaced with the current local date in
            // yyyy-MM-dd form.
            Assert.Equal("/report/" + DateTime.Now.ToString("yyyy-MM-dd"), seenPath);
            Assert.Equal("{\"q\":\"a b&c=é\"}", seenBody);
            Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
            var csv = (CSVFormatter)RESTAPIUtility.ParseResponse(response.Response, "csv");
            // The header "Name" is looked up as "NAME", so column matching is expected to ignore
            // case.
            Assert.Equal(new[] { "C:", "D:" }, csv.GetColumn("NAME"));
            Assert.Equal(new[] { "D:", "512" }, csv.GetRow(1));
            string[,] fields = ((IFieldFormatter)csv).GetFields(0, "size");
            // The quotes around "1,024" are expected to stay in the field values.
            Assert.Equal(new[] { "\"1,024\"", "512" }, fields.GetColumn(0));
            Assert.Equal(new[] { "C:", "\"1,024\"" }, ((IFieldFormatter)csv).GetFields().GetRows(0));
            Assert.Null(fields.GetColumn(1));
        }

        [Fact]
        public void EcbCiphersRoundTrip()
        {
            string aes = AES.EncryptECB("secret text", "key");
            string des = DES.EncryptECB("secret text", "8bytekey");

            Assert.NotEqual("secret text", aes);
            Assert.Equal("secret text", AES.DecryptECB(aes, "key"));
            Assert.Equal("secret text", DES.DecryptECB(des, "8bytekey"));
            // Decrypting with the wrong key must not give back the plaintext.
            Assert.NotEqual("secret text", DES.DecryptECB(des, "otherkey"));
        }
    }
}
