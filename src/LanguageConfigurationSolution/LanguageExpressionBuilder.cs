using System;
using System.Web.UI;
using System.Web.Compilation;
using System.ComponentModel;
using System.CodeDom;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Publishing.WebControls;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Web.UI.WebControls;
using System.Security.Permissions;

namespace LanguageConfigurationSolution
{
    /// <summary>
    /// Enables the following syntax:
    /// 
    /// <asp:LiteralField ReadOnly="true" runat="server" Mode="NewForm"
    ///                          FieldName="Title" Text='<%$ LanguageConfiguration:key1 %>' />
    /// 
    /// <asp:LiteralField ReadOnly="true" runat="server" Mode="NewForm"
    ///                          FieldName="Title" Text="<%$ LanguageConfiguration:key1 %>" />
    /// 
    /// 
    /// 
    /// <asp:LiteralField ReadOnly="true" runat="server" Mode="NewForm"
    /// FieldName="Title" Text='<%$ LanguageConfiguration:configurationList2,key2 %>' />
    /// <asp:LiteralField ReadOnly="true" runat="server" Mode="NewForm"
    /// FieldName="Title" Text="<%$ LanguageConfiguration:configurationList2,key2 %>" />
    /// 
    /// 
    /// In theory this means one uses the LanguageConfigurationExpressionBuilder 
    /// within a page to enable ASP.NET declarative programming.
    /// 
    /// </summary>
    [ExpressionPrefix("LanguageConfiguration")]
    public class LanguageExpressionBuilder : ExpressionBuilder
    {
        /// <summary>
        /// Send the expression to code dom used for the code bihind file.
        /// </summary>
        /// <param name="entry">this object contains information about where the expression has been added (entry.DeclaringType returns the type)</param>
        /// <param name="parsedData">you can return an object here that will be used by EvaluateExpression</param>
        /// <param name="context">for more information over the context, i.e. source file is available here</param>
        /// <returns>The type that is used for evaluation.</returns>
        public override CodeExpression GetCodeExpression(BoundPropertyEntry entry, object parsedData, ExpressionBuilderContext context)
        {
            // Generates a call to the static GetEvalData with the trimmed expression, the
            // declaring type and the entry name. The result is cast to the bound property's type.
            Type type = entry.DeclaringType;
            // Looked up by name on the declaring type only to get the property type for the cast.
            PropertyDescriptor pd = TypeDescriptor.GetProperties(type)[entry.PropertyInfo.Name];
            CodeExpression[] expressionArray = new CodeExpression[3];
            expressionArray[0] = new CodePrimitiveExpression(entry.Expression.Trim());
            expressionArray[1] = new CodeTypeOfExpression(type);
            expressionArray[2] = new CodePrimitiveExpression(entry.Name);
            // base.GetType() gives this builder's runtime type, which is used as the class for the
            // static GetEvalData call.
            return new CodeCastExpression(pd.PropertyType, new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(base.GetType()), "GetEvalData", expressionArray));
        }

        /// <summary>
        /// True if this class handle expressions in the auto generated partial class.
        /// </summary>
        public override bool SupportsEvaluate
        {
            get
            {
                // true lets pages that are not compiled use EvaluateExpression instead of
                // generated code.
                return true;
            }
        }


        /// <summary>
        /// Evaluate the actual language.
        /// </summary>
        public override object EvaluateExpression(object target, BoundPropertyEntry entry, object parsedData, ExpressionBuilderContext context)
        {
            // Strip off extra spaces at start and end
            return GetEvalData(entry.Expression.Trim(), entry.DeclaringType, entry.Name);
        }


        /// <summary>
        /// This is the actual method that is called by the code generator
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="target"></param>
        /// <param name="entry"></param>
        /// <returns></returns>
        public static object GetEvalData(string expression, Type target, string entry)
        {

            // "key1" reads key1 from the default list. "configurationList2,key2" reads key2 from
            // list configurationList2. Parts are split on commas and not trimmed, so "list, key"
            // looks up " key".
            string[] parts;
            string key;
            string listName;

            //should contain fist the section then the attribute i.e. KEY
            object result;

            // Outside a request, for example at design time, the result is always an empty string.
            if (HttpContext.Current == null || HttpContext.Current.Request == null)
            {
                result = string.Empty;
            }
            else
            {
                parts = expression.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                switch (parts.Length)
                {
                    // An empty expression or one made only of commas returns the current culture's
                    // two-letter code, e.g. "en".
                    case 0:
                        result = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                        break;
                    case 1:
                        key = parts[0];
                        // An empty list name selects the list named by the RootWeb property. An
                        // empty column name selects the web locale's column.
                        result = ConfigurationReader.GetConfigurationValue(key, string.Empty, "");
                        break;
                    case 2:
                        listName = parts[0];
                        key = parts[1];
                        result = ConfigurationReader.GetConfigurationValue(key, listName, "");
                        break;
                    default:
                        // Three or more non-empty parts are rejected.
                        throw new ArgumentException("Expected parameter in the format '<ListName>,<Key>' or '<Key>'");
                }
            }

            return result;

        }
    }

}
