/*
 * Carries the sender address, name and send time as strings into the dialog payload.
 */
namespace BelnoLio.AddIn.Helper
{
    public class OutLookEmailInfo
    {
        public string SenderEmailAddress { get; set; }
        public string SenderName { get; set; }
        public string SentOn { get; set; }// date time
    }
}
