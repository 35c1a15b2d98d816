namespace SyleLioClassLib.Constants
{
    /// <summary>
    /// How a list filter compares a name with the text typed beside it, as a class (Id is the
    /// number of the same comparator in FilterQueryComparatorsEnum; None turns the filter off).
    /// </summary>
    public sealed class FilterComparatorType
    {
        public static readonly FilterComparatorType None = new FilterComparatorType(0, "None");

        public static readonly FilterComparatorType Equal = new FilterComparatorType(1, "Equal");

        public static readonly FilterComparatorType Contains = new FilterComparatorType(2, "Contains");

        public static readonly FilterComparatorType StartsWith = new FilterComparatorType(3, "Starts with");

        public static readonly FilterComparatorType[] All = new FilterComparatorType[] { None, Equal, Contains, StartsWith };

        private FilterComparatorType(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; }

        public string Name { get; }

        /// <summary>The comparator of this number, or null when there is none.</summary>
        public static FilterComparatorType Find(int id)
        {
            // look the number up among the comparators
            foreach (FilterComparatorType comparator in All)
            {
                if (comparator.Id == id)
                {
                    return comparator;
                }
            }
            return null;
        }
    }
}
