using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace System
{
    /// <summary>
    /// Represents a composite format string, along with the arguments to be formatted.
    /// </summary>
    /// <remarks>
    /// Implemented in .NET Framework 4.6
    /// </remarks>
    [SuppressMessage("Microsoft.Naming", "CA1715:IdentifiersShouldHaveCorrectPrefix")]
    internal sealed class FormattableString : IFormattable
    {
        private readonly string _format;
        private readonly object[] _arguments;

        /// <summary>
        /// Stores the array without copying, so callers must not change it afterward.
        /// </summary>
        internal FormattableString(string format, object[] arguments)
        {
            this._format = format;
            this._arguments = arguments;
        }

        /// <summary>
        /// Returns the composite format string.
        /// </summary>
        public string Format => this._format;

        /// <summary>
        /// Returns an object array that contains zero or more objects to format. Clients should not mutate the contents of the array.
        /// </summary>
        public object[] GetArguments() => this._arguments;

        /// <summary>
        /// The number of arguments to be formatted.
        /// </summary>
        public int ArgumentCount => this._arguments.Length;

        /// <summary>
        /// Returns one of the arguments to be formatted.
        /// </summary>
        /// <param name="index">The zero-based index of the argument to return.</param>
        /// <returns>The argument to format.</returns>
        public object GetArgument(int index) => this._arguments[index];

        /// <summary>
        /// Format to a string using the given culture.
        /// </summary>
        /// <param name="formatProvider">The culture to use.</param>
        /// <returns>The formatted string.</returns>
        public string ToString(IFormatProvider formatProvider) => string.Format(formatProvider, this._format, this._arguments);

        /// <summary>
        /// The format argument is ignored; only the provider affects the output.
        /// </summary>
        string IFormattable.ToString(string ignored, IFormatProvider formatProvider) => this.ToString(formatProvider);

        /// <summary>
        /// Format using the current culture.
        /// </summary>
        public override string ToString() => this.ToString(CultureInfo.CurrentCulture);

        /// <summary>
        /// Format to a string using the invariant culture.
        /// </summary>
        /// <param name="formattableString">The formattable string to convert.</param>
        /// <returns>The formatted string.</returns>
        public static string Invariant(FormattableString formattableString) => formattableString.ToString(CultureInfo.InvariantCulture);
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Provides methods to construct <see cref="FormattableString"/> instances.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces")]
    internal static class FormattableStringFactory
    {
        /// <summary>
        /// Create a <see cref="FormattableString"/> from a composite format string with associated arguments.
        /// </summary>
        /// <param name="format">A composite format string.</param>
        /// <param name="arguments">An object array that contains zero or more objects to format.</param>
        /// <returns>A <see cref="FormattableString"/> object created from the format string and supplied arguments.</returns>
        /// <exception cref="ArgumentNullException">
        ///     1) <paramref name="format"/> is null.
        /// or
        ///     2) <paramref name="arguments"/> is null.
        /// </exception>
        public static FormattableString Create(string format, params object[] arguments)
        {
            // Both null checks run before construction, so FormattableString always holds non-null
            // fields when built through this method.
            if (format == null)
            {
                throw new ArgumentNullException(nameof(format));
            }

            if (arguments == null)
            {
                throw new ArgumentNullException(nameof(arguments));
            }

            // The params array is kept as it is; Create("{0}", 5) formats to "5".
            return new FormattableString(format, arguments);
        }
    }
}
