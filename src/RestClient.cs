/*
 * Sends HTTP requests to the URL held in endPoint and hands back the reply as a string.
 * makeRequestPost and makeRequestDate send a URL-encoded form body with POST and keep only the
 * first line of the reply. makeRequest sends no body, uses the httpMethod property and reads the
 * whole reply. Callers set endPoint before each call. Failures inside the try blocks come back as
 * ordinary strings instead of exceptions, so a caller sees server text and error text the same
 * way.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
namespace PelreTo
{
    internal class RestClient
    {
        /// <summary>
        /// Target URL. It starts empty, so it must be set to an absolute URL before any request
        /// method is called.
        /// </summary>
        public string endPoint { get; set; }
        /// <summary>
        /// Read only by makeRequest. The enum name is sent as the method text, so httpVerb.POST
        /// becomes "POST". The default is GET.
        /// </summary>
        public httpVerb httpMethod { get; set; }
        public RestClient()
        {
            endPoint = String.Empty;
            httpMethod = httpVerb.GET;
        }

        /// <summary>
        /// Posts profit and symbol as a form and returns the first reply line or an error message.
        /// httpMethod is ignored because the method is fixed to POST.
        /// </summary>
        public string makeRequestPost(string profit, string symbol)
        {
            String strResponseValue = String.Empty;
            try
            {
                //Create the web request  
                HttpWebRequest request = WebRequest.Create(endPoint) as HttpWebRequest;

                //Set type to POST
                request.Method = "POST";

                request.Accept = "application / json; q = 1.0, */*; q=0.1";

                
                // UrlEncode stops '&' or '=' inside a value from splitting the form, and it
                // encodes a space as '+'. For example, profit "12.5" and symbol "EUR USD" give
                // "profit=12.5&symbol=EUR+USD". Its output is pure ASCII, so the ASCII encoding
                // below loses nothing.
                var body = "profit=" + WebUtility.UrlEncode(profit);
                    body += "&symbol=" + WebUtility.UrlEncode(symbol);

                // Create a byte array of the data we want to send
                byte[] byteData = Encoding.ASCII.GetBytes(body);

                // Set the content type of the data being posted
                request.ContentType = "application/x-www-form-urlencoded";

                // Set the content length of the string being posted
                request.ContentLength = byteData.Length;

                // ContentLength must be set before the request stream is opened. Disposing the
                // stream finishes the body before GetResponse is called.
                using (Stream postStream = request.GetRequestStream())
                {
                    postStream.Write(byteData, 0, byteData.Length);
                }


                // HttpWebRequest throws WebException for 4xx and 5xx statuses, so those replies
                // end in the catch and the caller receives the exception message.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                StreamReader reader = new StreamReader(response.GetResponseStream());
                // ReadLine returns null on an empty body, and that null is turned into an empty
                // string.
                strResponseValue = reader.ReadLine() ?? String.Empty;
                response.Close();
            }
            catch (Exception ex)
            {
                // Messages from the three listed exception types become the result. Any other
                // exception, such as a bad endPoint URL, becomes the fixed text "Internal server
                // error".
                if (ex is InvalidOperationException)
                {
                    return ex.Message;
                }
                if (ex is ProtocolViolationException)
                    return ex.Message;
                if (ex is WebException)
                    return ex.Message;
                return "Internal server error";
            }

            return strResponseValue;
        }
        
        /// <summary>
        /// Same flow as makeRequestPost, but the body holds only the symbol field.
        /// </summary>
        public string makeRequestDate(string symbol)
        {
            String strResponseValue = String.Empty;
            try
            {
                //Create the web request  
                HttpWebRequest request = WebRequest.Create(endPoint) as HttpWebRequest;

                //Set type to POST
                request.Method = "POST";

                request.Accept = "application / json; q = 1.0, */*; q=0.1";


                var body = "symbol=" + WebUtility.UrlEncode(symbol);

                // Create a byte array of the data we want to send
                byte[] byteData = Encoding.ASCII.GetBytes(body);

                // Set the content type of the data being posted
                request.ContentType = "application/x-www-form-urlencoded";

                // Set the content length of the string being posted
                request.ContentLength = byteData.Length;

                using (Stream postStream = request.GetRequestStream())
                {
                    postStream.Write(byteData, 0, byteData.Length);
                }


                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                StreamReader reader = new StreamReader(response.GetResponseStream());
                strResponseValue = reader.ReadLine() ?? String.Empty;
                response.Close();
            }
            catch (Exception ex)
            {
                if (ex is InvalidOperationException)
                {
                    return ex.Message;
                }
                if (ex is ProtocolViolationException)
                    return ex.Message;
                if (ex is WebException)
                    return ex.Message;
                return "Internal server error";
            }

            return strResponseValue;
        }

        /// <summary>
        /// Sends a request with httpMethod and no body, and returns the entire reply body.
        /// </summary>
        public string makeRequest()
        {
            string strResponseValue = string.Empty;

            //Create the web request  
            HttpWebRequest request = WebRequest.Create(endPoint) as HttpWebRequest;

            request.Method = httpMethod.ToString();

            // WebRequest.Create runs before this try, so an invalid endPoint throws to the caller
            // instead of becoming a message.
            try
            {
                //Make the request  
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    // Error statuses already throw, so this branch only sees other non-200 codes.
                    // For example, 204 returns "Error from server".
                    if (response.StatusCode != HttpStatusCode.OK)
                        return "Error from server";

                    using (Stream stream = response.GetResponseStream())
                    {
                        // If there is no response stream, the result stays empty.
                        if (stream != null)
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                strResponseValue = reader.ReadToEnd();
                            }
                    }
                }
            }
            catch (Exception e)
            {
                // Maps exceptions to strings in the same way as the two POST methods.
                if (e is InvalidOperationException)
                {
                    return e.Message;
                }
                if (e is ProtocolViolationException)
                    return e.Message;
                if (e is WebException)
                    return e.Message;
                return "Internal server error";
            }

            return strResponseValue;
        }
    }
}
