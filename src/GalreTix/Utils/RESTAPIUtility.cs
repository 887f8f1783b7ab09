/*
 * Sends one HTTP request through HttpWebRequest, with optional headers and a UTF-8 body, and packs
 * the outcome into an APIResponse: the status code, the body and lower-cased headers of a 200
 * reply, and a text log of each step. Exceptions at each stage are caught and written to that log
 * instead of being thrown. The log is stored in a finally block, so the caller gets it on every
 * path. ParseResponse turns a CSV body into an IFieldFormatter. FormatConfigUri replaces date
 * placeholders in a URI with local dates computed by GetConfig.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using GalreTix.Utils.Formatters;

namespace GalreTix.Utils
{
    public class RESTAPIUtility
    {

        public static APIResponse InvokeRestMethod(string uri, IDictionary<string,string> headersList, string payload = "", string methodType = RESTConstants.HTTP_GET)
        {
            APIResponse result = new APIResponse(uri);
            StringBuilder events = new StringBuilder(1024);
            
            try
            {
                HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;
                request.Method = methodType;

                request.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(RESTAPIUtility.ValidateCertificate);

                events.AppendLine("Web request created for " + uri + " with method : " + methodType);

                // If adding one header throws, the loop stops there and later headers are not
                // sent, but the request still goes ahead.
                try
                {
                    if (headersList != null && headersList.Count > 0)
                    {
                        foreach (var pair in headersList)
                        {
                            request.Headers.Add(pair.Key, pair.Value);
                        }

                        events.AppendLine(headersList.Count + " headers added to the request successfully");
                    }
                }
                catch (Exception ex)
                {
                    events.AppendFormat("Exception formatting headers! {0}", ex);
                    events.AppendLine();
                }

                try
                {
                    // A failure while getting or writing the request stream is only logged, and
                    // GetResponse is still called afterward.
                    if (!string.IsNullOrEmpty(payload))
                    {
                        var stuffStream = request.GetRequestStream();
                        var stuff = System.Text.Encoding.UTF8.GetBytes(payload);
                        stuffStream.Write(stuff, 0, stuff.Length);
                        events.AppendLine("The payload has been successfully appended to the request!");
                    }
                    else
                    {
                        events.AppendLine("The request is initiated without a payload!");
                    }
                }
                catch (Exception ex)
                {
                    events.AppendFormat("Exception formatting payload! : {0}", ex);
                    events.AppendLine();
                }
                

                // GetResponse throws WebException for error statuses such as 404 or 500, so those
                // reach the outer catch with ResponseCode left at 0 and Response null.
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;

                result.ResponseCode = (int)response.StatusCode;

                try
                {
                    // Only an exact 200 has its body and headers read; other statuses that
                    // GetResponse did not throw for, such as 201 or 204, are only logged.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (Stream responseStream = response.GetResponseStream())
                        using (StreamReader streamReader = new StreamReader(responseStream))
                        {
                            result.Response = streamReader.ReadToEnd();
                        }
                        // ContentLength is -1 when the server sends no Content-Length header, and
                        // the log then shows -1 bytes.
                        events.AppendLine(string.Format("Response recieved from server successfully with {0} bytes", response.ContentLength));
                        foreach(string item in response.Headers.AllKeys)
                        {
                            // Keys are lower-cased because the Hashtable compares them
                            // case-sensitively, so callers can look them up in lower case.
                            result.ResponseHeaders.Add(item.ToLower(), response.Headers[item]);
                        }
                    }
                    else
                    {
                        events.AppendLine(string.Format("Response could not be read by the server because the server returned : {0}", result.ResponseCode));
                    }
                }
                catch (Exception ex)
                {
                    events.AppendLine(string.Format("Exception reading the response object : {0}", ex));
                }
            }
            catch (Exception ex)
            {
                events.AppendFormat("Exception in executing the request : {0}", ex.ToString());
            }
            finally
            {
                result.Events = events.ToString();
            }

            return result;
        }

        //parse the string response
        public static IFieldFormatter ParseResponse(string responseObj, string formatType)
        {
            // Only the exact format value "csv" yields a formatter; a null or empty body and every
            // other format type give null.
            IFieldFormatter result = null;

            if(string.IsNullOrEmpty(responseObj) == true)
            {
                return result;
            }

            switch (formatType)
            {
                case RESTConstants.FORMAT_TYPE_CSV:
                    result = CSVFormatter.ParseCSV(responseObj);

                    break;
                case RESTConstants.FORMAT_TYPE_HTML:

                    break;
                case RESTConstants.FORMAT_TYPE_JSON:

                    break;
                default:

                    break;
            }

            return result;
        }

        /// <summary>
        /// Replaces each $today, $yday and $tomo in the URI with today's, yesterday's or tomorrow's
        /// local date as yyyy-MM-dd, so ?from=$yday&amp;to=$today receives yesterday's and today's
        /// dates; $tenant is left as it is, and a null uri throws.
        /// </summary>
        public static string FormatConfigUri(string uri)
        {
            string[] configParams = new string[]
            {
                RESTConstants.ENVIRONMENT_DATE,
                RESTConstants.ENVIRONMENT_PREVDAY,
                RESTConstants.ENVIRONMENT_TOMORROW
            };

            foreach (string param in configParams)
            {
                uri = uri.Replace(param, RESTAPIUtility.GetConfig(param));
            }

            return uri;
        }

        /// <summary>
        /// Any name other than the three date placeholders, including null or empty, is returned
        /// unchanged.
        /// </summary>
        private static string GetConfig(string configurationParam)
        {
            var result = configurationParam;

            if (string.IsNullOrEmpty(configurationParam))
            {
                return result;
            }

            DateTime tempDate;

            switch (configurationParam)
            {
                case RESTConstants.ENVIRONMENT_DATE:
                    tempDate = DateTime.Now;
                    result = FormatAPIDate(tempDate);
                    break;
                case RESTConstants.ENVIRONMENT_PREVDAY:
                    tempDate = DateTime.Now;
                    tempDate = tempDate.AddDays(-1);
                    result = FormatAPIDate(tempDate);
                    break;
                case RESTConstants.ENVIRONMENT_TOMORROW:
                    tempDate = DateTime.Now;
                    tempDate = tempDate.AddDays(1);
                    result = FormatAPIDate(tempDate);
                    break;
                default:
                    break;
            }

            return result;
        }

        private static string FormatAPIDate(DateTime date)
        {
            return date.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Accepts a server certificate only when the platform's own checks report no SSL policy
        /// errors.
        /// </summary>
        private static bool ValidateCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
    }

    /// <summary>
    /// The setters are internal, so only this assembly fills the object; ResponseHeaders starts as
    /// an empty table and ResponseCode stays 0 until a response arrives.
    /// </summary>
    public class APIResponse
    {
        public string Uri { get; internal set; }
        public string Events { get; internal set; }
        public string Response { get; internal set; }
        public int ResponseCode { get; internal set; }
        public System.Collections.Hashtable ResponseHeaders { get; internal set; }
        public APIResponse(string uri)
        {
            this.Uri = uri;
            this.ResponseHeaders = new System.Collections.Hashtable();
        }
    }

    class RESTConstants
    {
        public const string HTTP_GET = "GET";
        public const string HTTP_POST = "POST";
        /// <summary>
        /// A string.Format pattern for a bearer Authorization value; {0} receives the token.
        /// </summary>
        public const string AUTHTOKEN_HEADER_FORMAT = "Bearer {0}";

        public const string FORMAT_TYPE_CSV = "csv";
        public const string FORMAT_TYPE_JSON = "json";
        public const string FORMAT_TYPE_HTML = "html";

        public const string ENVIRONMENT_DATE = "$today";
        public const string ENVIRONMENT_PREVDAY = "$yday";
        public const string ENVIRONMENT_TOMORROW = "$tomo";
        public const string ENVIRONMENT_TENANT = "$tenant";

        public const int RESPONSE_CODE_OK = 200;
    }
}
