namespace Lantelin.Cloud.Core
{
    /// <summary>The program's settings; the worker binds them from appsettings.json and the environment at the start.</summary>
    public static class Startup
    {
        public static AppSettings AppSettings { get; set; } = new();
    }

    public class AppSettings
    {
        public string ConnectionString { get; set; }

        public bool Vat { get; set; }

        public string T2ProvUrl { get; set; } = "https://mobileprovisioning.tele2.net/mobsoap/v1/DeliverServiceWS";

        public string T2ProvUsername { get; set; } = "<PROD_USERNAME>";

        public string T2ProvPassword { get; set; } = "<PROD_PASSWORD>";
    }
}
