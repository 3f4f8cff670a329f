using System;
using System.ComponentModel;
using System.Reflection;
using System.Web.Compilation;
using System.Web.UI;
using System.CodeDom;

namespace Weltevik.Spf2010.ResourceListSolution {
    /// <summary>
    /// Declares the ResourceList Expression Prefix.
    /// </summary>
    [ExpressionPrefix("ResourceList")]
    public class ResourceListExpressionBuilder : ExpressionBuilder {
        #region ExpressionBuilder Members

        /// <summary>
        /// Gets the resource value.
        /// </summary>
        /// <param name="entry">The bound property entry.</param>
        /// <param name="parsedData">The parsed data.</param>
        /// <param name="context">The expression builder context.</param>
        /// <returns>The value.</returns>
        public override CodeExpression GetCodeExpression(BoundPropertyEntry entry, object parsedData, ExpressionBuilderContext context) {
            // The descriptor supplies the bound property's declared type, which the generated cast
            // below needs.
            Type targetType = entry.DeclaringType;
            PropertyDescriptor propDesc = TypeDescriptor.GetProperties(targetType)[entry.PropertyInfo.Name];
            CodeExpression[] expressionArray = new CodeExpression[] { 
                new CodePrimitiveExpression(entry.Expression.Trim()), 
                new CodeTypeOfExpression(targetType), 
                new CodePrimitiveExpression(entry.Name) 
            };
            // The generated page code calls the static GetEvalData on this builder's type at run
            // time, so that method must stay public and static and keep this parameter order.
            CodeExpression invokeExpression = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(this.GetType()), "GetEvalData", expressionArray);
            // The cast to the property's type lets the generated assignment compile, because
            // GetEvalData returns object.
            return new CodeCastExpression(propDesc.PropertyType, invokeExpression);
        }

        /// <summary>
        /// Gets a value indicating whether the expression builder supports evaluation at design time.
        /// </summary>
        /// <value><c>true</c>.</value>
        public override bool SupportsEvaluate {
            get {
                return true;
            }
        }

        /// <summary>
        /// Evaluates the expression.
        /// </summary>
        /// <param name="target">The target.</param>
        /// <param name="entry">The bound property entry.</param>
        /// <param name="parsedData">The parsed data.</param>
        /// <param name="context">The expression builder context.</param>
        /// <returns>The parameter value.</returns>
        public override object EvaluateExpression(object target, BoundPropertyEntry entry, object parsedData, ExpressionBuilderContext context) {
            // This is the design-time path. It must pass the same trimmed expression as
            // GetCodeExpression so both give the same value.
            return GetEvalData(entry.Expression.Trim(), entry.DeclaringType, entry.Name);
        }

        /// <summary>
        /// Gets a value from the resourcelist
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <param name="target">The target.</param>
        /// <param name="entry">The entry.</param>
        /// <returns></returns>
        public static object GetEvalData(string expression, Type target, string entry) {
            // Comma, semicolon and pipe are all separators, so "Docs;Title" gives list "Docs" and
            // key "Title". Three or more parts, such as "a,b,c", throw below.
            string[] args = expression.Split(new char[] { ',', ';', '|' });
            string key;

            switch (args.Length) {
                case 1: // <Key>
                    // The single key is not trimmed here. Both callers trim the whole expression
                    // first.
                    key = args[0];
                    return ResourceListReader.GetValue(key, string.Empty, "");
                case 2: // <ListName>,<Key>
                    string listName = args[0].Trim();
                    key = args[1].Trim();
                    return ResourceListReader.GetValue(key,listName, "");
                default:
                    throw new ArgumentException("Expected parameter in the format '<ListName>,<Key>' or '<Key>'");
            }
        }
        #endregion
    }
}
