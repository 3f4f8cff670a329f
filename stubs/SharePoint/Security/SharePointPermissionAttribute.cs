// Stand-in for SharePoint's code access permission attribute; Mono does not enforce code access security.
using System;
using System.Security;
using System.Security.Permissions;

namespace Microsoft.SharePoint.Security
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class SharePointPermissionAttribute : CodeAccessSecurityAttribute
    {
        public SharePointPermissionAttribute(SecurityAction action) : base(action) { }

        public bool ObjectModel { get; set; }

        public override IPermission CreatePermission()
        {
            // Unrestricted whatever ObjectModel says; SharePoint's returns a SharePointPermission.
            return new SecurityPermission(PermissionState.Unrestricted);
        }
    }
}
