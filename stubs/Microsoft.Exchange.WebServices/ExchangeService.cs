// Stands in for the EWS client library (Microsoft.Exchange.WebServices), which the package registry does not serve.
// Only the members that ExchangeConnector28 calls; they speak the SOAP of ../shared/ews-wire.md over HTTPS.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1 }
    public enum ConnectingIdType { SmtpAddress }
    public enum WellKnownFolderName { Drafts }
    public enum SendInvitationsMode { SendToAllAndSaveCopy }

    public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);

    public abstract class ExchangeCredentials
    {
        internal abstract void Apply(HttpWebRequest request);
    }

    public class WebCredentials : ExchangeCredentials
    {
        private readonly NetworkCredential credential;

        public WebCredentials(string username, string password)
        {
            credential = new NetworkCredential(username, password);
        }

        internal override void Apply(HttpWebRequest request)
        {
            request.Credentials = credential;
        }
    }

    public class OAuthCredentials : ExchangeCredentials
    {
        private readonly string token;

        public OAuthCredentials(string token)
        {
            this.token = token;
        }

        internal override void Apply(HttpWebRequest request)
        {
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
        }
    }

    public class ImpersonatedUserId
    {
        internal readonly string SmtpAddress;

        /// <summary>
        /// The id type is ignored, and the id is always sent as an SMTP address. The EWS managed
        /// API uses the id type to pick which ConnectingSID child element it sends.
        /// </summary>
        public ImpersonatedUserId(ConnectingIdType idType, string id)
        {
            SmtpAddress = id;
        }
    }

    public class ExchangeService
    {
        internal static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        internal static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        internal static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        private static readonly XNamespace AutodiscoverRequest = "http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006";
        private const string AutodiscoverResponse = "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a";

        private readonly ExchangeVersion version;

        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
            version = requestedServerVersion;
        }

        public ExchangeCredentials Credentials { get; set; }
        public bool UseDefaultCredentials { get; set; }
        public Uri Url { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }
        public IDictionary<string, string> HttpHeaders { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Only the address's domain and autodiscover.&lt;domain&gt; are tried here, each by an
        /// HTTPS POST, and failures end in InvalidOperationException. The EWS managed API also
        /// tries further lookups, such as an HTTP redirect and a DNS SRV record, and throws its own
        /// Autodiscover exception types.
        /// </summary>
        public void AutodiscoverUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrlCallback)
        {
            string[] parts = emailAddress.Split('@');
            if (parts.Length != 2)
            {
                throw new FormatException("'" + emailAddress + "' is not a valid e-mail address.");
            }
            XElement request = new XElement(AutodiscoverRequest + "Autodiscover",
                new XElement(AutodiscoverRequest + "Request",
                    new XElement(AutodiscoverRequest + "EMailAddress", emailAddress),
                    new XElement(AutodiscoverRequest + "AcceptableResponseSchema", AutodiscoverResponse)));
            string failure = "";
            foreach (string host in new[] { parts[1], "autodiscover." + parts[1] })
            {
                Uri url = new Uri("https://" + host + "/autodiscover/autodiscover.xml");
                try
                {
                    // A redirection is followed only while the caller's callback accepts it.
                    for (int hop = 0; hop < 10; hop++)
                    {
                        using (HttpWebResponse response = Post(url, request))
                        {
                            if ((int)response.StatusCode / 100 == 3)
                            {
                                string location = response.Headers[HttpResponseHeader.Location];
                                if (location == null || !validateRedirectionUrlCallback(location))
                                {
                                    throw new InvalidOperationException("The redirection to " + location + " was refused.");
                                }
                                url = new Uri(location);
                                continue;
                            }
                            XElement ewsUrl = XDocument.Load(response.GetResponseStream()).Descendants(XName.Get("EwsUrl", AutodiscoverResponse)).FirstOrDefault();
                            if (ewsUrl == null)
                            {
                                throw new InvalidOperationException(url + " gave no EwsUrl");
                            }
                            Url = new Uri(ewsUrl.Value.Trim());
                            return;
                        }
                    }
                }
                catch (Exception ex) when (ex is WebException || ex is InvalidOperationException || ex is System.Xml.XmlException)
                {
                    failure = ex.Message;
                }
            }
            throw new InvalidOperationException("The Autodiscover service couldn't be located for " + emailAddress + ": " + failure);
        }

        // Sends one operation in a SOAP envelope to Url and returns the answer's body; an EWS error is thrown with its MessageText.
        internal XElement Call(XElement operation)
        {
            XElement header = new XElement(Soap + "Header", new XElement(Types + "RequestServerVersion", new XAttribute("Version", version.ToString())));
            if (ImpersonatedUserId != null)
            {
                header.Add(new XElement(Types + "ExchangeImpersonation",
                    new XElement(Types + "ConnectingSID", new XElement(Types + "SmtpAddress", ImpersonatedUserId.SmtpAddress))));
            }
            XElement envelope = new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", Soap), new XAttribute(XNamespace.Xmlns + "t", Types), new XAttribute(XNamespace.Xmlns + "m", Messages),
                header, new XElement(Soap + "Body", operation));
            XElement body;
            using (HttpWebResponse response = Post(Url, envelope))
            {
                body = XDocument.Load(response.GetResponseStream()).Root.Element(Soap + "Body");
            }
            XElement message = body.Descendants().First(e => e.Attribute("ResponseClass") != null);
            // An error response class throws InvalidOperationException with only the message text.
            // The EWS managed API throws ServiceResponseException, which also carries the error
            // code.
            if ((string)message.Attribute("ResponseClass") == "Error")
            {
                throw new InvalidOperationException((string)message.Element(Messages + "MessageText"));
            }
            return message;
        }

        private HttpWebResponse Post(Uri url, XElement content)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.AllowAutoRedirect = false;
            if (UseDefaultCredentials)
            {
                request.UseDefaultCredentials = true;
            }
            else if (Credentials != null)
            {
                Credentials.Apply(request);
            }
            foreach (KeyValuePair<string, string> header in HttpHeaders)
            {
                request.Headers[header.Key] = header.Value;
            }
            byte[] data = Encoding.UTF8.GetBytes(content.ToString(SaveOptions.DisableFormatting));
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            return (HttpWebResponse)request.GetResponse();
        }
    }

    public class MessageBody
    {
        internal readonly string Text;

        public MessageBody(string text)
        {
            Text = text;
        }
    }

    public class EmailAddressCollection : List<string>
    {
    }

    public class AttendeeCollection : List<string>
    {
    }

    public class FileAttachment
    {
        internal readonly string FileName;

        internal FileAttachment(string fileName)
        {
            FileName = fileName;
        }

        public string ContentId { get; set; }
    }

    public class AttachmentCollection : List<FileAttachment>
    {
        public FileAttachment AddFileAttachment(string fileName)
        {
            FileAttachment attachment = new FileAttachment(fileName);
            Add(attachment);
            return attachment;
        }
    }

    public abstract class Item
    {
        private readonly ExchangeService service;

        protected Item(ExchangeService service)
        {
            this.service = service;
        }

        public string Subject { get; set; }
        public MessageBody Body { get; set; }
        public AttachmentCollection Attachments { get; } = new AttachmentCollection();

        // The item's own elements, after Subject, Body and Attachments.
        internal abstract IEnumerable<XElement> Fields();

        internal static XElement Addresses(string name, IEnumerable<string> addresses, bool asAttendees)
        {
            if (!addresses.Any())
            {
                return null;
            }
            return new XElement(ExchangeService.Types + name, addresses.Select(address =>
            {
                XElement mailbox = new XElement(ExchangeService.Types + "Mailbox", new XElement(ExchangeService.Types + "EmailAddress", address));
                return asAttendees ? new XElement(ExchangeService.Types + "Attendee", mailbox) : mailbox;
            }));
        }

        // Posts CreateItem with the given disposition attribute, saving into folder when it is not null.
        internal void Create(string elementName, XAttribute disposition, string folder)
        {
            XNamespace t = ExchangeService.Types;
            XElement attachments = null;
            if (Attachments.Count > 0)
            {
                attachments = new XElement(t + "Attachments", Attachments.Select(a => new XElement(t + "FileAttachment",
                    new XElement(t + "Name", Path.GetFileName(a.FileName)),
                    new XElement(t + "ContentId", a.ContentId),
                    new XElement(t + "Content", Convert.ToBase64String(File.ReadAllBytes(a.FileName))))));
            }
            XElement item = new XElement(t + elementName,
                new XElement(t + "Subject", Subject),
                Body == null ? null : new XElement(t + "Body", new XAttribute("BodyType", "HTML"), Body.Text),
                attachments,
                Fields());
            service.Call(new XElement(ExchangeService.Messages + "CreateItem", disposition,
                folder == null ? null : new XElement(ExchangeService.Messages + "SavedItemFolderId",
                    new XElement(t + "DistinguishedFolderId", new XAttribute("Id", folder))),
                new XElement(ExchangeService.Messages + "Items", item)));
        }
    }

    public class EmailMessage : Item
    {
        public EmailMessage(ExchangeService service) : base(service)
        {
        }

        public EmailAddressCollection ToRecipients { get; } = new EmailAddressCollection();
        public EmailAddressCollection CcRecipients { get; } = new EmailAddressCollection();
        public EmailAddressCollection BccRecipients { get; } = new EmailAddressCollection();
        public EmailAddressCollection ReplyTo { get; } = new EmailAddressCollection();

        internal override IEnumerable<XElement> Fields()
        {
            yield return Addresses("ToRecipients", ToRecipients, false);
            yield return Addresses("CcRecipients", CcRecipients, false);
            yield return Addresses("BccRecipients", BccRecipients, false);
            yield return Addresses("ReplyTo", ReplyTo, false);
        }

        public void SendAndSaveCopy()
        {
            Create("Message", new XAttribute("MessageDisposition", "SendAndSaveCopy"), "sentitems");
        }

        public void Send()
        {
            Create("Message", new XAttribute("MessageDisposition", "SendOnly"), null);
        }

        /// <summary>
        /// The folder argument is ignored, and the message always goes to drafts. The EWS managed
        /// API saves into the folder it is given.
        /// </summary>
        public void Save(WellKnownFolderName parentFolderName)
        {
            Create("Message", new XAttribute("MessageDisposition", "SaveOnly"), "drafts");
        }
    }

    public class Appointment : Item
    {
        public Appointment(ExchangeService service) : base(service)
        {
        }

        public AttendeeCollection RequiredAttendees { get; } = new AttendeeCollection();
        public AttendeeCollection OptionalAttendees { get; } = new AttendeeCollection();
        public string Location { get; set; }
        public bool IsAllDayEvent { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }

        internal override IEnumerable<XElement> Fields()
        {
            yield return new XElement(ExchangeService.Types + "Start", UtcText(Start));
            yield return new XElement(ExchangeService.Types + "End", UtcText(End));
            yield return new XElement(ExchangeService.Types + "IsAllDayEvent", IsAllDayEvent ? "true" : "false");
            yield return new XElement(ExchangeService.Types + "Location", Location);
            yield return Addresses("RequiredAttendees", RequiredAttendees, true);
            yield return Addresses("OptionalAttendees", OptionalAttendees, true);
        }

        private static string UtcText(DateTime time)
        {
            return time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        public void Save(SendInvitationsMode sendInvitationsMode)
        {
            Create("CalendarItem", new XAttribute("SendMeetingInvitations", sendInvitationsMode.ToString()), "calendar");
        }
    }
}
