using System;

namespace Google.Hpe.Utils
{
    /// <summary>
    ///     Argument checks.
    /// </summary>
    public static class Require
    {
        /// <summary>
        ///     Returns [value], or throws ArgumentNullException when it is null.
        /// </summary>
        public static T NotNull<T>(T value) where T : class
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            return value;
        }
    }
}
