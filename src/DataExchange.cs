using TestTools.Exceptions;

namespace TestTools
{
    public static class DataExchange
    {
        /// <summary>
        /// Placeholder that reports success without reading the file or using the mapping.
        /// </summary>
        public static bool FromExcel(this  object obj, string fileName, MappingConfig config)
        {
            return true;
        }


        /// <summary>
        /// Placeholder that reports success without writing anything.
        /// </summary>
        public static bool ToExcel(this  object obj, string fileName, MappingConfig config)
        {
            return true;
        }

    }
}
