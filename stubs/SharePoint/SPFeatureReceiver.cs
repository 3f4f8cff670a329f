// Stand-in for SharePoint's feature receiver types: the host builds the properties and calls the receiver.
using System;

namespace Microsoft.SharePoint
{
    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; set; }
        public SPFeatureDefinition Definition { get; set; }
    }

    public class SPFeatureDefinition
    {
        /// <summary>The feature's folder in the hive.</summary>
        public string RootDirectory { get; set; }
    }

    public class SPFeature
    {
        public SPFeature(object parent) { Parent = parent; }

        /// <summary>The web application, site collection or web the feature is activated on.</summary>
        public object Parent { get; private set; }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }
}
