/*
 * Runs MCXFTPFILEDownload.Request against a PortalServer on a free loopback port, giving each test
 * its own temporary tree: a PORTAL folder that is served and an OUT folder that receives
 * downloads. The constructor builds both folders and starts the server. Put seeds a file at a
 * portal path, Fetch captures the last confirmation raised by the event, and AssertDownloaded
 * checks the reported name and the saved contents. Dispose stops the server before deleting the
 * tree. The tests cover which portal folder and file name each segment and file type is expected
 * to pick, and how failures are reported.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using McxPortal;
using WINDOW_TEST;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test serves its own folder tree through the portal stand-in and fetches from it
    /// through MCXFTPFILEDownload.Request.
    /// </summary>
    public class DownloadTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly string portal, folder, url;
        readonly PortalServer server;

        public DownloadTests()
        {
            portal = Path.Combine(root, "PORTAL");
            folder = Path.Combine(root, "OUT");
            Directory.CreateDirectory(portal);
            Directory.CreateDirectory(folder);
            // Binding to port 0 lets the OS choose a free port. The probe is stopped so the
            // portal's listener can take that same number.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new PortalServer(port, portal, "user", "pw");
            server.Start();
            url = "http://127.0.0.1:" + port;
        }

        public void Dispose()
        {
            // Closing the listener first makes the portal's blocking GetContext call fail, which
            // ends its serving thread before the served tree is deleted.
            server.Stop();
            Directory.Delete(root, true);
        }

        void Put(string webPath, string text)
        {
            // webPath keeps its '/' separators, and CreateDirectory makes every missing level, for
            // example COMMON/RPFFILE/2023/MAY for an MCX span file.
            string path = Path.Combine(portal, webPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Returns the last confirmation raised during Request, or null if none was raised. By
        /// default it passes span id 0 and the correct password.
        /// </summary>
        MCXFileDownloadConfirmation Fetch(string fileType, DateTime date, string segment, int spanFileId = 0, string password = "pw")
        {
            MCXFileDownloadConfirmation result = null;
            MCXFTPFILEDownload download = new MCXFTPFILEDownload();
            download.MCXFileDownloadEventHandler += (sender, e) => result = e;
            download.Request(url, "user", password, folder, fileType, date, segment, spanFileId);
            return result;
        }

        void AssertDownloaded(MCXFileDownloadConfirmation e, string name, string text)
        {
            Assert.Null(e.Error);
            // The expected path joins folder and name with a literal backslash rather than
            // Path.Combine, so the exact string reported by Request is pinned.
            Assert.Equal(folder + @"\" + name, e.DownloadedFileName);
            Assert.Equal(text, File.ReadAllText(Path.Combine(folder, name)));
        }

        static string Month(DateTime date)
        {
            // Gives the current culture's three-letter month in upper case, for example MAY for 10
            // May 2023, matching the month folders on the portal.
            return date.ToString("MMM").ToUpper();
        }

        // A year ago has today's month and day number, yet is not today.
        [Theory]
        [InlineData("MCX", "COMMON/RPFFILE/{0:yyyy}/{1}/", "MCXRPF-")]
        [InlineData("MCXCD", "COMMON/RPF FILE/YEAR {0:yyyy}/{1}/{0:ddMMyyyy}/", "MCX-SXCCLRPF-")]
        [InlineData("MCXFO", "COMMON/RPFFILES/", "MCX-SXCCL-EDSRPF-")]
        public void SpanForAPastDateFetchesTheEFile(string segment, string webDir, string prefix)
        {
            DateTime date = DateTime.Now.AddYears(-1);
            // The file carries id 02 while Fetch passes 7, so for a past date the E file is
            // expected to be found without matching the id.
            string name = prefix + date.ToString("yyyyMMdd") + "-1530-02-E.SPN";
            // In webDir, {0} formats the date and {1} takes the month name. For MCXCD in May 2023
            // this gives COMMON/RPF FILE/YEAR 2023/MAY/10052023/.
            Put(string.Format(webDir, date, Month(date)) + name, "span");
            AssertDownloaded(Fetch("SPAN", date, segment, 7), name, "span");
        }

        [Theory]
        [InlineData("MCXFO", "COMMON/RPFFILES/", "MCX-SXCCL-EDSRPF-")]
        [InlineData("MCXCD", "COMMON/RPF FILE/", "MCX-SXCCLRPF-")]
        public void SpanForTodayFetchesTheIFileWithTheGivenId(string segment, string webDir, string prefix)
        {
            DateTime date = DateTime.Now;
            string name = prefix + date.ToString("yyyyMMdd") + "-1530-07-I.SPN";
            Put(webDir + prefix + date.ToString("yyyyMMdd") + "-1200-03-I.SPN", "other id");
            Put(webDir + name, "span");
            AssertDownloaded(Fetch("SPAN", date, segment, 7), name, "span");
        }

        [Fact]
        public void BhavCopyForMcxTakesTheAprilToMarchYearFolder()
        {
            DateTime date = new DateTime(2023, 5, 10);
            // The same name sits under both 2022-2023 and 2023-2024. Because 10 May 2023 falls
            // after March, only the 2023-2024 copy is expected.
            Put("COMMON/BHAVCOPY/2022-2023/" + Month(date) + "/MCX_MS20230510.CSV", "calendar year");
            Put("COMMON/BHAVCOPY/2023-2024/" + Month(date) + "/MCX_MS20230510.CSV", "bhav");
            AssertDownloaded(Fetch("BHAV", date, "MCX"), "MCX_MS20230510.CSV", "bhav");
        }

        [Fact]
        public void ContractMasterForMcx()
        {
            Put("COMMON/CONTRACT MASTER/CTCLCONTRACTMASTER/MCXSCRIPS.BCP", "scrips");
            AssertDownloaded(Fetch("CONT", DateTime.Now, "MCX"), "MCXSCRIPS.BCP", "scrips");
        }

        [Fact]
        public void VarFileForMcxeq()
        {
            DateTime date = new DateTime(2024, 1, 5);
            Put("COMMON/VAR FILES/MCX-SX-EQ_VAR-20240105-01-I.CSV", "var");
            AssertDownloaded(Fetch("VAR FILE", date, "MCXEQ"), "MCX-SX-EQ_VAR-20240105-01-I.CSV", "var");
        }

        [Fact]
        public void RepeatRequestThatDownloadsNothingReportsNoFile()
        {
            Put("COMMON/CONTRACT MASTER/CTCLCONTRACTMASTER/MCXSCRIPS.BCP", "scrips");
            MCXFileDownloadConfirmation result = null;
            MCXFTPFILEDownload download = new MCXFTPFILEDownload();
            download.MCXFileDownloadEventHandler += (sender, e) => result = e;
            // One instance first downloads the contract master and then asks for a VAR file that
            // the portal does not have. The final confirmation is expected to carry neither an
            // error nor a name.
            download.Request(url, "user", "pw", folder, "CONT", DateTime.Now, "MCX", 0);
            download.Request(url, "user", "pw", folder, "VAR FILE", DateTime.Now, "MCX", 0);
            Assert.Null(result.Error);
            Assert.Null(result.DownloadedFileName);
        }

        // Error paths: reported through Error with a subscriber, thrown without one.

        [Fact]
        public void WrongPasswordReportsErrorAndSavesNothing()
        {
            Put("COMMON/CONTRACT MASTER/CTCLCONTRACTMASTER/MCXSCRIPS.BCP", "scrips");
            // With the wrong password the portal's login reply holds no sessionid. The test
            // expects an error and an empty output folder.
            Assert.NotNull(Fetch("CONT", DateTime.Now, "MCX", password: "bad").Error);
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void FileNotOnThePortalReportsError()
        {
            // Only an empty COMMON folder exists, so every List or Download below it gets a 404.
            // The confirmation must then carry an Error and no file name.
            Directory.CreateDirectory(Path.Combine(portal, "COMMON"));
            MCXFileDownloadConfirmation e = Fetch("BHAV", new DateTime(2024, 1, 5), "MCXFO");
            Assert.NotNull(e.Error);
            Assert.Null(e.DownloadedFileName);
        }

        [Fact]
        public void WithoutSubscriberTheErrorIsThrown()
        {
            // With no handler attached, the failure is expected to escape Request. ThrowsAny
            // accepts any exception type.
            Assert.ThrowsAny<Exception>(() => new MCXFTPFILEDownload().Request(url, "user", "bad", folder, "BHAV", DateTime.Now, "MCXFO", 0));
        }
    }
}
