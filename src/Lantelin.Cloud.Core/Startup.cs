/*
 * Holds the program's settings in one static, process-wide AppSettings object that other code,
 * such as the SMPP client and the event socket, reads directly. Each property keeps its
 * initialiser value until binding overwrites it.
 */
namespace Lantelin.Cloud.Core
{
    /// <summary>The program's settings; the worker binds them from appsettings.json and the environment at the start.</summary>
    public static class Startup
    {
        /// <summary>
        /// Starts as a fully defaulted instance, so code that reads settings before binding sees
        /// defaults rather than null.
        /// </summary>
        public static AppSettings AppSettings { get; set; } = new();
    }

    public class AppSettings
    {
        /// <summary>
        /// Has no initialiser, so it stays null unless bound.
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Defaults to false when not bound.
        /// </summary>
        public bool Vat { get; set; }

        public string T2ProvUrl { get; set; } = "https://mobileprovisioning.tele2.net/mobsoap/v1/DeliverServiceWS";

        public string T2ProvUsername { get; set; } = "<PROD_USERNAME>";

        public string T2ProvPassword { get; set; } = "<PROD_PASSWORD>";

        public string SmscHost { get; set; } = "127.0.0.1";

        public int SmscPort { get; set; } = 2775;

        public string SmscSystemId { get; set; } = "lantelin";

        public string SmscPassword { get; set; } = "";

        public string MqttHost { get; set; } = "127.0.0.1";

        public int MqttPort { get; set; } = 1883;

        public string SmtpHost { get; set; } = "127.0.0.1";

        public int SmtpPort { get; set; } = 2525;

        public string SmtpFrom { get; set; } = "noreply@operator.example";

        public string NasHost { get; set; } = "nas.example";

        public string NasUser { get; set; } = "admin";

        public string NasPassword { get; set; } = "<sftp-password>";

        public string NasPath { get; set; } = "/mnt/Storage/voicemail";

        public string FreeSwitchPassword { get; set; } = "ClueCon";
    }
}
