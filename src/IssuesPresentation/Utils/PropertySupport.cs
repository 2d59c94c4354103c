/*
 * Turns a property-access lambda into the property's name, so notification calls need no string
 * literals. Both overloads run the same checks: a null expression or a body that is not a plain
 * member access throws.
 */
using System;
using System.Linq.Expressions;

namespace IssuesPresentation.Utils
{
    public static class PropertySupport
    {
        public static String ExtractPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            if (propertyExpression == null)
            {
                throw new ArgumentNullException("propertyExpression");
            }

            // For example () => Parameter yields "Parameter"; a method call, or a body wrapped in
            // a conversion, is not a MemberExpression and is rejected.
            var memberExpression = propertyExpression.Body as MemberExpression;
            if (memberExpression == null)
            {
                throw new ArgumentException("", "propertyExpression");
            }

            return memberExpression.Member.Name;
        }


        public static String ExtractPropertyName<TObj, TProp>(Expression<Func<TObj, TProp>> propertyExpression)
        {
            if (propertyExpression == null)
            {
                throw new ArgumentNullException("propertyExpression");
            }

            var memberExpression = propertyExpression.Body as MemberExpression;
            if (memberExpression == null)
            {
                throw new ArgumentException("", "propertyExpression");
            }

            return memberExpression.Member.Name;
        }
    }
}
