// Stand-in for the maker's framework (NorveVia.UI.Framework), which no package registry serves.
using System;
using System.Runtime.CompilerServices;

namespace NorveVia.UI.Framework.Guards
{
    /// <summary>
    /// Argument checks. Where the caller gives no parameter name, the compiler supplies the
    /// argument's expression.
    /// </summary>
    public static class Guard
    {
        public static void ArgumentIsNotNull(
            object value,
            string message = null,
            [CallerArgumentExpression(nameof(value))] string paramName = null)
        {
            if (value == null)
                throw message == null
                    ? new ArgumentNullException(paramName)
                    : new ArgumentNullException(paramName, message);
        }

        public static void ArgumentIsNotNullOrEmpty(
            string text,
            string message = null,
            [CallerArgumentExpression(nameof(text))] string paramName = null)
        {
            ArgumentIsNotNull(text, message, paramName);
            if (text.Length == 0)
                throw new ArgumentException(message ?? "Value cannot be empty.", paramName);
        }

        public static void IsNotNullOrEmpty(
            string text,
            string message = null,
            [CallerArgumentExpression(nameof(text))] string paramName = null) =>
            ArgumentIsNotNullOrEmpty(text, message, paramName);
    }
}
