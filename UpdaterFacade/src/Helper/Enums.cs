using System;

namespace UpdaterFacade.Helper
{
    /// <summary>
    /// Steps through the values of an enum in ascending order of value.
    /// </summary>
    public static class Enums
    {
        /// <summary>
        /// The next smaller value of the enum, e.g. Read16Byte gives Read4Byte; the smallest value
        /// throws InvalidOperationException.
        /// </summary>
        public static Enum Prev(Enum value)
        {
            Array values = SortedValues(value);
            int index = Array.IndexOf(values, value);
            if (index <= 0)
            {
                throw new InvalidOperationException(value + " has no previous value");
            }
            return (Enum)values.GetValue(index - 1);
        }

        /// <summary>
        /// Whether a smaller value than this one is declared.
        /// </summary>
        public static bool HasPrev(Enum value)
        {
            return Array.IndexOf(SortedValues(value), value) > 0;
        }

        private static Array SortedValues(Enum value)
        {
            // Enum.GetValues sorts by the unsigned magnitude of the values.
            return Enum.GetValues(value.GetType());
        }
    }
}
