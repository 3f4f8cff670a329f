// Stand-in for SharePoint's backup namespace, which a part imports without using a type of it.
namespace Microsoft.SharePoint.Administration.Backup
{
    public class SPBackupRestoreSettings
    {
    }
}
