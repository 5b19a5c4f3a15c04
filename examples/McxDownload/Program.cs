// Fetches one file from the portal and prints the result.
// usage: McxDownload.exe URL USER PASSWORD FOLDER FILETYPE yyyy-MM-dd SEGMENT [SPANFILEID]
using System;
using System.Globalization;
using WINDOW_TEST;

namespace McxDownload
{
    static class Program
    {
        static void Main(string[] args)
        {
            MCXFTPFILEDownload download = new MCXFTPFILEDownload();
            download.MCXFileDownloadEventHandler += (sender, e) =>
                Console.WriteLine(e.Error == null ? "Downloaded " + e.DownloadedFileName : "Error: " + e.Error.Message);
            DateTime date = DateTime.ParseExact(args[5], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            int spanFileId = args.Length > 7 ? int.Parse(args[7]) : 0;
            new RMSTask(end =>
            {
                download.Request(args[0], args[1], args[2], args[3], args[4], date, args[6], spanFileId);
                end();
            }).Start();
        }
    }
}
