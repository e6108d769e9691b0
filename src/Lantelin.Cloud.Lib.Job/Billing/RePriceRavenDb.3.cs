namespace Lantelin.Cloud.Lib.Job.Billing
{
    public partial class RePriceRavenDb
    {
    }
}
