/*
 * Makes the inherited panel judge whether publishing field values are empty by their content:
 * content type ids, images, links and summary link lists each get their own test, and anything
 * else falls back to the base class rule.
 */
using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Publishing.Fields;
using Weltevik.Wss3.FieldContentPanelSolution;

namespace Weltevik.Moss2007.FieldContentPanelSolution
{
    public class FieldContentPanel : Wss3.FieldContentPanelSolution.FieldContentPanel
    {
        protected override bool FieldEmpty(SPField field, object fieldvalue)
        {
            if (fieldvalue is ContentTypeIdFieldValue)
            {
                ContentTypeIdFieldValue ctidFieldValue = (ContentTypeIdFieldValue)fieldvalue;
                return ctidFieldValue.IsEmpty;
            }
            
            if (fieldvalue is ImageFieldValue)
            {
                ImageFieldValue imageFieldValue = (ImageFieldValue)fieldvalue;
                return String.IsNullOrEmpty(imageFieldValue.ImageUrl);
            }
            
            if (fieldvalue is LinkFieldValue)
            {
                LinkFieldValue linkFieldValue = (LinkFieldValue)fieldvalue;
                // Empty only when text and URL are both null or empty; a link with text such as
                // "Home" but no URL still counts as filled.
                return (String.IsNullOrEmpty(linkFieldValue.Text) && String.IsNullOrEmpty(linkFieldValue.NavigateUrl));
            }
            
            if (fieldvalue is SummaryLinkFieldValue)
            {
                SummaryLinkFieldValue summaryLinkFieldValue = (SummaryLinkFieldValue)fieldvalue;
                // A null collection and one with zero entries both count as empty.
                return (summaryLinkFieldValue.SummaryLinks == null || summaryLinkFieldValue.SummaryLinks.Count == 0);
            }

            return base.FieldEmpty(field, fieldvalue);
        }
    }
}
