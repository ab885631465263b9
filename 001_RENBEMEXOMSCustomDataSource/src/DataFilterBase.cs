/*
 * Base class for the generated filters: derived classes implement Filter, set m_FilterString, and
 * can call IN to test whether a value appears in a list.
 */
using System; 

namespace RENBEMEX.OMS.CustomDataSource
{
    public abstract class DataFilterBase : IDataFilter
    {
        protected string m_FilterString;
        public abstract bool Filter(object x, params object[] values);
        public string FilterString
        {
            get { return m_FilterString; }
        }

        /// <summary>
        /// Uses Equals, so boxed values must match in type as well as value: 5 as int is not found
        /// in {5L}. An empty array gives false, and value must be non-null because Equals is called
        /// on it.
        /// </summary>
        public bool IN(object value, object[] pValues)
        {
            object[] values;
            if (pValues.Length > 0)
                values = pValues;
            else
                return false;

            for (int itr = 0; itr < values.Length; ++itr)
                if (value.Equals(values[itr]))
                    return true;

            return false;
        }
    }
}
