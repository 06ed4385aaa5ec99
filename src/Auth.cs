/*
 * Signs in to a login server: Login posts the credentials as a JSON body built by Json, reads the
 * whole reply, and returns null with token set on success, or a localized error message with token
 * left null.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace IxlaNix
{
    static class Auth
    {
        public static string Login(string url, string login, string password, out string token)
        {
            token = null;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.UserAgent = "IxlaNix/" + Program.VERSION;
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                // Values go through Json, so quotes or backslashes in a password cannot break the
                // body.
                byte[] body = Encoding.UTF8.GetBytes("{\"login\":" + Json(login) + ",\"password\":" + Json(password) + "}");
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);

                string resp;
                using (WebResponse wr = req.GetResponse())
                using (StreamReader rd = new StreamReader(wr.GetResponseStream(), Encoding.UTF8)) resp = rd.ReadToEnd();

                // The token must be hex digits only; anything else fails the match and gives the
                // generic error.
                Match m = Regex.Match(resp, "\"token\"\\s*:\\s*\"([0-9a-fA-F]+)\"");
                // The ok test is a plain substring check, so "ok": true with a space fails it.
                if (resp.Contains("\"ok\":true") && m.Success)
                {
                    token = m.Groups[1].Value;
                    return null;
                }
                return L.T("Сервер входа ответил непонятно — попробуйте ещё раз");
            }
            catch (WebException e)
            {
                HttpWebResponse http = e.Response as HttpWebResponse;
                // Without an HTTP response no answer arrived, so the exception text is shown
                // instead.
                if (http == null) return L.T("Нет связи с сервером входа (") + e.Message + ")";
                int code = (int)http.StatusCode;
                http.Close();
                if (code == 401) return L.T("Неверный логин или пароль");
                if (code == 429) return L.T("Слишком много попыток входа — подождите минуту");
                if (code == 400) return L.T("Сервер входа не принял запрос");
                return L.T("Сервер входа недоступен (код ") + code + L.T("), попробуйте позже");
            }
            catch (Exception e) { return L.T("Ошибка входа: ") + e.Message; }
        }

        static string Json(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
