/*
 * Offers three static entry points that take pointers to caller-owned UTF-16 string buffers, call
 * a remote service through RestClient, and write a short reply back into one buffer. Each entry
 * that reaches the service reads the login and Base64-encodes it into a token query parameter. It
 * then trims the reply to 500 characters and pulls out one value with GetResponse or GetDate
 * before writing that value. AuthorizeDll first checks a status page and returns "1" early when
 * any of its flag arguments is set. Both base URLs are read once from application settings, with
 * fixed defaults.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Configuration;

namespace PelreTo
{
    public struct Message
    {
        public String Guid { get; set; }
        public String Token { get; set; }
    }
    /// <summary>
    /// Wraps a pointer to a zero-terminated UTF-16 buffer. Reads and writes go straight to that
    /// memory, which the caller owns.
    /// </summary>
    public class MqlString
    {
        private readonly IntPtr _pointer;
        public MqlString(IntPtr pointer)
        {
            _pointer = pointer;
        }

        /// <summary>
        /// Steps through the buffer two bytes at a time until the byte at an even offset is zero.
        /// For example, bytes 41 00 42 00 00 00 stop at offset 4, so length is 4 and the result is
        /// "AB".
        /// </summary>
        public string Get()
        {
            int length;
            int i = 0;
            while (true)
            {
                if (Marshal.ReadByte(_pointer, i) == 0)
                {
                    length = i;
                    break;
                }
                i += 2;
            }

            byte[] buffer = new byte[length];
            for (int j = 0; j < length; j++)
                buffer[j] = Marshal.ReadByte(_pointer, j);

            // Encoding.Unicode is UTF-16 little-endian, which matches the byte order read above.
            return Encoding.Unicode.GetString(buffer);
        }

        /// <summary>
        /// The caller's buffer must have room for the encoded bytes plus one terminator byte,
        /// because nothing here checks the size.
        /// </summary>
        public void Set(string value)
        {
            byte[] buffer = Encoding.Unicode.GetBytes(value);
            for (int i = 0; i < buffer.Length; i++)
                Marshal.WriteByte(_pointer, i, buffer[i]);

            // A single zero byte is written at an even offset, which is where Get stops. For
            // example, "1" is written as 31 00 followed by 00 at offset 2.
            Marshal.WriteByte(_pointer, buffer.Length, 0);
        }
    }
    public class SyncBridge
    {
        /// <summary>
        /// Static readonly, so a change to the setting is seen only on the next process start.
        /// </summary>
        private static readonly string statusUrl = ConfigurationManager.AppSettings["statusUrl"] ?? "https://status.example";
        private static readonly string serviceUrl = ConfigurationManager.AppSettings["serviceUrl"] ?? "https://service.example";

        /// <summary>
        /// AuthorizeDll writes its result into the pointer2 buffer and sets qm to false on every
        /// path that returns normally. The flags two, plus and Two are checked before any request,
        /// IS is checked after the status check, and four is checked after the authentication call.
        /// </summary>
        [Obfuscation(Feature = "DllExport")]
        public static void AuthorizeDll(IntPtr pointer, IntPtr pointer2, Boolean two, Boolean plus, Boolean Two, Boolean IS, Boolean four, ref Boolean qm)
        {

            var login = new MqlString(pointer);
            var eResponse = new MqlString(pointer2);


            var logn = login.Get();

            if (two)
            {
                qm = false;
                eResponse.Set("1");
                return;
            }

            if (plus)
            {
                qm = false;
                eResponse.Set("1");
                return;
            }

            if (Two)
            {
                qm = false;
                eResponse.Set("1");
                return;
            }

            RestClient rClient = new RestClient();
            // Only the exact reply "blocked" stops the flow. Any other text, including an error
            // message from makeRequest, lets the flow continue.
            rClient.endPoint = statusUrl + "/checksystemstatus.html";
            qm = false;
            var check_system = rClient.makeRequest();

            if (check_system == "blocked")
            {
                qm = false;
                // MessageBox.Show is modal, so the calling thread waits until the user closes the
                // box. Only then is "500" written.
                MessageBox.Show("Произошла ошибка в работе системы. Свяжитесь с разработчиком.");
                eResponse.Set("500");
                return;
            }


            if (IS)
            {
                qm = false;
                eResponse.Set("1");
                return;
            }
            // The token is the UTF-8 login in Base64, with "==" added in the URL. For example,
            // login "12345" gives "MTIzNDU=", so the query reads token=MTIzNDU===.
            var token = Base64Encode(logn);

            rClient.endPoint = serviceUrl + "/api/authentication?token=" + token + "==";

            var strResponse = rClient.makeRequest();
            // The cap means GetResponse searches only the first 500 characters.
            if (strResponse.Length > 500)
                strResponse = strResponse.Substring(0, 500);

            strResponse = GetResponse(strResponse);

            // four is tested after the request, so the authentication call is still made even
            // though its result is replaced by "1".
            if (four)
            {
                qm = false;
                eResponse.Set("1");
                return;
            }

            qm = false;
            eResponse.Set(strResponse);
        }

        /// <summary>
        /// Posts the symbol with the login token and writes the extracted lastSync value, or
        /// "Unknown error", into the pointer3 buffer.
        /// </summary>
        [Obfuscation(Feature = "DllExport")]
        public static void DateOfLastSynchronizeDll(IntPtr pointer, IntPtr pointer2, IntPtr pointer3)
        {

            var login = new MqlString(pointer);
            var symbol = new MqlString(pointer2);
            var lastDate = new MqlString(pointer3);

            var logn = login.Get();
            var sym = symbol.Get();

            RestClient rClient = new RestClient();

            var token = Base64Encode(logn);

            rClient.endPoint = serviceUrl + "/api/sync/last-sync?token=" + token + "==";
            var strResponse = rClient.makeRequestDate(sym);

            if (strResponse.Length > 500)
                strResponse = strResponse.Substring(0, 500);

            strResponse = GetDate(strResponse);

            lastDate.Set(strResponse);
        }

        /// <summary>
        /// Posts profit and symbol with the login token and writes the extracted result code into
        /// the pointer4 buffer.
        /// </summary>
        [Obfuscation(Feature = "DllExport")]
        public static void SynchronizeDll(IntPtr pointer, IntPtr pointer2, IntPtr pointer3, IntPtr pointer4)
        {

            var login = new MqlString(pointer);
            var profit = new MqlString(pointer2);
            var symbol = new MqlString(pointer3);
            var eResponse = new MqlString(pointer4);

            var logn = login.Get();
            var prof = profit.Get();
            var sym = symbol.Get();

            RestClient rClient = new RestClient();

            var token = Base64Encode(logn);

            rClient.endPoint = serviceUrl + "/api/sync/do?token=" + token + "==";
            rClient.httpMethod = httpVerb.POST;
            var strResponse = rClient.makeRequestPost(prof, sym);
            if (strResponse.Length > 500)
                strResponse = strResponse.Substring(0, 500);

            strResponse = GetResponse(strResponse);

            eResponse.Set(strResponse);
        }


        /// <summary>
        /// Encodes the text as UTF-8 bytes and then as Base64. An empty login gives an empty
        /// string.
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// When "resultCode" is present, 13 characters cover that key plus the three characters of
        /// `":"`. For example, {"resultCode":"OK"} gives "OK". Otherwise the result is the text
        /// inside the first pair of parentheses, so "The remote server returned an error: (401)
        /// Unauthorized." gives "401".
        /// </summary>
        public static string GetResponse(string str)
        {
            var index = str.IndexOf("resultCode", StringComparison.CurrentCulture);
            if (index == -1)
            {
                index = str.IndexOf("(", StringComparison.CurrentCulture);
                if (index == -1)
                    return "Unknown error";
                var tempStr = str.Substring(index + 1);
                var end = tempStr.IndexOf(")", StringComparison.CurrentCulture);
                if (end == -1)
                    return "Unknown error";
                tempStr = tempStr.Substring(0, end);
                return tempStr;
            }
            else
            {
                var tempStr = str.Substring(index + 13);
                var end = tempStr.IndexOf("\"", StringComparison.CurrentCulture);
                if (end == -1)
                    return "Unknown error";
                tempStr = tempStr.Substring(0, end);
                return tempStr;
            }
        }

        /// <summary>
        /// Works like GetResponse, but skips 11 characters, which is the length of "lastSync" plus
        /// `":"`. For example, {"lastSync":"abc"} gives "abc".
        /// </summary>
        public static string GetDate(string str)
        {
            var index = str.IndexOf("lastSync", StringComparison.CurrentCulture);
            if (index == -1)
            {
                index = str.IndexOf("(", StringComparison.CurrentCulture);
                if (index == -1)
                    return "Unknown error";
                var tempStr = str.Substring(index + 1);
                var end = tempStr.IndexOf(")", StringComparison.CurrentCulture);
                if (end == -1)
                    return "Unknown error";
                tempStr = tempStr.Substring(0, end);
                return tempStr;
            }
            else
            {
                var tempStr = str.Substring(index + 11);
                var end = tempStr.IndexOf("\"", StringComparison.CurrentCulture);
                if (end == -1)
                    return "Unknown error";
                tempStr = tempStr.Substring(0, end);
                return tempStr;
            }
        }
    }
}
