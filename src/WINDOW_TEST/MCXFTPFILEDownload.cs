/*
 * Logs in to a web file server over HTTP with a user name and password, finds a data file by
 * matching regular expressions against directory listings, and saves it to a local folder. Request
 * is the only public entry point. It copies its arguments into fields, calls Login to get a
 * session ID, then picks a method for the file type; that method walks server folders with
 * SearchFileName and fetches the match with DownloadFile. Every call after Login checks that a
 * session ID is present and sends it as a "Session" cookie. The outcome reaches subscribers of
 * MCXFileDownloadEventHandler as an MCXFileDownloadConfirmation, and with no subscriber an
 * exception is rethrown to the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Net.Security;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;

namespace WINDOW_TEST
{
    public class MCXFTPFILEDownload
    {
        /// <summary>
        /// Request and response objects are kept in fields and replaced by every HTTP call, so they
        /// only ever hold the most recent call's objects.
        /// </summary>
        Uri uri;
        HttpWebRequest req;
        string postdata;
        Stream strm;
        WebResponse resp;
        TextReader tr;
        String Str;
        int nReadLength;
        /// <summary>
        /// Set by Login from the XML response; IsFtpLogin rejects an empty value before any listing
        /// or download request is sent.
        /// </summary>
        String SessionID;
        /// <summary>
        /// Copied from Request's arguments. The helpers read these fields instead of taking
        /// parameters, so Request must set them before Login and the download methods run.
        /// </summary>
        String vUrl;
        String vUserName;
        String vPassword;
        String vDownloadFilePath;
        String vFileType;
        String vSegment;
        DateTime vDate;
        /// <summary>
        /// Full local path of the saved file. DownloadFile sets it only after the whole body has
        /// been written.
        /// </summary>
        String vDownloadFileFullName;

        /// <summary>
        /// Reused chunk buffer for copying a response body to disk; each Read call fills at most
        /// this many bytes.
        /// </summary>
        byte[] buffer = new byte[104857];

        /// <summary>
        /// Raised once per Request, on success or on failure; with no subscribers, failures are
        /// thrown to the caller instead.
        /// </summary>
        public event MCXFileDownloadEvent MCXFileDownloadEventHandler;

        public MCXFTPFILEDownload()
        {
            // ServicePointManager is static, so this callback applies to every HTTPS request in
            // the process, not just to this instance.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);
        }

        public bool AcceptAllCertifications(object sender, X509Certificate certification, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accepts the server certificate only when there are no SSL policy errors; a name
            // mismatch or chain problem makes the request fail.
            return sslPolicyErrors == SslPolicyErrors.None;
        }


        private Boolean IsFtpLogin()
        {
            // Throws instead of returning false, so a missing session stops the calling method
            // before it sends any request.
            if (this.SessionID == string.Empty)
                throw (new System.Exception("Login Process is not Completed"));
            else
                if (this.SessionID.Length == 0)
                    throw (new System.Exception("Login Process is not Completed"));

            return true;
        }


        private void Login()
        {
            try
            {
                // Login posts the form fields and expects an XML body with the session ID at
                // /response/sessionid.
                uri = new Uri(vUrl + "/Web%20Client/Login.xml?Command=Login");
                req = (HttpWebRequest)WebRequest.Create(uri);

                req.Credentials = CredentialCache.DefaultCredentials;
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                // Both values go through Uri.EscapeDataString, so characters such as & or = in a
                // password cannot split the form fields.
                postdata = "user=" + Uri.EscapeDataString(vUserName) + "&pword=" + Uri.EscapeDataString(vPassword) + "&viewshare=&language=en%2CUS&";


                Byte[] bytes = Encoding.UTF8.GetBytes(postdata);
                // ContentLength counts UTF-8 bytes, not characters, so it must be taken from the
                // encoded array.
                req.ContentLength = bytes.Length;

                strm = req.GetRequestStream();
                strm.Write(bytes, 0, bytes.Length);
                // The request stream is closed before GetResponse, which sends the body and waits
                // for the reply.
                strm.Close();

                resp = req.GetResponse();

                strm = resp.GetResponseStream();

                XmlDocument xdoc = new XmlDocument();
                xdoc.Load(strm);
                resp.Close();

                // If the node is absent, SelectSingleNode returns null and reading InnerText
                // throws, which Request then reports as an error.
                this.SessionID = xdoc.SelectSingleNode("/response/sessionid").InnerText;
            }
            catch (Exception err)
            {
                throw err;
            }
        }

        private void DownloadFile(String xWebPath,String xFileName)
        {
            try
            {
                this.IsFtpLogin();
                // xWebPath is the full server path built by the caller. It is escaped whole,
                // slashes included, so it travels as one query value.
                uri = new Uri(vUrl + "/?Command=Download&File=" + Uri.EscapeDataString(xWebPath));
                req = (HttpWebRequest)WebRequest.Create(uri);
                req.Credentials = CredentialCache.DefaultCredentials;
                req.CookieContainer = new System.Net.CookieContainer();
                // The session travels as a cookie named Session, scoped to the server's host; a
                // fresh container per request means no other cookies are sent.
                System.Net.Cookie cookie = new System.Net.Cookie("Session",this.SessionID);
                cookie.Domain = uri.Host;
                req.CookieContainer.Add(cookie);

                req.Method = "GET";
                req.ContentType = "application/x-www-form-urlencoded";

                resp = req.GetResponse();

                strm = resp.GetResponseStream();

                // Both paths are normalised so that any .. segments are resolved before the
                // comparison.
                String xBaseFullPath = Path.GetFullPath(vDownloadFilePath + @"\");
                String xTargetFullPath = Path.GetFullPath(vDownloadFilePath + @"\" + xFileName);
                // Rejects a name that resolves outside the download folder or to the folder
                // itself. With folder C:\Data, "..\x.csv" gives C:\x.csv, which does not start
                // with C:\Data\, and an empty name gives C:\Data\, whose length equals the base.
                if (!xTargetFullPath.StartsWith(xBaseFullPath, StringComparison.OrdinalIgnoreCase) || xTargetFullPath.Length == xBaseFullPath.Length)
                    throw (new System.Exception("Invalid File Name " + xFileName));

                // FileMode.Create overwrites any existing file with the same name.
                FileStream fs = new FileStream(vDownloadFilePath + @"\" + xFileName, FileMode.Create);
                try
                {
                    // Read returns 0 at end of stream, and each pass writes only the bytes
                    // actually read, which may be fewer than the buffer size.
                    while ((nReadLength = strm.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fs.Write(buffer, 0, nReadLength);
                    }
                }
                finally
                {
                    fs.Close();
                    // The response is closed here even when writing fails, so the connection is
                    // released.
                    resp.Close();
                }
                // Reached only when the copy finished without an exception, so a partial file is
                // never reported as downloaded.
                vDownloadFileFullName = vDownloadFilePath + @"\" + xFileName;
            }
            catch (Exception err)
            {
                throw err;
            }
        }

        /// <summary>
        /// Lists one server directory and returns the first entry whose name matches the regular
        /// expression xWebFileName, or an empty string when none does. The match is unanchored and
        /// case-sensitive, so "JAN" matches any name containing JAN, and a "." in a pattern matches
        /// any character.
        /// </summary>
        private String SearchFileName(String xWebDir,String xWebFileName)
        {
            try
            {
                this.IsFtpLogin();
                // The listing comes back as XML, with each entry's name at
                // /response/files/file/FileName.
                uri = new Uri(vUrl + "/Web Client/ListError.xml?Command=List&Dir=" + Uri.EscapeDataString(xWebDir));
            
                req = (HttpWebRequest)WebRequest.Create(uri);
                req.Credentials = CredentialCache.DefaultCredentials;
                req.CookieContainer = new System.Net.CookieContainer();
                
                
                String FileName;


                System.Net.Cookie cookie = new System.Net.Cookie("Session", this.SessionID);
                cookie.Domain = uri.Host;
                req.CookieContainer.Add(cookie);

                req.Method = "GET";
                req.ContentType = "application/x-www-form-urlencoded";

                resp = req.GetResponse();
                
                strm = resp.GetResponseStream();
                
                

                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(strm);
                resp.Close();

                foreach (XmlNode node in xDoc.SelectNodes("/response/files/file/FileName"))
                {
                    // Names are upper-cased and then unescaped, and callers build later paths from
                    // this upper-cased form; the literal parts of every pattern passed in are
                    // upper-case to match.
                    FileName = Uri.UnescapeDataString(node.InnerText.ToUpper());
                    
                    // Returns on the first match in listing order, so when several names match,
                    // the server's order decides which one is used.
                    if (Regex.IsMatch(FileName, xWebFileName))
                        return FileName;
                }
                return "";
               
            }
            catch (Exception err)
            {
                throw err;
            }
        }

        /// <summary>
        /// Finds and downloads a file for the selected segment and date. On the current date the
        /// pattern uses xFileID and ends in -I.SPN; on other dates it accepts any two-digit number
        /// and ends in -E.SPN. For example, file ID 3 on 15 Jan 2024 gives
        /// MCXRPF-20240115-\d{4}-03-I.SPN. Any other segment downloads nothing.
        /// </summary>
        private void GetDownloadRPFFile(Int32 xFileID)
        {
            try
            {
                this.IsFtpLogin();

                String FileName;

                String xWebDir;

                if (vSegment == "MCX")
                {

                    // The current month of the current year searches the flat folder; any other
                    // month goes through year and month subfolders.
                    if (DateTime.Now.Year == vDate.Year && DateTime.Now.Month == vDate.Month)
                    {
                        xWebDir = "/COMMON/RPFFILE";
                        // Year and month already match here, so an equal day means the date is
                        // today.
                        if (DateTime.Now.Day == vDate.Day)
                            FileName = SearchFileName(xWebDir, "MCXRPF-" + vDate.ToString("yyyyMMdd") + "-\\d{4}-" + xFileID.ToString("00") + "-I.SPN");
                        else
                            FileName = SearchFileName(xWebDir, "MCXRPF-" + vDate.ToString("yyyyMMdd") + "-\\d{4}-\\d{2}-E.SPN");
                    }
                    else
                    {
                        // For older months, find the month subfolder inside the year folder first
                        // (for example 2023, then a name containing NOV), then search inside that
                        // subfolder.
                        xWebDir = "/COMMON/RPFFILE/" + vDate.Year.ToString("0000");
                        // ToString("MMM") follows the current culture, so it only finds the folder
                        // when the culture's month abbreviations match the server's folder names.
                        FileName = SearchFileName(xWebDir, vDate.ToString("MMM").ToUpper());
                        if (FileName == "")
                            throw (new System.Exception("File Not Found On " + xWebDir));
                        xWebDir = xWebDir + "/" + FileName;
                        FileName = SearchFileName(xWebDir, "MCXRPF-" + vDate.ToString("yyyyMMdd") + "-\\d{4}-\\d{2}-E.SPN");
                    }
                    if (FileName == "")
                        throw (new System.Exception("File " + xWebDir + "/" + FileName));
                    DownloadFile(xWebDir+ "/" + FileName, FileName);
                }
                else if (vSegment == "MCXCD")
                {
                    // Compares calendar dates only; the time of day in vDate is ignored.
                    if (DateTime.Now.Date == vDate.Date)
                    {
                        xWebDir = "/COMMON/RPF FILE/";
                        FileName = SearchFileName(xWebDir, "MCX-SXCCLRPF-" + vDate.ToString("yyyyMMdd") + "-\\d{4}-" + xFileID.ToString("00") + "-I.SPN");
                        if (FileName == "")
                            throw (new System.Exception("File Not Found On " + xWebDir));
                    }
                    else
                    {
                        xWebDir = "/COMMON/RPF FILE/YEAR " + vDate.Year.ToString("0000");
                        FileName = SearchFileName(xWebDir, vDate.ToString("MMM").ToUpper());
                        if (FileName == "")
                            throw (new System.Exception("File Not Found On " + xWebDir));
                        
                        // For past dates, a day folder named ddMMyyyy (for example 15012024) sits
                        // under the month folder.
                        xWebDir = xWebDir + "/" + FileName + "/" + vDate.ToString("ddMMyyyy");
                        xWebDir = Uri.UnescapeDataString(xWebDir);
                        FileName = SearchFileName(xWebDir, "MCX-SXCCLRPF-" + vDate.ToString("yyyyMMdd") + "-\\d{4}-\\d{2}-E.SPN");
                    }
                    if (FileName == "")
                        throw (new System.Exception("File " + xWebDir + "/" + FileName));
                    DownloadFile(xWebDir + "/" + FileName, FileName);
                }
                else if (vSegment == "MCXFO")
                {
                    // This segment uses one flat folder for every date.
                    xWebDir = "/COMMON/RPFFILES/";
                    if (DateTime.Now.Date == vDate.Date)
                        FileName = SearchFileName(xWebDir, "MCX-SXCCL-EDSRPF-" + vDate.ToString("yyyyMMdd") + "-\\d{4}-" + xFileID.ToString("00") + "-I.SPN");
                    else
                        FileName = SearchFileName(xWebDir, "MCX-SXCCL-EDSRPF-" + vDate.ToString("yyyyMMdd") + "-\\d{4}-\\d{2}-E.SPN");

                    if (FileName == "")
                        throw (new System.Exception("File Not Found On " + xWebDir));
                    DownloadFile(xWebDir + "/" + FileName, FileName);
                }
            }
            catch (Exception err)
            {
                throw err;
            }
        }

        /// <summary>
        /// Downloads the segment's CSV file for vDate. It reaches the file either through year and
        /// month folders or straight from a fixed folder, depending on the segment; any other
        /// segment downloads nothing.
        /// </summary>
        private void GetDownloadBhavCopy()
        {
            try
            {
                this.IsFtpLogin();

                String FileName;

                String xWebDir;

                String vYear;


                // January to March keep the date's year, and April to December use the next year:
                // 15 Mar 2024 gives 2024, and 10 Nov 2023 gives 2024.
                if (vDate.Month == 1 || vDate.Month == 2 || vDate.Month == 3)
                    vYear = vDate.Year.ToString("0000");
                else
                    vYear = (vDate.Year + 1).ToString("0000");


                if (vSegment == "MCX")
                {
                    xWebDir = "/COMMON/BHAVCOPY";
                    // The $ anchors the match at the end of the name, so the folder name must end
                    // with that year.
                    FileName = SearchFileName(xWebDir, vYear + "$");
                    if (FileName == "")
                        throw (new System.Exception("Directory Not Found On " + xWebDir));
                    xWebDir = xWebDir + "/" + Uri.UnescapeDataString(FileName);


                    FileName = SearchFileName(xWebDir, vDate.ToString("MMM").ToUpper());
                    if (FileName == "")
                        throw (new System.Exception("Directory Not Found On " + xWebDir));
                    xWebDir = xWebDir + "/" + FileName;

                    // The . before CSV is a regex wildcard here, so it matches any single
                    // character.
                    FileName = SearchFileName(xWebDir, "MCX_MS" + vDate.ToString("yyyyMMdd") + ".CSV");

                    if (FileName == "")
                        throw (new System.Exception("File " + xWebDir + "/" + FileName));
                    DownloadFile(xWebDir + "/" + FileName, FileName);
                
                }
                else if (vSegment == "MCXCD")
                {
                    xWebDir = "/COMMON/BHAV COPY";
                    // This segment uses the calendar year and an unanchored match, so any folder
                    // name containing those four digits qualifies.
                    FileName = SearchFileName(xWebDir, vDate.Year.ToString("0000"));
                    if (FileName == "")
                        throw (new System.Exception("Directory Not Found On " + xWebDir));
                    xWebDir = xWebDir + "/" + Uri.UnescapeDataString(FileName);
                    FileName = SearchFileName(xWebDir, "MCX-SX_MS" + vDate.ToString("yyyyMMdd") + ".CSV");

                    if (FileName == "")
                        throw (new System.Exception("File " + xWebDir + "/" + FileName));
                    DownloadFile(xWebDir + "/" + FileName, FileName);
                }
                else if (vSegment == "MCXEQ")
                {
                    xWebDir = "/COMMON/BHAVCOPY";
                    FileName = SearchFileName(xWebDir, "MCX-SX-EQ_MS" + vDate.ToString("yyyyMMdd") + ".CSV");

                    if (FileName == "")
                        throw (new System.Exception("File " + xWebDir + "/" + FileName));
                    DownloadFile(xWebDir + "/" + FileName, FileName);
                }
                else if (vSegment == "MCXFO")
                {
                    xWebDir = "/COMMON";
                    FileName = SearchFileName(xWebDir, "MCX-SX-EDS_MS" + vDate.ToString("yyyyMMdd") + ".CSV");

                    if (FileName == "")
                        throw (new System.Exception("File " + xWebDir + "/" + FileName));
                    DownloadFile(xWebDir + "/" + FileName, FileName);
                }
            }
            catch (Exception err)
            {
                throw err;
            }
        }

        /// <summary>
        /// Only MCXEQ has this file, and its -01-I name is fixed, with no file number argument; any
        /// other segment downloads nothing.
        /// </summary>
        private void GetDownloadVarFile()
        {
            try
            {
                this.IsFtpLogin();

                String FileName;

                String xWebDir;


                if (vSegment == "MCXEQ")
                {
                    xWebDir = "/COMMON/VAR FILES";
                    FileName = SearchFileName(xWebDir, "MCX-SX-EQ_VAR-" + vDate.ToString("yyyyMMdd") + "-01-I.CSV");

                    if (FileName == "")
                        throw (new System.Exception("File " + xWebDir + "/" + FileName));
                    DownloadFile(xWebDir + "/" + FileName, FileName);
                }
            }
            catch (Exception err)
            {
                throw err;
            }
        }

        /// <summary>
        /// Contract master names carry no date, so vDate is not used here; each segment has its own
        /// fixed folder and file name.
        /// </summary>
        private void GetDownloadCTCLContractMaster()
        {
            try
            {
                this.IsFtpLogin();

                String FileName;

                String xWebDir;

                if (vSegment == "MCX")
                {
                    xWebDir = "/COMMON/CONTRACT MASTER/CTCLCONTRACTMASTER";
                    FileName = SearchFileName(xWebDir, "MCXSCRIPS.BCP");
                    if (FileName == "")
                        throw (new System.Exception("File Not Found On " + xWebDir));
                    DownloadFile(xWebDir + "/" + FileName, FileName);
                }
                else if (vSegment == "MCXCD")
                {
                    xWebDir = "/COMMON/CTCL CONTRACTMASTER";
                    FileName = SearchFileName(xWebDir, "MCXSXSCRIPS.BCP");
                    if (FileName == "")
                        throw (new System.Exception("File Not Found On " + xWebDir));
                    DownloadFile(xWebDir + "/" + FileName, FileName);
                }
                else if (vSegment == "MCXEQ")
                {
                    xWebDir = "/COMMON/CTCL CONTRACTMASTER";
                    FileName = SearchFileName(xWebDir, "MCX-SX-EQ_SCRIPS.BCP");
                    if (FileName == "")
                        throw (new System.Exception("File Not Found On " + xWebDir));
                    DownloadFile(xWebDir + "/" + FileName, FileName);
                }
                else if (vSegment == "MCXFO")
                {
                    xWebDir = "/COMMON/CTCL CONTRACTMASTER";
                    FileName = SearchFileName(xWebDir, "MCX-SX-EDS_SCRIPS.BCP");
                    if (FileName == "")
                        throw (new System.Exception("File Not Found On " + xWebDir));
                    DownloadFile(xWebDir + "/" + FileName, FileName);
                }
            }
            catch (Exception err)
            {
                throw err;
            }
        }


        /// <summary>
        /// Runs one full download: stores the arguments, logs in, then dispatches on the first
        /// characters of xFileType (SPAN, BHAV, CONT or VAR). xSpanFileID is used only for SPAN.
        /// Exceptions from any step are caught here and delivered through the event when it has
        /// subscribers.
        /// </summary>
        public void Request(String xUrl, String xUserName, String xPassword, String xDownloadFilePath, String xFileType, DateTime xDate, String xSegment, Int32 xSpanFileID)
        {
            // One event-args object is filled with either the downloaded file name or the error.
            MCXFileDownloadConfirmation e = new MCXFileDownloadConfirmation();

            this.vUrl = xUrl ;
            this.vUserName = xUserName;
            this.vPassword = xPassword ;
            this.vDownloadFilePath = xDownloadFilePath;
            this.vFileType = xFileType;
            this.vSegment = xSegment;
            this.vDate = xDate;
            // Cleared so that a result from an earlier Request is not reported when this one saves
            // nothing.
            this.vDownloadFileFullName = null;

            try
            {
                // Login runs on every Request, so each call gets a fresh session ID.
                this.Login();
                if (vFileType.Substring(0, 4) == "SPAN")
                {
                    this.GetDownloadRPFFile(xSpanFileID);
                }
                else if (vFileType.Substring(0, 4) == "BHAV")
                {
                    this.GetDownloadBhavCopy();
                }
                else if (vFileType.Substring(0, 4) == "CONT")
                {
                    this.GetDownloadCTCLContractMaster();
                }
                else if (vFileType.Substring(0, 3) == "VAR")
                {
                    this.GetDownloadVarFile();
                }

                // When nothing was downloaded (no file type matched, or the segment has no such
                // file), this is null.
                e.DownloadedFileName = vDownloadFileFullName;
                if (MCXFileDownloadEventHandler != null)
                {
                    // Raised synchronously on the calling thread before Request returns.
                    MCXFileDownloadEventHandler(this,e);
                }
            }
            catch (System.Exception err)
            {
                if (MCXFileDownloadEventHandler != null)
                {
                    // DownloadedFileName stays unset here, because it is assigned only after the
                    // dispatch completes without an exception.
                    e.Error = err;
                    MCXFileDownloadEventHandler(this,e);
                }
                else
                {
                    // With no subscriber to report to, the exception goes to the caller.
                    throw err;
                }
            }
        }

    }

    /// <summary>
    /// After a Request, Error is set on failure; otherwise only DownloadedFileName is set.
    /// </summary>
    public class MCXFileDownloadConfirmation : System.EventArgs
    {
        public String DownloadedFileName;
        public Exception Error;
    }
}
