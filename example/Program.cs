// Does what a COM caller does: finds the sender's endpoint, then sends one e-mail through it.
// Usage: Example.exe SENDER PASSWORD RECIPIENT[,RECIPIENT...] SUBJECT BODY [ATTACHMENT...]
using System;
using System.Linq;

class Program
{
    static void Main(string[] args)
    {
        var connector = new ExchangeConnector28.ExchangeConnector28();
        string endpoint = connector.GetExchangeServiceEndPoint(args[0], args[1]);
        Console.WriteLine("endpoint: " + endpoint);
        var email = new ExchangeConnector28.tExchangeConnectorEmail
        {
            username = args[0],
            password = args[1],
            serviceEndpoint = endpoint,
            recipients = args[2].Split(','),
            subject = args[3],
            body = args[4],
            attachmentFiles = args.Skip(5).ToArray()
        };
        connector.SendEmail(ref email);
        Console.WriteLine("status: " + connector.SentStatus());
    }
}
