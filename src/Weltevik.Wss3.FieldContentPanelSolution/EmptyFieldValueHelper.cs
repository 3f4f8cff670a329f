/*
 * Decides whether a SharePoint field value counts as empty by testing its runtime type in a fixed
 * order. Null is empty. Multi-choice, multi-column and rating-scale values are empty when they
 * hold no entries, and a URL value is empty when its Url is null or empty.
 */
using System;
using Microsoft.SharePoint;

namespace Weltevik.Wss3.FieldContentPanelSolution {
    /// <summary>
    /// Contains functions for strict checking field values emptygenerated with SPField.
    /// </summary>
    public abstract class EmptyFieldValueHelper {
        public static bool FieldEmpty(SPField field, object fieldvalue) {
            //null check
            if (fieldvalue == null) {
                return true;
            }

            // A lookup value counts as filled whatever it contains.
            if (fieldvalue is SPFieldLookupValue) {
                return false;
            }

            if (fieldvalue is SPFieldMultiChoiceValue) {
                var mc = (SPFieldMultiChoiceValue)fieldvalue;
                return mc.Count == 0;
            }

            if (fieldvalue is SPFieldMultiColumnValue) {
                var mc = (SPFieldMultiColumnValue)fieldvalue;
                return mc.Count == 0;
            }

            if (fieldvalue is SPFieldRatingScaleValue) {
                var mc = (SPFieldRatingScaleValue)fieldvalue;
                return mc.Count == 0;
            }

            if (fieldvalue is SPFieldUrlValue) {
                var url = (SPFieldUrlValue)fieldvalue;
                return string.IsNullOrEmpty(url.Url);
            }

            if (fieldvalue is SPFieldUserValue) {
                return false;
            }

            // Whitespace-only text such as "   " trims to "" and so counts as empty.
            if (fieldvalue is string) {
                var str = ((string)fieldvalue).Trim();
                //if length is 0, consider empty
                return string.IsNullOrEmpty(str);
            }

            // Any other type, such as a number, date or boolean, counts as not empty, so a zero or
            // false value is treated as present.
            return false;
        }
    }
}
