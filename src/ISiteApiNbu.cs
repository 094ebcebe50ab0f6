/*
 * Portal operations that each take host, login and password and return success. The result string
 * carries the response text or, on failure, an error message. Token keeps the bearer token from
 * sign-in, and LastError keeps the last failure. The host is expected to end with a slash.
 */
using System;

namespace Sonata.UtilsCOM
{
    /// <summary>
    /// Calls of the bank's reporting portal, handed out by Factory.SiteApiNbu.
    /// </summary>
    public interface ISiteApiNbu
    {
        bool UseDebug { get; set; }
        string Token { get; }
        string LastError { get; }
        event VoidDelegate<string> OnLog;
        Boolean GetBlanks(string host, string login, string pass, out string result);
        /// <summary>
        /// Dates use the yyyy-MM-ddTHH:mm:ss+0000 form; the tests pass an empty dateMax to leave
        /// the range open at that end.
        /// </summary>
        Boolean GetReportInfoGuidDate(string host, string login, string pass, string reportGuid, string dateMin, string dateMax, out string result);
        Boolean GetReportInfoGuid(string host, string login, string pass, string reportGuid, out string result);
        Boolean GetReportInfoDate(string host, string login, string pass, string dateMin, string dateMax, out string result);
        Boolean GetReportInfoAll(string host, string login, string pass, out string result);
        Boolean Autorization(string host, string login, string pass, out string result);
        /// <summary>
        /// On success, result receives the new file's id, which the tests check is a GUID.
        /// </summary>
        Boolean SendFile(string host, string login, string pass, string blankId, string fileName, string fileDate, byte[] fileData, out string result);
    }
}
