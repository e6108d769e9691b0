/*
 * Holds the MIME type strings for HTML and plain-text mail bodies.
 */
namespace Lantelin.Cloud.Lib.Job.Mail
{
    public class MimeType
    {
        public static readonly string Html = "text/html";
        public static readonly string Text = "text/plain";
    }
}
