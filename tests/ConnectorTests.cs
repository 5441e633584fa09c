/*
 * Tests the connector through its public calls and the status string it keeps, which SentStatus
 * returns and CreateMeeting also returns. WithoutServerTests need no network and cover the
 * empty-endpoint path, an empty address and the licence check. ServerTests share one fixture that
 * starts a Python HTTPS mail server as a child process with its own temporary store. Items reads
 * each file in a store/mailbox/folder directory back as one XML item. Because the fixture and its
 * store live for the whole class, each test looks items up by its own subject so results from
 * other tests don't match.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace ExchangeConnector28.Tests
{
    public class WithoutServerTests
    {
        [Fact]
        public void Office365BranchAsksMsalForATokenWithTheShippedEmptySettings()
        {
            var connector = new ExchangeConnector28();
            // An empty serviceEndpoint selects the Office 365 path named by the test. No password
            // or server is needed, because the assertion only checks the error text that comes
            // back from the token request with the empty settings.
            var email = new tExchangeConnectorEmail { username = "alice@localhost", serviceEndpoint = "", recipients = new[] { "bob@localhost" } };
            connector.SendEmail(ref email);
            Assert.Contains("clientSecret", connector.SentStatus()); // MSAL checks the empty secret before the empty client id
        }

        [Fact]
        public void EndPointOfAnEmptyAddressIsEmpty()
        {
            var connector = new ExchangeConnector28();
            // An empty address gives an empty endpoint rather than an exception. The failure shows
            // only in the status, which must not be "OK".
            Assert.Equal("", connector.GetExchangeServiceEndPoint("", ""));
            Assert.NotEqual("OK", connector.SentStatus());
        }

        [Fact]
        public void NoDomainIsLicensedWithoutAKeyFile()
        {
            Assert.False(ExchangeConnector28.licensed_email_domain("alice@localhost"));
        }
    }

    // Runs stubs/exchange_server.py on port 443 with a fresh mail store, its certificate trusted, while the tests that use it run.
    public sealed class ExchangeServer : IDisposable
    {
        /// <summary>
        /// A fresh 32-hex-digit folder under the temp path, so each fixture instance has its own
        /// mail store. Dispose deletes it recursively.
        /// </summary>
        private readonly string store = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly Process process;

        public ExchangeServer() : this(443, true)
        {
        }

        /// <summary>
        /// The public constructor uses port 443 with trust, which the portless Endpoint in
        /// ServerTests relies on. FailuresEndInTheStatus builds a second, untrusted instance on
        /// 8443.
        /// </summary>
        internal ExchangeServer(int port, bool trusted)
        {
            var start = new ProcessStartInfo("python3", $"\"{Script()}\" \"{store}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true };
            process = Process.Start(start);
            // ReadLine blocks until the script prints its first line. Null means its output closed
            // before it listened, so construction fails here instead of tests hitting a closed
            // port.
            if (process.StandardOutput.ReadLine() == null) // its first line comes once it listens
            {
                throw new InvalidOperationException("The Exchange stand-in did not start.");
            }
            if (trusted)
            {
                // The certificate file the script wrote into the store is added to the user's
                // trust store. WaitForExit ensures the trust is in place before any test connects.
                Process.Start(new ProcessStartInfo("cert-sync", $"--quiet --user \"{Path.Combine(store, "cert.pem")}\"") { UseShellExecute = false }).WaitForExit();
            }
        }

        private static string Script([CallerFilePath] string source = "")
        {
            // CallerFilePath fills source with this source file's path at compile time, so the
            // script is found next to the tests folder whatever the working directory is. That
            // path must still exist where the tests run.
            return Path.Combine(Path.GetDirectoryName(source), "..", "stubs", "exchange_server.py");
        }

        // The items in one mailbox's folder with the given subject.
        public XElement[] Items(string mailbox, string folder, string subject)
        {
            string path = Path.Combine(store, mailbox, folder);
            // A folder that was never created gives an empty array instead of
            // DirectoryNotFoundException, so the Empty assertions work for untouched mailboxes.
            // Every file needs a Subject element, or .Value throws.
            return (Directory.Exists(path) ? Directory.GetFiles(path) : new string[0]).Select(XElement.Load)
                .Where(item => item.Element(ServerTests.T + "Subject").Value == subject).ToArray();
        }

        public void Dispose()
        {
            // The process is killed before the store is deleted, since the running server may
            // still be using files inside it.
            process.Kill();
            Directory.Delete(store, true);
        }
    }

    public class ServerTests : IClassFixture<ExchangeServer>
    {
        internal static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";
        /// <summary>
        /// No port, so this addresses the default fixture on 443. EndPointIsFoundByAutodiscover
        /// expects autodiscover to return exactly this string.
        /// </summary>
        private const string Endpoint = "https://localhost/EWS/Exchange.asmx";
        private readonly ExchangeServer server;
        /// <summary>
        /// xUnit creates a new ServerTests instance for every test, so each test gets a fresh
        /// connector and status while the server fixture is shared.
        /// </summary>
        private readonly ExchangeConnector28 connector = new ExchangeConnector28();

        public ServerTests(ExchangeServer server)
        {
            this.server = server;
        }

        private static tExchangeConnectorEmail Email(string subject, params string[] recipients)
        {
            return new tExchangeConnectorEmail { username = "alice@localhost", password = "secret", serviceEndpoint = Endpoint, recipients = recipients, subject = subject, body = "<p>Body of " + subject + "</p>" };
        }

        /// <summary>
        /// Only startMonth varies, so FailuresEndInTheStatus can pass 13. The end is fixed at
        /// 2027-01-06 10:15, so with startMonth 1 the meeting runs from 9:30 on the 5th, 24 hours
        /// 45 minutes.
        /// </summary>
        private static tExchangeConnectorMeeting Meeting(string subject, int startMonth)
        {
            return new tExchangeConnectorMeeting
            {
                username = "alice@localhost", password = "secret", serviceEndpoint = Endpoint, subject = subject, body = "agenda", location = "Room 1",
                requiredAttendees = new[] { "bob@localhost" }, optionalAttendees = new[] { "carol@localhost" },
                startYear = 2027, startMonth = startMonth, startDay = 5, startHour = 9, startMinute = 30,
                endYear = 2027, endMonth = 1, endDay = 6, endHour = 10, endMinute = 15
            };
        }

        [Fact]
        public void EndPointIsFoundByAutodiscover()
        {
            Assert.Equal(Endpoint, connector.GetExchangeServiceEndPoint("alice@localhost", "secret"));
            Assert.Equal("OK", connector.SentStatus());
        }

        [Fact]
        public void SendEmailDeliversToEveryRecipientAndKeepsACopyInSentItems()
        {
            string first = Path.GetTempFileName(), second = Path.GetTempFileName();
            File.WriteAllText(first, "first file");
            File.WriteAllText(second, "second file");
            var email = Email("Report", "bob@localhost", "carol@localhost");
            email.recipientsCC = new[] { "dave@localhost" };
            email.recipientsBCC = new[] { "erin@localhost" };
            // A single reply-to address is a string here, unlike the recipient arrays.
            email.replyTo = "desk@localhost";
            email.attachmentFiles = new[] { first, second };
            connector.SendEmail(ref email);

            Assert.Equal("OK", connector.SentStatus());
            foreach (string recipient in new[] { "bob", "carol", "dave", "erin" })
            {
                Assert.Single(server.Items(recipient + "@localhost", "inbox", "Report"));
            }
            XElement copy = Assert.Single(server.Items("alice@localhost", "sentitems", "Report"));
            string body = copy.Element(T + "Body").Value;
            // The saved body must start with the caller's HTML and also hold the demo notice, so
            // the notice has to come after the original body, not replace it.
            Assert.StartsWith(email.body, body);
            Assert.Contains("DEMO VERSION", body);
            // Each attachment is read as ContentId:decoded content. The expected ids 001 and 002
            // show numbering from one in three digits, in the order of attachmentFiles.
            var attachments = copy.Descendants(T + "FileAttachment").Select(a => a.Element(T + "ContentId").Value + ":" + Encoding.UTF8.GetString(Convert.FromBase64String(a.Element(T + "Content").Value)));
            Assert.Equal(new[] { "001:first file", "002:second file" }, attachments);
        }

        [Fact]
        public void SendEmailNoCopyToSentDeliversWithoutACopy()
        {
            var email = Email("No trace", "bob@localhost");
            connector.SendEmailNoCopyToSent(ref email);
            Assert.Equal("OK", connector.SentStatus());
            Assert.Single(server.Items("bob@localhost", "inbox", "No trace"));
            Assert.Empty(server.Items("alice@localhost", "sentitems", "No trace"));
        }

        [Fact]
        public void SaveEmailToDraftsHidesTheBodyAndSendsNothing()
        {
            var email = Email("Draft", "bob@localhost");
            connector.SaveEmailToDrafts(ref email);
            Assert.Equal("OK", connector.SentStatus());
            string body = Assert.Single(server.Items("alice@localhost", "drafts", "Draft")).Element(T + "Body").Value;
            Assert.DoesNotContain(email.body, body);
            Assert.Contains("Email body is hidden", body);
            Assert.Empty(server.Items("bob@localhost", "inbox", "Draft"));
        }

        [Fact]
        public void CreateMeetingFillsTheCalendarAndInvitesTheAttendees()
        {
            var meeting = Meeting("Planning", 1);
            Assert.Equal("OK", connector.CreateMeeting(ref meeting));
            XElement saved = Assert.Single(server.Items("alice@localhost", "calendar", "Planning"));
            // The local times are converted with ToUniversalTime because the saved Start and End
            // are written in UTC with a Z suffix. DateTime equality compares ticks only, so the
            // differing Kind values don't matter.
            Assert.Equal(new DateTime(2027, 1, 5, 9, 30, 0).ToUniversalTime(), (DateTime)saved.Element(T + "Start"));
            Assert.Equal(new DateTime(2027, 1, 6, 10, 15, 0).ToUniversalTime(), (DateTime)saved.Element(T + "End"));
            Assert.Equal("Room 1", saved.Element(T + "Location").Value);
            Assert.Single(server.Items("bob@localhost", "inbox", "Planning"));
            Assert.Single(server.Items("carol@localhost", "inbox", "Planning"));

            var allDay = Meeting("Offsite", 1);
            allDay.isAllDayEvent = true;
            Assert.Equal("OK", connector.CreateMeeting(ref allDay));
            saved = Assert.Single(server.Items("alice@localhost", "calendar", "Offsite"));
            // With isAllDayEvent the times are expected to drop to midnight: start 2027-01-05
            // 00:00 and end 2027-01-07 00:00. The end is the midnight after the 6th, so the last
            // day is included.
            Assert.Equal(new DateTime(2027, 1, 5).ToUniversalTime(), (DateTime)saved.Element(T + "Start"));
            Assert.Equal(new DateTime(2027, 1, 7).ToUniversalTime(), (DateTime)saved.Element(T + "End"));
        }

        [Fact]
        public void FailuresEndInTheStatus()
        {
            var noRecipient = Email("Nobody");
            connector.SendEmail(ref noRecipient);
            // No recipients ends in this exact status, and nothing may reach sent items.
            Assert.Equal("At least one recipient is required.", connector.SentStatus());
            Assert.Empty(server.Items("alice@localhost", "sentitems", "Nobody"));

            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
            var missingFile = Email("Missing file", "bob@localhost");
            missingFile.attachmentFiles = new[] { missing };
            connector.SendEmail(ref missingFile);
            // A missing attachment file must fail the send, and the status must name the missing
            // path.
            Assert.Contains(missing, connector.SentStatus());

            var badMonth = Meeting("Bad month", 13);
            string status = connector.CreateMeeting(ref badMonth);
            Assert.NotEqual("OK", status);
            // Month 13 can't form a date. The returned string and SentStatus must be the same
            // failure text, and nothing may be saved in the calendar.
            Assert.Equal(connector.SentStatus(), status);
            Assert.Empty(server.Items("alice@localhost", "calendar", "Bad month"));

            // The 8443 server's certificate is never added to the trust store, so the TLS
            // handshake fails. The test expects the status to carry the TrustFailure name and no
            // delivery to happen.
            using (var untrusted = new ExchangeServer(8443, false))
            {
                var email = Email("Untrusted", "bob@localhost");
                email.serviceEndpoint = "https://localhost:8443/EWS/Exchange.asmx";
                connector.SendEmail(ref email);
                Assert.Contains("TrustFailure", connector.SentStatus());
                Assert.Empty(untrusted.Items("bob@localhost", "inbox", "Untrusted"));
            }
        }

        [Fact]
        public void WithoutAUserNameTheDefaultCredentialsGoToTheServer()
        {
            var email = Email("Default credentials", "bob@localhost");
            // Null credentials are expected to switch the connector to the default credentials,
            // for both mail and meetings. The server then answers 401, and the WebException
            // message becomes the status.
            email.username = email.password = null;
            connector.SendEmail(ref email);
            Assert.Equal("The remote server returned an error: (401) Unauthorized.", connector.SentStatus()); // the stand-in takes Basic alone

            var meeting = Meeting("Default credentials", 1);
            meeting.username = meeting.password = null;
            Assert.Equal("The remote server returned an error: (401) Unauthorized.", connector.CreateMeeting(ref meeting));
        }

        [Fact]
        public void DebugMailToSupportCarriesTheLicenceLookupNotes()
        {
            // The DEBUG subject to the support address is expected to add the licence lookup notes
            // to the delivered body, while the send still ends in "OK".
            var email = Email("DEBUG", "support@vendor.example");
            connector.SendEmail(ref email);
            Assert.Equal("OK", connector.SentStatus());
            Assert.Contains("Looking for license in file", Assert.Single(server.Items("support@vendor.example", "inbox", "DEBUG")).Element(T + "Body").Value);
        }
    }
}
