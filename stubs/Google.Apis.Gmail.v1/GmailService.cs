// Stand-in for Google.Apis.Gmail.v1 (the Gmail API client library, not served here): only the
// members GardeVio calls. Instead of posting to Gmail, users.messages.send keeps each sent raw
// (RFC 822) message as a .eml file in a folder: the appSettings key "GmailStandInOutbox", else
// %TEMP%\GardeVio-GmailStandIn\sent. Like Gmail it refuses a request without an OAuth access
// token, taking the token from the credential (which refreshes it at the sign-in server).
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Services;

namespace Google.Apis.Gmail.v1
{
    public class GmailService
    {
        public GmailService(BaseClientService.Initializer initializer)
        {
            Initializer = initializer ?? throw new ArgumentNullException(nameof(initializer));
            Users = new UsersResource(this);
        }

        internal BaseClientService.Initializer Initializer { get; }

        public virtual UsersResource Users { get; }

        public class Scope
        {
            public static string GmailSend = "https://www.googleapis.com/auth/gmail.send";
        }

        internal static string OutboxFolder
        {
            get
            {
                string folder = ConfigurationManager.AppSettings["GmailStandInOutbox"];
                return string.IsNullOrWhiteSpace(folder)
                    ? Path.Combine(Path.GetTempPath(), "GardeVio-GmailStandIn", "sent")
                    : folder;
            }
        }
    }

    public class UsersResource
    {
        public UsersResource(GmailService service)
        {
            Messages = new MessagesResource(service);
        }

        public virtual MessagesResource Messages { get; }

        public class MessagesResource
        {
            private readonly GmailService _service;

            public MessagesResource(GmailService service)
            {
                _service = service;
            }

            public virtual SendRequest Send(Message body, string userId)
            {
                return new SendRequest(_service, body, userId);
            }

            public class SendRequest
            {
                private readonly GmailService _service;
                private readonly Message _body;
                private readonly string _userId;

                public SendRequest(GmailService service, Message body, string userId)
                {
                    _service = service;
                    _body = body;
                    _userId = userId;
                }

                public Task<Message> ExecuteAsync()
                {
                    return ExecuteAsync(CancellationToken.None);
                }

                public async Task<Message> ExecuteAsync(CancellationToken cancellationToken)
                {
                    var tokenAccess = _service.Initializer.HttpClientInitializer as ITokenAccess;
                    string accessToken = tokenAccess == null
                        ? null
                        : await tokenAccess.GetAccessTokenForRequestAsync(null, cancellationToken).ConfigureAwait(false);
                    if (string.IsNullOrEmpty(accessToken))
                        throw new GoogleApiException("gmail", "Request had invalid authentication credentials (401).");
                    // Any non-empty userId is accepted here, whereas Gmail takes only "me" or the
                    // signed-in account's own address.
                    if (string.IsNullOrEmpty(_userId))
                        throw new GoogleApiException("gmail", "Parameter userId is required (400).");
                    if (string.IsNullOrEmpty(_body?.Raw))
                        throw new GoogleApiException("gmail", "'raw' RFC822 payload message string is required (400).");

                    string b64 = _body.Raw.Replace('-', '+').Replace('_', '/');
                    b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
                    byte[] rfc822;
                    try { rfc822 = Convert.FromBase64String(b64); }
                    catch (FormatException) { throw new GoogleApiException("gmail", "Invalid value for ByteString (400)."); }

                    string id = Guid.NewGuid().ToString("N").Substring(0, 16);
                    // The decoded bytes are stored as given, with no check of headers or
                    // recipients, unlike Gmail, which refuses a message that names no recipient.
                    Directory.CreateDirectory(GmailService.OutboxFolder);
                    File.WriteAllBytes(Path.Combine(GmailService.OutboxFolder, id + ".eml"), rfc822);
                    // The reply carries only an Id of 16 random hex characters, whereas Gmail's
                    // reply also carries threadId and labelIds.
                    return new Message { Id = id };
                }
            }
        }
    }
}

namespace Google.Apis.Gmail.v1.Data
{
    public class Message
    {
        public virtual string Id { get; set; }
        public virtual string Raw { get; set; }
    }
}
