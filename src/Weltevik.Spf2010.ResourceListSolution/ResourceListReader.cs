/*
 * Looks up a text in a SharePoint list on the current site collection's root web: it finds the one
 * item whose Title equals the key and returns that item's value in a named column. The column
 * defaults to the current web's two-letter language code. The list is found by its given name,
 * else by a URL stored in a root web property, else by the title "ResourceList". Missing context,
 * lookup errors, and zero or multiple matches are logged through LoggingService and give an empty
 * string.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Web;

namespace Weltevik.Spf2010.ResourceListSolution {
    public class ResourceListReader {
        private static string KeyColumnName = "Title";
        private const string DEFAULTLISTNAME = "ResourceList";

        #region Public functions
        /// <summary>
        /// Gets value of resourcelist item in a certain column based on key
        /// </summary>
        /// <param name="Key">Key to look for (value in column "Title")</param>
        /// <param name="ListName">List to look in (Default = "ResourceList")</param>
        /// <param name="ColName">Column to get value from (Default = (Web).Locale.TwoLetterISOLanguageName)</param>
        /// <returns>Value of column for key</returns>
        public static string GetValue(string Key, string ListName, string ColName) {
            LoggingService.WriteTrace(LoggingService.Categories.ResourceListReader, TraceSeverity.Verbose, "GetValue: Key \"{0}\", List \"{1}\", ColName \"{2}\"", Key, ListName, ColName);

            // With no request context there is no site to read from, so this returns an empty
            // string before touching any list.
            if (SPContext.Current == null) {
                LoggingService.WriteEvent(LoggingService.Categories.ResourceListReader, EventSeverity.Warning, "SPContext.Current is null. Unable to GetValue of ResourceList");
                return string.Empty;
            }

            string Val = string.Empty;
            SPList LTeksten = null;
            try {
                if (string.IsNullOrEmpty(ListName)) {
                    // A root web property named "ResourceList" overrides the default list title;
                    // its value is joined to the site collection's server-relative URL, so
                    // "/sites/a" and "Lists/Res" give "/sites/a/Lists/Res".
                    if (SPContext.Current.Site.RootWeb.Properties.ContainsKey(DEFAULTLISTNAME)) {
                        string listurl = SPUrlUtility.CombineUrl(SPContext.Current.Site.ServerRelativeUrl, SPContext.Current.Site.RootWeb.Properties[DEFAULTLISTNAME]);
                        LTeksten = SPContext.Current.Site.RootWeb.GetList(listurl);
                    } else {
                        LTeksten = SPContext.Current.Site.RootWeb.Lists[DEFAULTLISTNAME];
                    }
                } else {
                    // An explicit list name is looked up by title in the root web only, never in
                    // the current subweb.
                    LTeksten = SPContext.Current.Site.RootWeb.Lists[ListName];
                }
            } catch (Exception ex) {
                LoggingService.WriteEvent(LoggingService.Categories.ResourceListReader, EventSeverity.Error, "GetValue: Key \"{0}\", List \"{1}\", ColName \"{2}\", Exception \"{3}\"", Key, ListName, ColName, ex.ToString());
                return Val;
            }
            // The key is XML-escaped so that characters such as < or & cannot break the CAML; the
            // query matches Title as Text equality.
            string sCAML = "<Where><Eq><FieldRef Name='" + KeyColumnName + "'></FieldRef><Value Type='Text'>" + System.Security.SecurityElement.Escape(Key) + "</Value></Eq></Where>";

            SPQuery q = new SPQuery();
            q.Query = sCAML;
            SPListItemCollection TeksItems = LTeksten.GetItems(q);

            // Only a single match yields a value; for duplicate keys no item is chosen and a
            // warning is logged.
            switch (TeksItems.Count) {
                case 0:
                    LoggingService.WriteEvent(LoggingService.Categories.ResourceListReader, EventSeverity.Warning, "GetValue: No value for Key \"{0}\", List \"{1}\", ColName \"{2}\"", Key, ListName, ColName);
                    break;

                case 1:
                    try {
                        if (SPContext.Current != null) {
                            object o = null;

                            // use the web locale language as a default
                            if (string.IsNullOrEmpty(ColName)) {
                                // For a web whose locale is nl-NL this gives "nl", so the item's
                                // "nl" column is read.
                                ColName = SPContext.Current.Web.Locale.TwoLetterISOLanguageName;
                            }

                            // A column name the item lacks lands in the catch below; a null field
                            // value leaves Val empty.
                            o = TeksItems[0][ColName];
                            if (o != null) Val = o.ToString();
                        }
                    } catch (Exception ex) {
                        LoggingService.WriteEvent(LoggingService.Categories.ResourceListReader, EventSeverity.Warning, "GetValue: Error retrieving value for Key \"{0}\", List \"{1}\", ColName \"{2}\", Exception \"{3}\"", Key, ListName, ColName, ex.ToString());
                    }
                    break;

                default:
                    LoggingService.WriteEvent(LoggingService.Categories.ResourceListReader, EventSeverity.Warning, "GetValue: Multiple matches for Key \"{0}\", List \"{1}\", ColName \"{2}\"", Key, ListName, ColName);
                    break;
            }
            return Val;
        }
        #endregion
    }
}
