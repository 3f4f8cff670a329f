/*
 * Looks up a localized string in a SharePoint configuration list. It finds the list either by name
 * or by the URL stored in the root web's "LanguageConfigurationList" property, queries for the
 * item whose Title equals the key, and reads the column named after a language code. Callers in
 * this project pass "" as the column, so the current web's locale picks the column. Failures
 * locating the list are logged and rethrown. A missing key is logged and yields "", and an
 * unreadable column is logged and yields null.
 */
using System;
using System.Web;
using System.Security.Permissions;
using System.Diagnostics;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace LanguageConfigurationSolution
{
    /// <summary>
    /// This static class is the most imporatant API method in this API.
    /// </summary>
    public static class ConfigurationReader
    {
        /// <summary>
        /// This method is the key method in the API.
        /// Column name refer to a valid language i.e. "se" "fi" etc.
        /// </summary>
        /// <param name="configurationKey">The localization key</param>
        /// <param name="configurationListName">Normally used to test list name, can be set to null (normal use case).</param>
        /// <param name="ColName">uses CurrentCulturesCode if es to null</param>
        /// <returns>Localized key</returns>
        public static string GetConfigurationValue(string configurationKey, string configurationListName, string ColName)
        {
            {
                // This stays empty when no item matches the key, so callers get "" for a missing
                // key but null for a missing column value.
                string retval = string.Empty;

                // ... now go for the item and get the "Value" dependent on the culture ...
                SPList spList = null;

                try
                {
                    // With no list name, the list is located by URL. For example, site "/sites/a"
                    // and property "Lists/Config" combine to "/sites/a/Lists/Config".
                    if (string.IsNullOrEmpty(configurationListName) && SPContext.Current != null)
                    {
                        string listUrl = SPUrlUtility.CombineUrl(
                            SPContext.Current.Site.ServerRelativeUrl,
                            SPContext.Current.Site.RootWeb.Properties["LanguageConfigurationList"]
                        );
                        spList = SPContext.Current.Site.RootWeb.GetList(listUrl);
                    }
                    else
                    {
                        // An explicit name is matched against the root web's list titles, not
                        // against a URL.
                        spList = SPContext.Current.Site.RootWeb.Lists[configurationListName];
                    }
                }
                catch (Exception ex)
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        EventLog.WriteEntry(
                            typeof(ConfigurationReader).FullName,
                            string.Format(
                                "Error occured accessing list '{0}'." +
                                "{1}{2}",
                                configurationListName, Environment.NewLine, ex.ToString()), EventLogEntryType.Error);
                    });
                    // The event log entry is written with elevated privileges, then the original
                    // exception is rethrown unchanged.
                    throw;
                }

                //Use the key column
                string camlQuery = string.Format("<Where><Eq><FieldRef Name='{1}'></FieldRef><Value Type='Text'>{0}</Value></Eq></Where>", System.Security.SecurityElement.Escape(configurationKey), KeyColumnName);
                SPQuery spQuery = new SPQuery();
                spQuery.Query = camlQuery;
                // SecurityElement.Escape turns characters such as & and < into XML entities so the
                // key cannot break the CAML, and the match is against the Title column
                // (KeyColumnName).
                SPListItemCollection spListItems = spList.GetItems(spQuery);
                if (spListItems.Count == 0)
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        EventLog.WriteEntry(
                            typeof(ConfigurationReader).FullName,
                            string.Format(
                                "No value for key '{0}' in list '{1}'.",
                                configurationKey, configurationListName), EventLogEntryType.Warning);
                    });
                }
                else
                {
                    try
                    {
                        //set it to null for proper error check
                        retval = null;
                        // Without a request context the method returns null here, even though the
                        // item was found.
                        if (SPContext.Current != null)
                        {
                            object columnValue = null;

                            if (string.IsNullOrEmpty(ColName))
                            {
                                // Only the first matching item is read. The column is the web
                                // locale's two-letter code, so a Finnish locale reads column "fi".
                                columnValue = spListItems[0][SPContext.Current.Web.Locale.TwoLetterISOLanguageName];
                            }
                            else
                            {
                                columnValue = spListItems[0][ColName];
                            }
                            

                            // An empty cell leaves retval null.
                            if (columnValue != null) retval = columnValue.ToString();


                        }
                    }
                    catch
                    {
                        // Any failure reading the column, such as no column existing for that
                        // language, is logged as information and null is returned.
                        SPSecurity.RunWithElevatedPrivileges(delegate()
                        {
                            EventLog.WriteEntry(
                                typeof(ConfigurationReader).FullName,
                                string.Format(
                                    "Unable to retrieve value for key '{0}' in list '{1}' for culture '{2}'.",
                                    configurationKey, configurationListName, SPContext.Current.Web.Locale.TwoLetterISOLanguageName), EventLogEntryType.Information);
                        });
                    }
                }
                return retval;
            }
        }

        /// <summary>
        /// This is the internal name of the column holding the lookup key in the CAML query.
        /// </summary>
        static string KeyColumnName = "Title";
    }
}
