using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;

namespace MuteXControlPanel
{
    /// <summary>
    /// The licence server's client: activate, check and hand back a seat. Never throws; a
    /// failure to get any HTTP answer comes back as Reachable = false.
    /// </summary>
    internal static class LicenseApi
    {
        const string DefaultServer = "https://licensing.vendor.example/api/";

        static string _baseUrl;

        /// <summary>
        /// The server's address, always ending in '/'. Read from the LicenseServer setting in
        /// App.config; the updater fetches its manifest from here too.
        /// </summary>
        public static string BaseUrl
        {
            get
            {
                if (_baseUrl == null)
                {
                    string v = null;
                    try { v = ConfigurationManager.AppSettings["LicenseServer"]; } catch { }
                    BaseUrl = string.IsNullOrEmpty(v) ? DefaultServer : v;
                }
                return _baseUrl;
            }
            set { _baseUrl = value.Trim().TrimEnd('/') + "/"; }
        }

        public static LicenseResponse Activate(string key, string machineId, string machineName)
        {
            return Post("activate", "{\"license_key\":" + Json(key) + ",\"machine_id\":" + Json(machineId) +
                                    ",\"machine_name\":" + Json(machineName) + "}");
        }

        public static LicenseResponse CheckStatus(string key, string machineId)
        {
            return Post("status", "{\"license_key\":" + Json(key) + ",\"machine_id\":" + Json(machineId) + "}");
        }

        public static LicenseResponse Deactivate(string key, string machineId)
        {
            return Post("deactivate", "{\"license_key\":" + Json(key) + ",\"machine_id\":" + Json(machineId) + "}");
        }

        static LicenseResponse Post(string action, string json)
        {
            var r = new LicenseResponse();
            string body = null;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(BaseUrl + action);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Headers.Add("X-API-KEY", Updater.ApiKey);
                req.UserAgent = "MuteX/1.0";
                req.Timeout = 20000;
                req.ReadWriteTimeout = 20000;
                byte[] data = Encoding.UTF8.GetBytes(json);
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);

                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    r.HttpStatus = (int)resp.StatusCode;
                    body = ReadBody(resp);
                }
            }
            catch (WebException ex)
            {
                // An HTTP error status is still an answer: its code and body are reported.
                var resp = ex.Response as HttpWebResponse;
                if (resp == null) { r.TransportError = ex.Message; return r; }
                using (resp)
                {
                    r.HttpStatus = (int)resp.StatusCode;
                    try { body = ReadBody(resp); } catch { body = ""; }
                }
            }
            catch (Exception ex)
            {
                r.TransportError = ex.Message;
                return r;
            }

            r.Reachable   = true;
            r.Status      = Updater.Field(body, "status");
            r.CompanyName = Updater.Field(body, "company_name");
            r.ExpiryDate  = Updater.Field(body, "expiry_date");
            r.Message     = Updater.Field(body, "message");
            return r;
        }

        static string ReadBody(HttpWebResponse resp)
        {
            using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return rd.ReadToEnd();
        }

        static string Json(string s)
        {
            var b = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c < ' ') b.AppendFormat("\\u{0:x4}", (int)c);
                else b.Append(c);
            }
            return b.Append('"').ToString();
        }
    }
}
