/*
 * Sends HTTP POST requests for order encryption and decryption, either to a relay service or
 * straight to the platform gateway, and checks whether a string has the shape of an encrypted
 * value. Relay calls attach a pati token from PDD.Get_patiForWait and PDD.PageCode as headers, so
 * the native SDK must be loadable and PageCode set before these calls. The relay base is the
 * built-in default unless the caller passes a non-blank override, which is joined to the endpoint
 * path by plain concatenation. Form-encoded calls build their body from a dictionary in
 * enumeration order, URL-encoding values but not keys.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;

namespace Torvoza.Kingshop.Api.PDDSafe
{
    public class ApiEncryptClient
    {

        /// <summary>
        /// Gateway address, used directly by DoPostByGwApi and sent as the url field inside the
        /// relay form in DoPostByGetResponseString.
        /// </summary>
        private readonly string APIURL = "http://gw-api.pinduoduo.com/api/router";

        /// <summary>
        /// Default relay base. The endpoint path is appended with no separator, so an override
        /// ending in "/" before a path starting with "/" gives a double slash.
        /// </summary>
        private readonly string PDDCloudServiceUrl = "https://pdd-cloud.example";

        /// <summary>
        /// Posts data as UTF-8 JSON to base + apiName and returns the reply decoded as UTF-8. The
        /// verify token header is added only when strDecryptAuthString is non-blank, and any
        /// failure, including a timeout, reaches the caller.
        /// </summary>
        public string DoPostByPDDCloudService(string data, string apiName, string newPDDServiceUrl,string strDecryptAuthString)
        {
            try
            {
                using (WebClientEx webclient = new WebClientEx())
                {
                    webclient.Headers.Add("Content-Type", "application/json");
                    if (!string.IsNullOrWhiteSpace(strDecryptAuthString))
                    {
                        // 添加额外的参数，API需要校验的参数
                        webclient.Headers.Add("X-PDD-VerifyAuthToken", strDecryptAuthString);
                    }
                    // Can block: when the SDK has no token ready, this polls for up to 30 seconds
                    // before the request is sent, and the header value may still be blank.
                    string strPati = PDD.Get_patiForWait();
                    webclient.Headers.Add("X-PDD-Pati", strPati);
                    webclient.Headers.Add("X-PDD-PageCode", PDD.PageCode);
                    byte[] btArray = System.Text.Encoding.UTF8.GetBytes(data);
                    // WebClientEx applies this to both the request timeout and the read/write
                    // timeout, in milliseconds.
                    webclient.Timeout = 5 * 1000;
                    byte[] responseArray = webclient.UploadData((string.IsNullOrWhiteSpace(newPDDServiceUrl) ? PDDCloudServiceUrl : newPDDServiceUrl) + apiName, "POST", btArray);
                    return System.Text.Encoding.UTF8.GetString(responseArray);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// 校验是否是加密字符
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static Boolean isEncryptData(string data)
        {
            // Null is never treated as an encrypted value.
            if (data == null)
            {
                return false;
            }
            //前后的上下文
            var context_flag1 = '#';
            var context_flag2 = '$';
            var context_flag3 = '~';
            // Matches whole 4-character groups from the standard Base64 alphabet, optionally
            // ending in one or two '=' padding characters.
            var regString = @"^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?$";
            // Strings under 44 characters are rejected before any splitting.
            if (data.Length < 44)
            {//最短的一种上下文加密串
                return false;
            }
            // The first character acts as the delimiter and must also close the string, as in
            // "#...#".
            if (data[0] != data[data.Length - 1])
            {//前后标识是不一样的
                return false;
            }
            var sp = new Char[] { data[0] };
            // Empty pieces are dropped, so doubled delimiters add no entries. The last piece must
            // parse as a long, or the result is false.
            var result = data.Split(sp, StringSplitOptions.RemoveEmptyEntries);
            long timeStamp = 0;
            if (result == null || result.Length < 2 || !long.TryParse(result[result.Length - 1], out timeStamp))
            {
                return false;
            }
            // For '#' or '$', a delimiter in the second-to-last position selects the three-piece
            // form. "#P#C#1##" splits to P, C and 1, and both P and C must match the pattern, with
            // C at least 44 long. Otherwise only the "#C#1#" form is accepted, with C matching the
            // pattern and at least 44 long.
            if (sp[0] == context_flag1 || sp[0] == context_flag2)
            {
                //可能携带前置参数、可能携带后置参数、可能携带前置和后置参数
                if (data[0] == data[data.Length - 2])
                {//携带了前置参数和后置参数
                    if (result.Length != 3)
                    {
                        return false;
                    }
                    else
                    {
                        //如果第二个串不符合正则直接返回false
                        return Regex.IsMatch(result[0], regString) && Regex.IsMatch(result[1], regString) && result[1].Length >= 44;
                    }
                }
                else
                {//携带了后置串，前置串可能不满足正则
                    if (result.Length != 2)
                    {
                        return false;
                    }
                    else
                    {
                        //如果第二个串不符合正则直接返回false
                        return Regex.IsMatch(result[0], regString) && result[0].Length >= 44;
                    }
                }
            }
            else if (sp[0] == context_flag3)
            {//携带后置时间戳和前置时间戳
                // For '~' the same two forms apply, but in the three-piece form the 44-character
                // minimum is checked on the first piece, not the second.
                if (data[0] == data[data.Length - 2])
                {//携带了前置参数和后置参数
                    if (result.Length != 3)
                    {
                        return false;
                    }
                    else
                    {
                        //如果第二个串不符合正则直接返回false
                        return Regex.IsMatch(result[0], regString) && Regex.IsMatch(result[1], regString) && result[0].Length >= 44;
                    }
                }
                else
                {//携带了后置串，前置串可能不满足正则
                    if (result.Length != 2)
                    {
                        return false;
                    }
                    else
                    {
                        //如果第二个串不符合正则直接返回false
                        return Regex.IsMatch(result[0], regString) && result[0].Length >= 44;
                    }
                }
            }
            // Any other delimiter character gives false.
            return false;
        }
        /// <summary>
        /// 获取pdd加解密的请求结果
        /// </summary>
        /// <param name="data">请求参数</param>
        /// <returns></returns>
        public string DoPostByGetResponseString(IDictionary<string, string> data, string newPDDServiceUrl, Encoding encoding = null)
        {
            // encoding decodes only the reply; the outgoing body is always UTF-8.
            if (encoding == null)
                encoding = Encoding.UTF8;

            System.Text.StringBuilder query = new System.Text.StringBuilder();
            if (data != null && data.Count > 0)
            {
                foreach (KeyValuePair<string, string> kv in data)
                {
                    // Example: {a:"1 2", b:"x"} becomes "a=1+2&b=x&", and the next step drops the
                    // final '&'. Keys are written as given.
                    query.AppendFormat("{0}={1}&", kv.Key, System.Web.HttpUtility.UrlEncode(kv.Value));
                }
                // Runs only when at least one pair was added, so an empty or null dictionary
                // leaves the query empty.
                query.Length--;
            }
            // The whole query is URL-encoded again as the data field, so the relay receives the
            // gateway address, the method and the original body as form fields next to a fixed
            // accessToken.
            var param = string.Format("accessToken=Torvoza&url={0}&method=POST&data={1}", System.Web.HttpUtility.UrlEncode(APIURL), System.Web.HttpUtility.UrlEncode(query.ToString()));
            using (System.Net.WebClient webclient = new System.Net.WebClient())
            {
                webclient.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                // 使用止付立即生成最新的pati
                string strPati = PDD.Get_patiForWait();

                // 通过HTTP Header传递鉴权参数，pati鉴权令牌
                webclient.Headers.Add("X-PDD-Pati", strPati);
                webclient.Headers.Add("X-PDD-PageCode", PDD.PageCode);
                // ServicePointManager is process-wide, so this callback governs certificate checks
                // for every later HTTPS request in the process, accepting only certificates with
                // no policy errors.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = RemoteCertificateValidate;
                var btArray = Encoding.UTF8.GetBytes(param);
                // The relay base is chosen as in DoPostByPDDCloudService, but no explicit timeout
                // is set here, so WebClient defaults apply.
                var responseArray = webclient.UploadData((string.IsNullOrWhiteSpace(newPDDServiceUrl) ? PDDCloudServiceUrl : newPDDServiceUrl) + "/api/kingshop/GetResponseString", "POST", btArray);
                return encoding.GetString(responseArray);
            }
        }

        /// <summary>
        /// 加解密原站
        /// </summary>
        /// <param name="data"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public string DoPostByGwApi(IDictionary<string, string> data, Encoding encoding = null)
        {
            if (encoding == null)
                encoding = Encoding.UTF8;

            System.Text.StringBuilder query = new System.Text.StringBuilder();
            if (data != null && data.Count > 0)
            {
                foreach (KeyValuePair<string, string> kv in data)
                {
                    query.AppendFormat("{0}={1}&", kv.Key, System.Web.HttpUtility.UrlEncode(kv.Value));
                }
                query.Length--;
            }
            var param = query.ToString();
            // Up to three attempts, with retryCount going 3→2, 2→1, 1→0. A 3-second pause follows
            // each of the first two failures, and the third failure is rethrown from the catch.
            var retryCount = 3;
            var result = string.Empty;
            while (retryCount > 0)
            {
                retryCount--;
                try
                {
                    using (System.Net.WebClient webclient = new System.Net.WebClient())
                    {
                        webclient.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                        // ASCII is enough for the URL-encoded values. Keys are not encoded, so
                        // they are expected to be plain ASCII.
                        byte[] btArray = System.Text.Encoding.ASCII.GetBytes(param);
                        System.Net.ServicePointManager.ServerCertificateValidationCallback = RemoteCertificateValidate;
                        byte[] responseArray = webclient.UploadData(APIURL, "POST", btArray);
                        result = encoding.GetString(responseArray);
                        return result;
                    }
                }
                catch
                {
                    if (retryCount <= 0)
                        throw;
                    var time = new TimeSpan(0, 0, 3);
                    System.Threading.Thread.Sleep(time);
                }
            }
            return result;

        }

        /// <summary>
        /// Accepts a server certificate only when no SSL policy error was reported (name mismatch,
        /// chain error or missing certificate).
        /// </summary>
        public static bool RemoteCertificateValidate(object sender,
               System.Security.Cryptography.X509Certificates.X509Certificate certificate,
               System.Security.Cryptography.X509Certificates.X509Chain chain,
               System.Net.Security.SslPolicyErrors errors)
        {
            return errors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// A WebClient with a per-request timeout in milliseconds; 0 or less keeps the framework
        /// defaults.
        /// </summary>
        class WebClientEx : WebClient
        {
            public int Timeout = 0;

            protected override WebRequest GetWebRequest(Uri address)
            {
                // The cast assumes an http or https address; any other scheme gives a request that
                // is not an HttpWebRequest, and the cast throws.
                HttpWebRequest webRequest = (HttpWebRequest)base.GetWebRequest(address);
                if (this.Timeout > 0)
                {
                    webRequest.Timeout = this.Timeout;
                    webRequest.ReadWriteTimeout = this.Timeout;
                }
                return webRequest;
            }
        }

    }

}
