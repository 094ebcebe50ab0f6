/*
 * Command-line walk through the portal calls in their working order: sign in, fetch the report
 * blanks, upload one file, then query that file by the id the upload returned. Each call reports
 * failure through its bool result. On any failure, Fail prints the instance's LastError and the
 * program exits with 1.
 */
using System;
using System.IO;

namespace Sonata.UtilsCOM.Example
{
    /// <summary>
    /// Signs in to the portal, prints the report blanks, sends a file and prints what the portal
    /// knows of it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exit code 2 marks a usage error, apart from 1 for a failed portal call.
            if (args.Length != 5)
            {
                Console.Error.WriteLine("usage: Example.exe HOST LOGIN PASSWORD BLANK_ID FILE   (HOST ends with /)");
                return 2;
            }
            string host = args[0], login = args[1], pass = args[2], blankId = args[3], path = args[4];
            ISiteApiNbu api = Factory.SiteApiNbu;
            // Gives a report date such as 2024-03-31T00:00:00+0000; the literal +0000 is correct
            // only because the time is taken in UTC.
            string date = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss") + "+0000";

            // The short-circuit skips GetBlanks when sign-in fails, and the sign-in result text is
            // discarded.
            if (!api.Autorization(host, login, pass, out _)
                || !api.GetBlanks(host, login, pass, out string blanks))
                return Fail(api);
            Console.WriteLine("Blanks: " + blanks);

            // The file name goes without its directory, and the returned fileId feeds the query
            // below.
            if (!api.SendFile(host, login, pass, blankId, Path.GetFileName(path), date, File.ReadAllBytes(path), out string fileId))
                return Fail(api);
            Console.WriteLine("fileid: " + fileId);

            if (!api.GetReportInfoGuid(host, login, pass, fileId, out string info))
                return Fail(api);
            Console.WriteLine("File: " + info);
            return 0;
        }

        private static int Fail(ISiteApiNbu api)
        {
            Console.Error.WriteLine(api.LastError);
            return 1;
        }
    }
}
