using Newtonsoft.Json.Linq;
using System;
using System.Net;

namespace Sonata.UtilsCOM
{
    /// <summary>
    /// All calls go through the shared Factory.Http, whose Authorization header and ContentType
    /// this class sets. The token is cached together with the login it was issued for.
    /// </summary>
    public class SiteApiNbu : ISiteApiNbu
    {
        public SiteApiNbu()
        {
            // MinValue makes the first EnsureAutorization always sign in.
            FTokenExpiresTime = DateTime.MinValue;
            FLastLogin = "";
            Token = "";
            LastError = "";
        }

        /// <summary>Режим детальної діагностики</summary>
        public bool UseDebug { get { return Factory.Http.UseDebug; } set { Factory.Http.UseDebug = value; } }
        /// <summary>Токен авторизації</summary>
        public string Token { get; private set; }
        /// <summary>Текст останньої помилки</summary>
        public string LastError { get; private set; }

        /// <summary>Генерує повідомлення про проходження кроків у виконанні обміну</summary>
        public event VoidDelegate<string> OnLog;
        private DateTime FTokenExpiresTime;
        private string FLastLogin;

        private void Log(string mess)
        {
            SonDebug.Log(LogType.Net, mess, false);
            if (OnLog != null) OnLog(mess);
        }

        private string Get(string point, string host, string login, string pass)
        {
            LastError = "";
            if (!EnsureAutorization(host, login, pass))
                return null;

            try
            {
                // ContentType is set on every call because the shared Factory.Http may still carry
                // the form or multipart value from a previous call.
                Factory.Http.ContentType = "application/json";
                string s = Factory.Http.Get(host + point);
                if (s == null) LastError = Factory.Http.LastError;
                return s;
            }
            catch (Exception e)
            {
                Log("  " + e.Message);
                LastError = e.Message;
                return null;
            }
        }
        /// <summary>
        /// Passing autorization = true skips EnsureAutorization, which the token request itself
        /// needs: otherwise Autorization → Post → EnsureAutorization → Autorization would loop. It
        /// also switches the content type to form-urlencoded.
        /// </summary>
        private string Post(string point, string host, string login, string pass, string request, Boolean autorization = false)
        {
            LastError = "";
            if(!autorization)
            {
                if (!EnsureAutorization(host, login, pass))
                    return null;
            }

            try
            {
                if (request == null) request = "";

                if (autorization) Factory.Http.ContentType = "application/x-www-form-urlencoded";
                else Factory.Http.ContentType = "application/json";

                string s = Factory.Http.Post(host + point, request);
                if (s == null) LastError = Factory.Http.LastError;
                return s;
            }
            catch (Exception e)
            {
                Log("  " + e.Message);
                LastError = e.Message;
                return null;
            }
        }

        private string PostFile(string point, string host, string login, string pass, string blankId, string reportFileName, string reportDate, byte[] reportData)
        {
            LastError = "";
            if (!EnsureAutorization(host, login, pass))
                return null;
            try
            {
                // Escaped, so a "+" in a date such as 2024-03-31T00:00:00+0000 is not read as a space.
                point = point + "?reportid=" + Uri.EscapeDataString(blankId) + "&reportdate=" + Uri.EscapeDataString(reportDate);

                Factory.Http.ContentType = "multipart/form-data";
                string s = Factory.Http.Post(host + point, "file", reportFileName, reportData);
                if (s == null) LastError = Factory.Http.LastError;
                return s;
            }
            catch (Exception e)
            {
                Log("  " + e.Message);
                LastError = e.Message;
                return null;
            }

        }

        /// <summary>
        /// Signs in again when there is no token, it has expired, or the login differs from the
        /// last one. A changed password with the same login keeps the cached token. Failure detail
        /// is left in LastError.
        /// </summary>
        private bool EnsureAutorization(string host, string login, string pass)
        {
            if (host == "")
            {
                LastError = "Не вказано адресу серверу";
                Log(LastError);
                return false;
            }

            if (Token == "" || FTokenExpiresTime <= DateTime.Now || FLastLogin != login)
                return Autorization(host, login, pass, out _);

            return true;
        }

        private string GetReportErrorsInfo(string host, string login, string pass, string reportGuid)
        {
            LastError = "";
            if (host == "")
            {
                Log("Помилка запиту до серверу: не вказано адресу серверу");
                LastError = "Не вказано адресу серверу";
                return null;
            }
            if (reportGuid == "")
            {
                Log("Помилка запиту до серверу: не вказано ідентифікатор звіту");
                LastError = "Не вказано ідентифікатор звіту";
                return null;
            }
            string sPar = "?fileid=" + reportGuid;
            return Get("v1/control" + sPar, host, login, pass);
        }


        #region ISiteApiNbu Members

        /// <summary>Запит про доступні бланки</summary>
        /// <param name="host">Хост для запиту</param>
        /// <param name="login">Логін</param>
        /// <param name="pass">Пароль</param>
        /// <param name="result">JSON з результатом запиту по бланкам (null у разі помилки запиту)</param>
        /// <returns>Признак успішного відпрацювання запиту</returns>
        public Boolean GetBlanks(string host, string login, string pass, out string result)
        {
            LastError = "";

            if (host == "")
            {
                LastError = "Не вказано адресу серверу";
                Log(LastError);
                result = LastError;
                return false;
            }

            // On failure result carries the error text, not null, so callers must go by the return
            // value.
            result = Get("v1/report", host, login, pass);
            if (result == null)
            {
                Log(LastError);
                result = LastError;
                return false;
            }

            return true;
        }

        /// <summary>Запит інформації про вже відправлені файли</summary>
        /// <param name="login">Логін</param>
        /// <param name="pass">Пароль</param>
        /// <param name="reportGuid">Ідентифікатор документу (пустий рядок, якщо вибираються документи без обмеження конкретного діапазону дат)</param>
        /// <param name="dateMin">Дата від (може бути пустим рядком у разі передачі ідентифікатора звіту, може бути у форматі YYYY-MM-DD або YYYY-MM-DDThh:mm:ss+0000))</param>
        /// <param name="dateMax">Дата до (може бути пустим рядком у разі передачі ідентифікатора звіту, може бути у форматі YYYY-MM-DD або YYYY-MM-DDThh:mm:ss+0000))</param>
        /// <param name="result">JSON з результатом запиту по фалах (null у разі помилки запиту)</param>
        /// <returns>Признак успішного відпрацювання запиту</returns>
        public Boolean GetReportInfoGuidDate(string host, string login, string pass, string reportGuid, string dateMin, string dateMax, out string result)
        {
            LastError = "";
            if (host == "")
            {
                LastError = "Не вказано адресу серверу";
                Log(LastError);
                result = LastError;
                return false;
            }

            // A non-empty reportGuid wins and the dates are ignored. dateMin "A" with dateMax "B"
            // gives "?after=A&before=B"; only dateMax gives "?&before=B"; neither gives no query.
            string sPar = "";
            if (reportGuid != "") sPar = "fileid=" + Uri.EscapeDataString(reportGuid); 
            else
            {
                if (dateMin != null && dateMin != "") sPar = sPar + "after=" + Uri.EscapeDataString(dateMin);
                if (dateMax != null && dateMax != "") sPar = sPar + "&before=" + Uri.EscapeDataString(dateMax);
            }

            if (sPar != "") sPar = "?" + sPar;
            result = Get("v1/file" + sPar, host, login, pass);
            if (result == null) 
            {
                Log(LastError);
                result = LastError;
                return false;
            }

            return true;
        }

        /// <summary>Запит інформації про відправлений файл</summary>
        /// <param name="login">Логін</param>
        /// <param name="pass">Пароль</param>
        /// <param name="reportGuid">Ідентифікатор документу</param>
        /// <param name="result">JSON з результатом запиту по фалах (null у разі помилки запиту)</param>
        /// <returns>Признак успішного відпрацювання запиту</returns>
        public Boolean GetReportInfoGuid(string host, string login, string pass, string reportGuid, out string result)
        {
            return GetReportInfoGuidDate(host, login, pass, reportGuid, "", "", out result);
        }

        /// <summary>Запит інформації про відправлені файли</summary>
        /// <param name="login">Логін</param>
        /// <param name="pass">Пароль</param>
        /// <param name="dateMin">Дата від (може бути у форматі YYYY-MM-DD або YYYY-MM-DDThh:mm:ss+0000))</param>
        /// <param name="dateMax">Дата до (може бути у форматі YYYY-MM-DD або YYYY-MM-DDThh:mm:ss+0000))</param>
        /// <param name="result">JSON з результатом запиту по фалах (null у разі помилки запиту)</param>
        /// <returns>Признак успішного відпрацювання запиту</returns>
        public Boolean GetReportInfoDate(string host, string login, string pass, string dateMin, string dateMax, out string result)
        {
            return GetReportInfoGuidDate(host, login, pass, "", dateMin, dateMax, out result);
        }

        /// <summary>Запит інформації про всі відправлені файли</summary>
        /// <param name="login">Логін</param>
        /// <param name="pass">Пароль</param>
        /// <param name="result">JSON з результатом запиту по фалах (null у разі помилки запиту)</param>
        /// <returns>Признак успішного відпрацювання запиту</returns>
        public Boolean GetReportInfoAll(string host, string login, string pass, out string result)
        {
            return GetReportInfoGuidDate(host, login, pass, "", "", "", out result);
        }

        /// <summary>Авторизація користувача на порталі НБУ</summary>
        /// <param name="login">Логін</param>
        /// <param name="pass">Пароль</param>
        /// <param name="result">Результат авторизації (null у разі помилки запиту)</param>
        /// <returns>Признак успішного відпрацювання авторизації</returns>
        public Boolean Autorization(string host, string login, string pass, out string result)
        {
            LastError = "";
            // Clearing first keeps the token request free of any old bearer header. If sign-in
            // fails, no token is left either, so the next call signs in again.
            Factory.Http.Autorization = "";
            Token = "";

            if (host == "")
            {
                LastError = "Не вказано адресу серверу";
                Log(LastError);
                result = LastError;
                return false;
            }

            if (login == null || pass == null || login == "" || pass == "")
            {
                LastError = "Не вдалося пройти авторизацію на порталі НБУ - у налаштуваннях поточного профілю не вказано логін або пароль до порталу";
                Log(LastError);
                result = LastError;
                return false;
            }

            // The parameters go in the form-urlencoded body, so the password stays out of the URL
            // and of the logs. Both values are escaped, so "&" or "=" in them cannot split the form.
            string lParams = "grant_type=password&client_id=portal&username=" + Uri.EscapeDataString(login) + "&password=" + Uri.EscapeDataString(pass);
            result = Post("oauth/token", host, login, pass, lParams, autorization: true);


            if (result != null)
            {
                // A reply that is not a JSON object makes Parse throw, and the exception leaves
                // this method.
                JObject lContainer = JObject.Parse(result);

                if (lContainer != null)
                {
                    Token = (string)lContainer["access_token"];
                    if (Token == null) Token = "";
                    int lSec = (int?)lContainer["expires_in"] ?? 0;
                    // The token is treated as expired 10 s early. With expires_in 300 it is
                    // renewed after 290 s, so a request started near the limit does not carry an
                    // expiring token.
                    FTokenExpiresTime = DateTime.Now.AddSeconds(lSec - 10);
                    FLastLogin = login;

                    if (Token != "")
                        Factory.Http.Autorization = "Bearer " + Token;

                    // A reply without access_token returns false while LastError stays empty and
                    // result keeps the raw reply.
                    return (Token != "");
                }
            }
            // Wording for status 400 points the user to the login and password in the profile
            // settings.
            if (Factory.Http.StatusCode == (int)HttpStatusCode.BadRequest)
            {
                LastError = "Не вдалося пройти авторизацію на порталі НБУ. Можливо, вказано некоректний логін або пароль до порталу у налаштуваннях поточного профілю." + Environment.NewLine + "Помилка:" + Environment.NewLine + LastError;
            }
            else
                LastError = "Не вдалося пройти авторизацію на порталі НБУ. Помилка:" + Environment.NewLine + LastError;

            Log(LastError);
            result = LastError;
            return false;
        }

        /// <summary>Надсилання файлу на портал НБУ</summary>
        /// <param name="login">Логін</param>
        /// <param name="pass">Пароль</param>
        /// <param name="blankId">Код бланку</param>
        /// <param name="fileName">Ім'я файлу</param>
        /// <param name="fileDate">Дата файлу (формат: YYYY-MM-DDThh:mm:ss+0000))</param>
        /// <param name="fileData">Дані файлу</param>
        /// <param name="result">Результат відправлення файлу (null у разі помилки запиту)</param>
        /// <returns>Признак успішного відпрацювання відправлення файлу</returns>
        public Boolean SendFile(string host, string login, string pass, string blankId, string fileName, string fileDate, byte[] fileData, out string result)
        {
            LastError = "";
            if (host == "")
            {
                LastError = "Не вказано адресу серверу";
                Log(LastError);
                result = LastError;
                return false;
            }

            result = PostFile("v1/file", host, login, pass, blankId, fileName, fileDate, fileData);
            if (result == null)
            {
                Log(LastError);
                result = LastError;
                return false;
            }

            // On success result is replaced by the fileid value alone. A reply without that key is
            // reported as a missing document GUID.
            JObject lContainer = JObject.Parse(result);
            if (lContainer != null && lContainer.ContainsKey("fileid"))
            {
                result = (string)lContainer["fileid"];
                return true;
            }

            LastError = "Відсутній GUID документу";
            Log(LastError);
            result = LastError;
            return false;
        }

        #endregion
    }
}
