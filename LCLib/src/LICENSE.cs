/*
 * Calls the licensing web service over HTTP GET through REST.GetRequest. When that call returns
 * false, each method logs its name with the returned message and reports failure. Otherwise the
 * method parses the response body with JObject. The license check and reset methods turn the JSON
 * "error" field into a bool and pass a message back through an out parameter. The trial and update
 * methods return the parsed object, or null on failure.
 */
using Newtonsoft.Json.Linq;
using RQLib;
using System;
using System.Net;
using UTLib;

namespace LCLib
{
    public static class LICENSE
    {
        public static string BaseUrl = "https://licensing.example/update_manager/uploads/";

        /// <summary>
        /// ライセンスキーの確認
        /// </summary>
        public static bool CheckLicenseKey(string license, string deviceId, out string message)
        {
            string res;
            HttpStatusCode statusCode;
            // When the request fails, message keeps the text set by REST.GetRequest, and that same
            // text is logged.
            if (!REST.GetRequest($"https://licensing.example/license/api/check_license?key={license}&code2={deviceId}", out res, out statusCode, out message))
            {
                LOG.AppendLog($"CheckLicenseKey() - {message}");
                return false;
            }

            try
            {
                var jo = JObject.Parse(res);
                // The int? cast gives null when "error" is missing, and null == 0 is false, so a
                // missing field counts as a failure.
                if ((int?)jo.SelectToken("error") == 0)
                {
                    DateTime exp;
                    // If "exp" parses, the message shows that date converted to local time in
                    // yyyy-MM-dd form. Otherwise the server's message is passed through, and it
                    // may be null.
                    if (DateTime.TryParse((string)jo.SelectToken("exp"), out exp))
                    {
                        message = string.Format("ライセンスキーは{0:yyyy-MM-dd}まで有効です", exp.ToLocalTime());
                    }
                    else
                    {
                        message = (string)jo.SelectToken("message");
                    }

                    return true;
                }
                else
                {
                    message = (string)jo.SelectToken("message") ?? "不明なエラー";
                    return false;
                }
            }
            catch
            {
                // A body that is not JSON, or a token that cannot be cast, lands here, and the raw
                // body is returned in the message.
                message = $"不明なエラー - {res}";
                return false;
            }
        }

        /// <summary>
        /// ライセンスキーの初期化（利用デバイスをリセットする）
        /// </summary>
        public static bool ResetLicenseKey(string license, string deviceId, out string message)
        {
            string res;
            HttpStatusCode statusCode;
            if (!REST.GetRequest($"https://licensing.example/license/api/reset_license?key={license}&code2={deviceId}", out res, out statusCode, out message))
            {
                LOG.AppendLog($"ResetLicenseKey() - {message}");
                return false;
            }

            try
            {
                var jo = JObject.Parse(res);
                var error = (int?)jo.SelectToken("error");
                // The message is read before the error check, so the server's text comes back on
                // both success and failure.
                message = (string)jo.SelectToken("message") ?? "不明なエラー";
                return error == 0;
            }
            catch
            {
                message = $"不明なエラー - {res}";
                return false;
            }
        }

        /// <summary>
        /// 体験ver
        /// </summary>
        public static JObject CheckTrial(string deviceId, int edition, out string message)
        {
            string res;
            HttpStatusCode statusCode;
            // Only the machine name is URL-escaped before it goes into the query.
            if (!REST.GetRequest($"https://licensing.example/analytics/api/check_trial?device_id={deviceId}&edition={edition}&pc_name={Uri.EscapeDataString(Environment.MachineName)}", out res, out statusCode, out message))
            {
                LOG.AppendLog($"CheckTrial() - {message}");
                return null;
            }

            try
            {
                var jo = JObject.Parse(res);
                message = (string)jo.SelectToken("message") ?? "不明なエラー";
                // The object is returned whatever its "error" value, so callers must check it
                // themselves.
                return jo;
            }
            catch
            {
                message = $"不明なエラー - {res}";
                return null;
            }
        }

        /// <summary>
        /// 更新情報の取得
        /// </summary>
        public static JObject GetUpdate(int edition)
        {
            string res, message;
            HttpStatusCode statusCode;
            if (!REST.GetRequest($"https://licensing.example/update_manager/api/get_update?edition={edition}", out res, out statusCode, out message))
            {
                LOG.AppendLog($"GetUpdate() - {message}");
                return null;
            }

            try
            {
                // A body that is not valid JSON returns null, the same result as a failed request.
                return JObject.Parse(res);
            }
            catch
            {
                message = $"不明なエラー - {res}";
                return null;
            }
        }
    }
}
