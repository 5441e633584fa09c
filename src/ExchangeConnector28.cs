/*
 * Sends email, saves drafts and creates meetings through Exchange Web Services for COM callers,
 * and finds an Exchange endpoint through Autodiscover. Each mail or meeting call builds its own
 * ExchangeService. With no endpoint, or the Exchange Online one, it uses an app-only OAuth token
 * with impersonation; otherwise it uses a username and password, or the current Windows user,
 * against the given endpoint. A license check hashes the sender's mail domain and looks for it in
 * a key file beside the assembly; without a match, demo text is added to bodies. The send, draft,
 * meeting and endpoint calls reset sException to "OK", overwrite it with any caught exception
 * message, and SentStatus reads it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

using Microsoft.Exchange.WebServices.Data;
using Microsoft.Identity.Client;

namespace ExchangeConnector28
{
    /// <summary>
    /// ClassInterfaceType.None makes COM clients see only the members of IExchangeConnector28, so
    /// public methods such as SendEmail_private and GetAccessToken can be called from .NET but not
    /// through COM dispatch.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None), ProgId("ExchangeConnector28"), Guid("98793D65-80F4-4888-A0CD-0EADB1E904A7")]

    public class ExchangeConnector28 : IExchangeConnector28
    {
        /// <summary>
        /// Per-instance status text: "OK" after a successful call, otherwise the last caught
        /// exception message; callers read it through SentStatus or the CreateMeeting return value.
        /// </summary>
        public string sException;

        /// <summary>
        /// Trims both inputs, and a username that is empty after trimming switches to the current
        /// user's default credentials. Autodiscover runs on the username as an email address and
        /// follows redirects only where RedirectionUrlValidationCallback allows. It returns the
        /// resolved EWS URL, or "" with the message in sException on any failure.
        /// </summary>
        public string GetExchangeServiceEndPoint(
            string epusername, 
            string eppassword)
        {

            try
            {
                //Get Service endPoint

                sException = "OK";
                // The callback is set on the static ServicePointManager, so it governs certificate
                // checks for every later HTTPS request in the process, not just this service.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CertificateValidationCallBack);
                ExchangeService service = new ExchangeService(ExchangeVersion.Exchange2007_SP1);

                if (!string.IsNullOrEmpty(epusername))
                {
                    epusername = epusername.Trim();
                }
                if (!string.IsNullOrEmpty(eppassword))
                {
                    eppassword = eppassword.Trim();
                }

                // Tested after trimming, so a username made only of spaces also takes the
                // default-credentials path.
                if (string.IsNullOrEmpty(epusername))
                {
                    service.UseDefaultCredentials = true;
                }
                else
                {
                    service.Credentials = new WebCredentials(epusername, eppassword);
                }
                // The lambda captures the trimmed username, so redirect hosts are compared against
                // its domain.
                service.AutodiscoverUrl(epusername, redirectionUrl => RedirectionUrlValidationCallback(redirectionUrl, epusername));
                return service.Url.ToString();
            }
            catch (Exception ex)
            {
                sException = ex.Message;
                return "";
            }
        }

        /// <summary>
        /// Shared body of SendEmail, SendEmailNoCopyToSent and SaveEmailToDrafts; eMode picks the
        /// final action. Steps run in order: connection setup, recipients and subject, the license
        /// check that decides the body, attachments, then the action. Any exception stops the
        /// remaining steps and leaves its message in sException, so nothing is sent if setup fails.
        /// </summary>
        public void SendEmail_private(
            ref tExchangeConnectorEmail myEmail,
            string eMode)
        {
            try
            {
                // This is a process-wide setting: it forces TLS 1.2 for all later
                // ServicePointManager connections, including CreateMeeting calls made afterwards.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                sException = "OK";

                // The identity whose mail domain decides licensing; whichever connection branch
                // runs sets it.
                string userForCcLicense_check = "";

                ExchangeService service = new ExchangeService(ExchangeVersion.Exchange2007_SP1);

                // The comparison lowercases the endpoint but does not trim it, so a value that
                // differs from the Exchange Online URL only in case takes this branch, while one
                // with surrounding spaces takes the other.
                if (
                    string.IsNullOrEmpty(myEmail.serviceEndpoint) ||
                    myEmail.serviceEndpoint.ToLower() == "https://outlook.office365.com/ews/exchange.asmx"
                    )
                {
                    // for all users on office365
                    // All users might be from one Azure active directory

                    string sAccessToken = GetAccessToken();

                    service.Credentials = new OAuthCredentials(sAccessToken);

                    // Use impersonation to access mailboxes in the organization.
                    service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, myEmail.username.Trim());

                    // X-AnchorMailbox routes the request to the impersonated mailbox; it and
                    // ImpersonatedUserId both use the trimmed username.
                    service.HttpHeaders.Add("X-AnchorMailbox", myEmail.username.Trim());
                    service.Url = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");

                    userForCcLicense_check = myEmail.username.Trim();

                } 
                else
                {
                    //The certificate authority is invalid or incorrect error
                    System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CertificateValidationCallBack);

                    // With an empty username, UseDefaultCredentials below overrides these
                    // credentials, so only the null-tolerant ?.Trim() calls matter in that case.
                    service.Credentials = new WebCredentials(myEmail.username?.Trim(), myEmail.password?.Trim());

                    //Path to exchange
                    service.Url = new Uri(myEmail.serviceEndpoint.Trim());

                    if (string.IsNullOrEmpty(myEmail.username))
                    {
                        service.UseDefaultCredentials = true;
                        // Environment.UserDomainName is a Windows domain name, normally with no
                        // '@', so licensed_email_domain cannot take a mail domain from it and
                        // reports unlicensed.
                        userForCcLicense_check = Environment.UserDomainName;
                    }
                    else
                    {
                        userForCcLicense_check = myEmail.username.Trim();
                    }
                }

                EmailMessage email = new EmailMessage(service);

                if (myEmail.recipients != null)
                {
                    foreach (string eachRecipient in myEmail.recipients)
                    {
                        email.ToRecipients.Add(eachRecipient);
                    }
                }

                if (myEmail.recipientsCC != null)
                {
                    foreach (string eachRecipient in myEmail.recipientsCC)
                    {
                        email.CcRecipients.Add(eachRecipient);
                    }
                }

                if (myEmail.recipientsBCC != null)
                {
                    foreach (string eachRecipient in myEmail.recipientsBCC)
                    {
                        email.BccRecipients.Add(eachRecipient);
                    }
                }

                if (!string.IsNullOrEmpty(myEmail.replyTo))
                {
                    email.ReplyTo.Add(myEmail.replyTo);
                }

                email.Subject = myEmail.subject;

                //DEMO VERSION
                bool licensed = false;

                licensed = licensed_email_domain(userForCcLicense_check);

                // A Reply-To address must also be on a licensed domain; both checks must pass for
                // the body to be sent unchanged.
                if (licensed && !string.IsNullOrEmpty(myEmail.replyTo))
                {
                    licensed = licensed_email_domain(myEmail.replyTo);
                }


                if (licensed)
                {
                    email.Body = new MessageBody(myEmail.body);
                }
                else
                {
                    // Only an unlicensed message whose subject is exactly "DEBUG" and whose first
                    // To address is the fixed support address also gets sDebugInfo, the collected
                    // license and OAuth lookup trace.
                    if (
                        myEmail.subject == "DEBUG"
                        &&
                        myEmail.recipients[0] == "support@vendor.example"
                        )
                    {
                        email.Body = new MessageBody(myEmail.body + DemoText() + sDebugInfo);
                    } 
                    else
                    {
                        email.Body = new MessageBody(myEmail.body + DemoText());
                    }
               }

                // Each attachment gets a ContentId from the collection count right after it is
                // added, zero-padded to three digits: the first file gets "001", the twelfth
                // "012".
                if (myEmail.attachmentFiles != null)
                {
                    foreach (var eachFile in myEmail.attachmentFiles)
                    {
                        email.Attachments.AddFileAttachment(eachFile);
                        int fid = email.Attachments.Count();
                        email.Attachments[fid - 1].ContentId = fid.ToString().PadLeft(3, '0');
                    }
                }

                // The three checks are independent and exact; an eMode that matches none of them
                // builds the message but neither sends nor saves it, and sException stays "OK".
                if (eMode == "SendAndSaveCopy")
                {
                    email.SendAndSaveCopy();
                }
                if (eMode == "Send")
                {
                    email.Send();
                }
                if (eMode == "SaveInDrafts")
                {

                    // In demo mode the draft's whole body is replaced, so the caller's text is not
                    // stored in Drafts.
                    if (!licensed)
                    {
                        string sDemoInDrafts = @"
                            <p><span style=""font-size:16px;""><strong>Email body is hidden on 'SaveEmailToDrafts' for demo version.</strong> </span></p>
                        ";
                        email.Body = new MessageBody(sDemoInDrafts + DemoText());
                    }

                    email.Save(WellKnownFolderName.Drafts);
                }

            }

            catch (Exception ex)
            {
                sException = ex.Message;
            }

        }

        /// <summary>
        /// Reads appId, tenantId and clientSecret from ExchangeConnector28.xml beside the assembly
        /// and requests an app-only token for Exchange Online with the client-credentials flow.
        /// Keys that are missing stay empty strings and go to the builder as they are. The call
        /// blocks on the async request through .Result, so a token failure reaches the caller as an
        /// exception, and the caller records it in sException.
        /// </summary>
        public string GetAccessToken()
        {

            //oAuth

            string sFile = AssemblyDirectory();
            sFile += @"\ExchangeConnector28.xml";
            sDebugInfo += @"Looking for OAuth settings in file: " + sFile + "<br>";

            string tenantId = "";
            string appId = "";
            string clientSecret = "";

            if (System.IO.File.Exists(sFile))
            {

                XmlTextReader reader = new XmlTextReader(sFile);
                // A null XmlResolver stops the reader from fetching external entities or DTDs
                // referenced in the file.
                reader.XmlResolver = null;
                reader.Read();

                while (reader.Read())
                {
                    // Any "add" element at any depth counts, and if a key appears more than once,
                    // the last value read wins.
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "add")
                    {
                        if (reader.HasAttributes)
                        {
                            if (reader.GetAttribute("key") == "appId")
                            {
                                appId = reader.GetAttribute("value");
                            }
                            if (reader.GetAttribute("key") == "tenantId")
                            {
                                tenantId = reader.GetAttribute("value");
                            }
                            if (reader.GetAttribute("key") == "clientSecret")
                            {
                                clientSecret = reader.GetAttribute("value");
                            }
                       }
                    }
                }
                reader.Close();
           }

            string authority = "https://login.microsoftonline.com/" + tenantId;
            string redirectUri = "https://login.microsoftonline.com/common/oauth2/nativeclient";

         


            // The ".default" scope requests all application permissions already granted to the app
            // for Exchange Online, as the client-credentials flow requires.
            List<string> Scopes = new List<string>
            {
                "https://outlook.office365.com/.default"
            };


            // The true argument to WithAuthority turns on authority validation, and the
            // tenant-specific authority fixes which directory issues the token.
            IConfidentialClientApplication app = ConfidentialClientApplicationBuilder
                .Create(appId)
                .WithClientSecret(clientSecret)
                .WithAuthority(new Uri(authority),true)
                .WithRedirectUri(redirectUri)
                .Build();

            return app.AcquireTokenForClient(Scopes).ExecuteAsync().Result.AccessToken;

        }

        /// <summary>
        /// The three send entry points differ only in the eMode string they pass to
        /// SendEmail_private.
        /// </summary>
        public void SendEmail(ref tExchangeConnectorEmail myEmail)
        {
            SendEmail_private(ref myEmail, "SendAndSaveCopy");
        }                  
        
        public void SendEmailNoCopyToSent(ref tExchangeConnectorEmail myEmail)
        {
            SendEmail_private(ref myEmail, "Send");
        }

        public void SaveEmailToDrafts(ref tExchangeConnectorEmail myEmail)
        {
            SendEmail_private(ref myEmail, "SaveInDrafts");
        }
        
       
        /// <summary>
        /// Builds an Exchange appointment the same way SendEmail_private builds a message, with the
        /// same two connection branches and the same license check, then saves it and sends
        /// invitations. It does not set the TLS protocol itself, so it uses whatever process-wide
        /// setting is in force. Returns sException, "OK" or the failure message, which is also what
        /// SentStatus returns afterwards.
        /// </summary>
        public string CreateMeeting(ref tExchangeConnectorMeeting myMeeting)
        {

            try
            {
                sException = "OK";

                string userForCcLicense_check = "";


                ExchangeService service = new ExchangeService(ExchangeVersion.Exchange2007_SP1);

                if (
                    string.IsNullOrEmpty(myMeeting.serviceEndpoint) ||
                    myMeeting.serviceEndpoint.ToLower() == "https://outlook.office365.com/ews/exchange.asmx"
                    )
                {
                    // for all users on office365
                    // All users might be from one Azure active directory

                    string sAccessToken = GetAccessToken();

                    service.Credentials = new OAuthCredentials(sAccessToken);

                    // Use impersonation to access mailboxes in the organization.
                    service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, myMeeting.username.Trim());

                    service.HttpHeaders.Add("X-AnchorMailbox", myMeeting.username.Trim());
                    service.Url = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");

                    userForCcLicense_check = myMeeting.username.Trim();

                }
                else
                {
                    //The certificate authority is invalid or incorrect error
                    System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CertificateValidationCallBack);

                    service.Credentials = new WebCredentials(myMeeting.username?.Trim(), myMeeting.password?.Trim());

                    //Path to exchange
                    service.Url = new Uri(myMeeting.serviceEndpoint.Trim());

                    if (string.IsNullOrEmpty(myMeeting.username))
                    {
                        service.UseDefaultCredentials = true;
                        userForCcLicense_check = Environment.UserDomainName;
                    }
                    else
                    {
                        userForCcLicense_check = myMeeting.username.Trim();
                    }
                }


                Appointment newAppt = new Appointment(service);

                if (myMeeting.requiredAttendees != null)
                {
                    foreach (var ra in myMeeting.requiredAttendees)
                    {
                        newAppt.RequiredAttendees.Add(ra);
                    }
                }
                if (myMeeting.optionalAttendees != null)
                {
                    foreach (var oa in myMeeting.optionalAttendees)
                    {
                        newAppt.OptionalAttendees.Add(oa);
                    }
                }


                newAppt.Subject = myMeeting.subject;

                //DEMO VERSION
                bool licensed = false;

                // Meetings check only the organizer's domain, since there is no Reply-To here.
                licensed = licensed_email_domain(userForCcLicense_check);

                if (licensed)
                {
                    newAppt.Body = new MessageBody(myMeeting.body);
                }
                else
                {
                    newAppt.Body = new MessageBody(myMeeting.body + DemoText());
                }

 

                if (myMeeting.attachmentFiles != null)
                {
                    foreach (var eachFile in myMeeting.attachmentFiles)
                    {
                        newAppt.Attachments.AddFileAttachment(eachFile);
                        int fid = newAppt.Attachments.Count();
                        newAppt.Attachments[fid - 1].ContentId = fid.ToString().PadLeft(3, '0');
                    }
                }

                newAppt.Location = myMeeting.location;

                // All-day events keep only the dates: End is set to midnight after the given end
                // day, so equal start and end dates give one full day.
                if (myMeeting.isAllDayEvent)
                {
                    newAppt.IsAllDayEvent = true;
                    newAppt.Start = new DateTime(myMeeting.startYear, myMeeting.startMonth, myMeeting.startDay);
                    newAppt.End = (new DateTime(myMeeting.endYear, myMeeting.endMonth, myMeeting.endDay)).AddDays(1);
                }
                else
                {
                    // Seconds are always zero. An out-of-range part such as month 13 makes the
                    // DateTime constructor throw, and the message lands in sException.
                    newAppt.Start = new DateTime(myMeeting.startYear, myMeeting.startMonth, myMeeting.startDay, myMeeting.startHour, myMeeting.startMinute, 0);
                    newAppt.End = new DateTime(myMeeting.endYear, myMeeting.endMonth, myMeeting.endDay, myMeeting.endHour, myMeeting.endMinute, 0);
                }

                // SendToAllAndSaveCopy stores the appointment in the organizer's calendar and
                // mails invitations to every attendee.
                newAppt.Save(SendInvitationsMode.SendToAllAndSaveCopy);

            }

            catch (Exception ex)
            {
                sException = ex.Message;
            } //try

            return sException;

        }

        public string SentStatus()
        {
            return sException;
        }


        /// <summary>
        /// A fixed HTML notice that is added to unlicensed bodies and used in the demo draft.
        /// </summary>
        private string DemoText()
        {
            string sDemoText = @"
                <p><span style=""font-size:20px;""><strong>GRANT OF LICENSE TO USE.</strong> </span></p>
		        <p>This agreement grants you the following rights. <strong>* DEMO VERSION</strong> You may install and use an unlimited number of copies of the product on an unlimited number of machines.</p>
		        <p><em>The demo version expressly prohibits you from using the product for any purpose other than evaluation of the functionality of the product. You may not use the demo version to develop completed applications.&nbsp;</em></p>
		        <p>See <a href='http://www.vendor.example/exchange-connector/'>www.vendor.example/exchange-connector/</a> for details how to license this software.</p>
            ";

            return sDemoText;
        }

        /// <summary>
        /// Shared by all instances and only appended to in this class, so the trace grows for the
        /// life of the process; it is HTML, with "&lt;br&gt;" between most entries.
        /// </summary>
        static string sDebugInfo = "";

        public static bool licensed_email_domain(string email)
        {
            try
            {
                string sFile = AssemblyDirectory();
                sFile += @"\ExchangeConnector28.key";
                sDebugInfo += @"Looking for license in file: " + sFile + "<br>";

                if (System.IO.File.Exists(sFile))
                {

                    System.IO.StreamReader objReader = new System.IO.StreamReader(sFile);
                    string line = "";

                    // Takes the text between the first and second '@'; with no '@', index 1 is out
                    // of range and the catch below returns false.
                    string domain = email.Split('@')[1].ToLower();

                    string domain_enc = encrypt_string(domain);

                    objReader.ReadLine();

                    while ((line = objReader.ReadLine()) != null)
                    {
                        // The comparison is exact and case-sensitive, so key lines must hold the
                        // same uppercase hex with no extra whitespace.
                        if (domain_enc.Equals(line))
                        {
                            sDebugInfo += "Domain " + domain + " of email " + email + "is found in license file" + "<br>";
                            return true;
                        }
                    }

                    sDebugInfo += "Domain " + domain + " of email " + email + " not found in license file" + "<br>";
                    return false;

                }
                else
                {
                    sDebugInfo += @"License file not found";
                    return false;
                }

            }
            catch (Exception ex)
            {
                sDebugInfo += "Error on license check: " + ex.StackTrace + "<br>";
                return false;
            }
        }

        /// <summary>
        /// Returns the directory of this assembly's file, where both the key file and the OAuth XML
        /// file are looked for. Unescaping turns escapes such as %20 back into characters, so paths
        /// with spaces resolve.
        /// </summary>
        private static string AssemblyDirectory()
        {
            string codeBase = Assembly.GetExecutingAssembly().CodeBase;
            UriBuilder uri = new UriBuilder(codeBase);
            string path = Uri.UnescapeDataString(uri.Path);
            return System.IO.Path.GetDirectoryName(path);
        }
        /// <summary>
        /// Appends the fixed salt from scramble to the input, hashes the result with SHA-256 over
        /// its UTF-8 bytes and returns the hash as hex; key file lines must be produced the same
        /// way.
        /// </summary>
        private static string
                encrypt_string(string inputString)
        {
            string salted = inputString + scramble();


            byte[] hashed = sha256(salted);
            string ret_string = hexStr(hashed);

            return ret_string;
        }


        /// <summary>
        /// Builds the salt by joining three fixed slices: keyPart1 without its first 14 characters,
        /// keyPart2 from index 16 to the end, and the eight characters of keyPart3 starting at
        /// index 2. Changing any keyPart or offset changes every hash and makes existing key files
        /// stop matching.
        /// </summary>
        private static string
                scramble()
        {
            string scrambled = string2(keyPart1);
            string shorterlast16 = keyPart2.Substring(16, keyPart2.Length - 16);
            return scrambled + shorterlast16 + keyPart3.Substring(2, 8);
        }

        private static string
                string2(string s)
        {
            return s.Substring(14, s.Length - 14);
        }


        // 
        // sha256 function
        // 
        private static byte[]
                sha256(string inputStr)
        {
            System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding();
            SHA256 sha = new SHA256Managed();
            byte[] hashed = sha.ComputeHash(enc.GetBytes(inputStr));
            return hashed;
        }

        /// <summary>
        /// Formats each byte with "X3", three uppercase hex digits, so 0x0A becomes "00A" and a
        /// 32-byte SHA-256 hash gives 96 characters.
        /// </summary>
        private static string
                hexStr(byte[] input_array)
        {
            StringBuilder output = new StringBuilder("");
            for (int index = 0; index < input_array.Length; ++index)
                output.Append(input_array[index].ToString("X3"));

            return output.ToString();
        }



        /// <summary>
        /// Salt material read only by scramble.
        /// </summary>
        private static string keyPart1 = "8R2>#J2<po2!:Q2]J;2z'G2F&q2!2x2eQ";
        private static string keyPart2 = "3*MWV;$p?N_vz+0/Im=jvlq~$GBvivW4RH@_khr*6d";
        private static string keyPart3 = "2g7ec,Hz/_2prslRxzRJmQo-V?aeyLjBZ5QBt%";


        /// <summary>
        /// Accepts a server certificate only when sslPolicyErrors is None; every other combination,
        /// with chain errors or without, returns false.
        /// </summary>
        private static bool CertificateValidationCallBack(
                object sender,
                System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                System.Security.Cryptography.X509Certificates.X509Chain chain,
                System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // If the certificate is a valid, signed certificate, return true.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }

            // If there are errors in the certificate chain, look at each error to determine the cause.
            if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            {
                if (chain != null && chain.ChainStatus != null)
                {
                    foreach (System.Security.Cryptography.X509Certificates.X509ChainStatus status in chain.ChainStatus)
                    {
                        if ((certificate.Subject == certificate.Issuer) &&
                           (status.Status == System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.UntrustedRoot))
                        {
                            // Self-signed certificates with an untrusted root are invalid: such a certificate is valid
                            // only once it is installed as a trusted root, and then it shows no error.
                            return false;
                        }
                        else
                        {
                            if (status.Status != System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NoError)
                            {
                                // If there are any other errors in the certificate chain, the certificate is invalid,
                                // so the method returns false.
                                return false;
                            }
                        }
                    }
                }

                // When processing reaches this line, the chain has errors that no status names,
                // so the certificate is invalid.
                return false;
            }
            else
            {
                // In all other cases, return false.
                return false;
            }
        }

        /// <summary>
        /// Lets Autodiscover follow a redirect only to an HTTPS URL whose host is the address's
        /// domain or a subdomain of it. For an address at example.com, HTTPS host
        /// autodiscover.example.com passes, the same host over HTTP fails, and host badexample.com
        /// fails because it neither equals nor ends with ".example.com". An address without '@'
        /// uses the whole string as the domain, since IndexOf returns -1 and -1 + 1 is 0.
        /// </summary>
        private static bool RedirectionUrlValidationCallback(string redirectionUrl, string emailAddress)
        {
            // The default for the validation callback is to reject the URL.
            bool result = false;

            Uri redirectionUri = new Uri(redirectionUrl);

            // Validate the contents of the redirection URL. In this simple validation
            // callback, the redirection URL is considered valid if it is using HTTPS
            // to encrypt the authentication credentials, and its host is the domain of
            // the e-mail address or one under it, which the credentials belong to.
            string domain = emailAddress.Substring(emailAddress.IndexOf('@') + 1);
            if (redirectionUri.Scheme == "https" &&
                (redirectionUri.Host.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
                 redirectionUri.Host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase)))
            {
                result = true;
            }
            return result;

        }




    }
}
