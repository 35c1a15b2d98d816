/*
 * Holds the data for an outgoing email: the sender's and receiver's names and addresses, subject,
 * body, and a boolean format flag.
 */
namespace CymeDor.Models
{
    public class SendEmailRequest
    {
        public string ReceiverName { get; set; }
        public string SenderName { get; set; } 
        public string FromEmailAddress { get; set; } 
        public string ToEmailAddress { get; set; } 
        public string EmailBody { get; set; }
        public string EmailSubject { get; set; }
        public bool SendEmailFormat { get; set; }
    }
}
