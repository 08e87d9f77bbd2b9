/*
 * Wraps the relay's crypt endpoints for order records. EncryptValue, DecryptValue,
 * DecryptValueMask and CalculateStringIndex serialize AccessToken plus orderIds, post through
 * ApiEncryptClient.DoPostByPDDCloudService and read the reply as CryptResponse. They throw the
 * reply's msg when code is non-blank and not "0", and otherwise return a list that is never null.
 * DecryptValueBySLB returns the decrypt reply unchecked, and DecryptValue also writes request and
 * reply details into shared log entries held in SingleInstanceVariable. GetSign builds an
 * uppercase MD5 signature from a parameter dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.Web;
using System.Web.Security;
using System.Runtime.Remoting;
using Torvoza.Kingshop.Commons;

namespace Torvoza.Kingshop.Api.PDDSafe
{
    public class OrderDecrypt
    {
        string _appKey = "YOUR_APP_KEY";

        string _appSecret = "YOUR_APP_SECRET";

        /// <summary>
        /// 请求调用客户端
        /// </summary>
        private ApiEncryptClient _apiClientEncrypt = new ApiEncryptClient();

        #region 接口加解密

        /// <summary>
        /// A non-blank code other than "0" counts as failure, and msg becomes the exception text.
        /// Errors propagate to the caller.
        /// </summary>
        public List<orderSensitiveInfo> EncryptValue(List<orderSensitiveInfo> orderIds, string sessionKey, string newApiUrl = "")
        {
            try
            {
                // AccessToken and orderIds become the JSON keys exactly as written.
                string para = JsonConvert.SerializeObject(new
                {
                    AccessToken = sessionKey,
                    orderIds = orderIds
                });
                string jsonResult = _apiClientEncrypt.DoPostByPDDCloudService(para, "/api/kingshop/EncryptValue", newApiUrl, string.Empty);
                // An empty or "null" reply deserializes to null, so the code check below then
                // fails with a NullReferenceException instead of the message exception.
                var result = JsonConvert.DeserializeObject<CryptResponse>(jsonResult);
                if (!string.IsNullOrWhiteSpace(result.code) && result.code.Trim() != "0")
                {
                    throw new Exception(result.msg);
                }
                // Callers always receive a list, which is empty when the reply carries none.
                if (result.orderSensitiveInfo == null)
                    result.orderSensitiveInfo = new List<orderSensitiveInfo>();
                return result.orderSensitiveInfo;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Decrypts records like EncryptValue. It also updates every entry whose guid matches guid
        /// inside the log whose ID equals SingleInstanceVariable.ApiGuID, and logs nothing when
        /// that log is absent.
        /// </summary>
        public List<orderSensitiveInfo> DecryptValue(List<orderSensitiveInfo> orderIds, string sessionKey, Guid guid, string newApiUrl = "")
        {
            try
            {
                var request = new
                {
                    AccessToken = sessionKey,
                    orderIds = orderIds
                };
                string json = JsonConvert.SerializeObject(request);
                string jsonResult = _apiClientEncrypt.DoPostByPDDCloudService(json, "/api/kingshop/DecryptValue", newApiUrl, string.Empty);
                //记录API到本地
                var logInfo = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                // The reply is recorded before it is parsed, with IsSuccess false. A reply that
                // fails parsing or the code check therefore stays logged as a failure, with its
                // raw text and request.
                if (logInfo != null && logInfo.Parameter != null)
                {
                    logInfo.Parameter.ForEach(s =>
                    {
                        if (s.guid == guid)
                        {
                            s.Result = jsonResult;
                            s.IsSuccess = false;
                            s.RequestParam = json;
                            s.RequestDateTime = DateTime.Now;
                            s.ThirdApiName = "/api/kingshop/DecryptValue";
                        }
                    });
                }
                var result = JsonConvert.DeserializeObject<CryptResponse>(jsonResult);
                if (!string.IsNullOrWhiteSpace(result.code) && result.code.Trim() != "0")
                {
                    throw new Exception(result.msg);
                }
                // The same entries are marked successful only after the code check passes.
                if (logInfo != null && logInfo.Parameter != null)
                {
                    logInfo.Parameter.ForEach(s =>
                    {
                        if (s.guid == guid)
                        {
                            s.IsSuccess = true;
                        }
                    });
                }

                if (result.orderSensitiveInfo == null)
                    result.orderSensitiveInfo = new List<orderSensitiveInfo>();
                return result.orderSensitiveInfo;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 单条脱敏解密
        /// </summary>
        /// <param name="orderIds"></param>
        /// <param name="sessionKey"></param>
        /// <param name="newApiUrl"></param>
        /// <returns></returns>
        public List<orderSensitiveInfo> DecryptValueMask(List<orderSensitiveInfo> orderIds, string sessionKey, string newApiUrl = "")
        {
            try
            {
                string para = JsonConvert.SerializeObject(new
                {
                    AccessToken = sessionKey,
                    orderIds = orderIds
                });

                // Same body shape, sent to the batch masking endpoint.
                string jsonResult = _apiClientEncrypt.DoPostByPDDCloudService(para, "/api/kingshop/DMaskBatch", newApiUrl, string.Empty);
                var result = JsonConvert.DeserializeObject<CryptResponse>(jsonResult);
                if (!string.IsNullOrWhiteSpace(result.code) && result.code.Trim() != "0")
                {
                    throw new Exception(result.msg);
                }
                if (result.orderSensitiveInfo == null)
                    result.orderSensitiveInfo = new List<orderSensitiveInfo>();
                return result.orderSensitiveInfo;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 订单解密
        /// </summary>
        /// <param name="request"></param>
        /// <param name="apiName"></param>
        /// <param name="newApiUrl"></param>
        /// <returns></returns>
        public PDDOuterSystemDeCryptResponse DecryptValueBySLB(PDDOuterSystemDeCryptRequest.PddOrderDecryptRequest request, string apiName, string newApiUrl = "")
        {
            try
            {
                // The request object is sent as is. apiName is appended to the fixed decrypt path,
                // so "x" posts to base + "/pdd/control/decrypt/v1/x".
                string para = JsonConvert.SerializeObject(request);
                string jsonResult = _apiClientEncrypt.DoPostByPDDCloudService(para, "/pdd/control/decrypt/v1/" + apiName, newApiUrl, string.Empty);
                // No status check here: callers must inspect error_code, sub_code and the message
                // fields themselves.
                return JsonConvert.DeserializeObject<PDDOuterSystemDeCryptResponse>(jsonResult);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 订单解密
        /// </summary>
        /// <param name="request"></param>
        /// <param name="apiName"></param>
        /// <param name="strDecryptAuthString"></param>
        /// <param name="newApiUrl"></param>
        /// <returns></returns>
        public PDDOuterSystemDeCryptResponse DecryptValueBySLB(PDDOuterSystemDeCryptRequest.PddOrderDecryptRequest request, string apiName, string strDecryptAuthString, string newApiUrl = "")
        {
            try
            {
                string para = JsonConvert.SerializeObject(request);
                // The auth string becomes the X-PDD-VerifyAuthToken header when non-blank. The
                // other overload passes an empty string, so it never sends that header.
                string jsonResult = _apiClientEncrypt.DoPostByPDDCloudService(para, "/pdd/control/decrypt/v1/" + apiName, newApiUrl, strDecryptAuthString);
                return JsonConvert.DeserializeObject<PDDOuterSystemDeCryptResponse>(jsonResult);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Like EncryptValue, any failure propagates to the caller.
        /// </summary>
        public List<orderSensitiveInfo> CalculateStringIndex(List<orderSensitiveInfo> orderIds,
            string sessionKey, string newApiUrl = "")
        {
            try
            {
                var request = new
                {
                    AccessToken = sessionKey,
                    orderIds = orderIds
                };
                string json = JsonConvert.SerializeObject(request);
                // Posted to the index endpoint with the same body shape as EncryptValue.
                string jsonResult = _apiClientEncrypt.DoPostByPDDCloudService(json, "/api/kingshop/CalculateStringIndex", newApiUrl, string.Empty);
                var result = JsonConvert.DeserializeObject<CryptResponse>(jsonResult);
                if (!string.IsNullOrWhiteSpace(result.code) && result.code.Trim() != "0")
                {
                    throw new Exception(result.msg);
                }
                if (result.orderSensitiveInfo == null)
                    result.orderSensitiveInfo = new List<orderSensitiveInfo>();
                return result.orderSensitiveInfo;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 报备订单物流模板信息
        /// </summary>
        /// <param name="orderIds"></param>
        /// <param name="waybill_type"></param>
        /// <param name="sessionKey"></param>
        /// <param name="newApiUrl"></param>
        public void WaybillTypeReport(List<string> orderIds, int waybill_type, string sessionKey, string newApiUrl = "")
        {
            try
            {
                // Order numbers go under order_sn_list, and waybill_type is sent as a string, so 2
                // becomes "2".
                string para = JsonConvert.SerializeObject(new
                {
                    AccessToken = sessionKey,
                    order_sn_list = orderIds,
                    waybill_type = waybill_type.ToString(),
                });

                string jsonResult = _apiClientEncrypt.DoPostByPDDCloudService(para, "/api/kingshop/WaybillTypeReport", newApiUrl, string.Empty);
                // The reply is checked only for a failure code; any records in it are ignored.
                var result = JsonConvert.DeserializeObject<CryptResponse>(jsonResult);
                if (!string.IsNullOrWhiteSpace(result.code) && result.code.Trim() != "0")
                {
                    throw new Exception(result.msg);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion
        #region 签名相关方法

        /// <summary>
        /// 将日期格式转换为时间戳(会将时间戳转为UTC时间即格林尼治时间，比正常时区少8小时)
        /// </summary>
        /// <param name="time"></param>
        /// <returns>返回时间戳</returns>
        public static long ConvertTimeStamp(DateTime time)
        {
            // Converts to UTC first, then counts seconds since 1970-01-01; ToUniversalTime treats
            // both Local and Unspecified kinds as local time. Example: UTC 1970-01-01 00:01:40
            // gives 100. Convert.ToInt64 rounds fractional seconds to the nearest value, with ties
            // to even.
            return System.Convert.ToInt64((time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds);
        }

        /// <summary>
        /// 将字典按照key(字母顺序),将字典键值对首位相连形如:key1value1key2value2中的字符串作为参数生成签名。
        /// </summary>
        /// <param name="data"></param>
        /// <returns>返回签名值</returns> 
        public static string GetSign(IDictionary<string, string> data, string secret, string TopParam)
        {
            // secret opens the string and is appended again at the end.
            System.Text.StringBuilder sb = new System.Text.StringBuilder(secret ?? string.Empty);
            // When TopParam names a key in data, its pair is written first, right after the
            // leading secret, and the loop below skips it.
            if (!string.IsNullOrEmpty(TopParam) && data.Keys.Contains(TopParam))
            {
                sb.Append(TopParam).Append(data[TopParam]);
            }
            // The remaining pairs are ordered by SortedDictionary's default, culture-sensitive
            // string comparer, and an empty key is skipped. Example: secret "s", {b:"2", a:"1"}
            // and no TopParam give "sa1b2s" before hashing.
            IDictionary<string, string> sortedParams = new SortedDictionary<string, string>(data);
            var iter = sortedParams.GetEnumerator();
            while (iter.MoveNext())
            {
                string name = iter.Current.Key;
                string value = iter.Current.Value;
                if (name == TopParam)
                {
                }
                else if (!string.IsNullOrEmpty(name))
                {
                    sb.Append(name).Append(value);
                }
            }
            sb.Append(secret ?? string.Empty);
            // Returns the MD5 digest of the built string as uppercase hexadecimal.
            return FormsAuthentication.HashPasswordForStoringInConfigFile(sb.ToString(), "MD5").ToUpper();
        }
        #endregion
    }


}
