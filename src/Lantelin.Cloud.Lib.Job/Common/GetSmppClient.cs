using JamaaTech.Smpp.Net.Client;
using Lantelin.Cloud.Core;

namespace Lantelin.Cloud.Lib.Job.Common
{
    // The SMPP client of the settings' SMSC; it binds at once, so mobile-originated messages arrive before anything is sent.
    public class GetSmppClient : SmppClient
    {
        public GetSmppClient()
        {
            var settings = Startup.AppSettings;
            Name = settings.SmscSystemId;
            Properties.Host = settings.SmscHost;
            Properties.Port = settings.SmscPort;
            Properties.SystemID = settings.SmscSystemId;
            Properties.Password = settings.SmscPassword;
            Start();
        }
    }
}
