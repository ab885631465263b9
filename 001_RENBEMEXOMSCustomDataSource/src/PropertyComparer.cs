/*
 * Holds the shared part of a sort comparer bound to one property of an item type. That property
 * must exist and carry a PropertyUsage attribute with a non-negative Index, which becomes
 * PropertyIndex. Derived classes supply CompareResult for the actual ordering, and Compare flips
 * its sign for a descending sort. SetComparerProperty can rebind the comparer to another property
 * after construction.
 */
using System;
using System.Reflection;
using System.ComponentModel;
namespace RENBEMEX.OMS.CustomDataSource
{
    public abstract class PropertyComparer : IPropertyComparer
    {
        public const int INVALID_PROPERTYID = -1;

        /// <summary>
        /// Stays -1 until a property is bound successfully.
        /// </summary>
        private int m_PropertyIndex = INVALID_PROPERTYID;
        private PropertyDescriptor m_Property = null;
        private ListSortDirection m_SortDirection = ListSortDirection.Ascending;
        private Type m_ComparerType = null;
        private bool m_RestrictSecondSorting = false;

        public int PropertyIndex
        {
            get { return m_PropertyIndex; }
        }

        public PropertyDescriptor Property
        {
            get { return m_Property; }
        }

        public ListSortDirection SortDirection
        {
            get { return m_SortDirection; }
            set { m_SortDirection = value; }
        }

        public Type ComparerType
        {
            get { return m_ComparerType; }
        }

        public bool RestrictSecondSorting
        {
            get { return m_RestrictSecondSorting; }
            set { m_RestrictSecondSorting = value; }
        }

        /// <summary>
        /// Trims the name, then binds using the type argument, because ComparerType is set only
        /// after binding succeeds. Failure throws ArgumentException with the property name as the
        /// parameter name.
        /// </summary>
        public PropertyComparer(Type type, string comparerProperty)
        {
            comparerProperty = comparerProperty.Trim();
            if (SetComparerProperty(type, comparerProperty) == INVALID_PROPERTYID)
            {
                throw new ArgumentException("Invalid Property to compare", comparerProperty);
            }
            else
            {
                m_ComparerType = type;
            }
        }
        /// <summary>
        /// Searches only the shown properties. For a property marked Show false, this returns null,
        /// so Property becomes null while PropertyIndex is still set.
        /// </summary>
        private PropertyDescriptor GetPropertyDescriptor(string comparerProperty, Type type)
        {
            PropertyDescriptorCollection props = PropertyUsage.GetShownProperties(type);
            return props[comparerProperty];
        }

        /// <summary>
        /// Reflection finds the property, and the first PropertyUsage attribute, including
        /// inherited ones, supplies the index. For example, Index 3 returns 3. Any failure returns
        /// -1 and leaves the earlier Property and PropertyIndex in place.
        /// </summary>
        public int SetComparerProperty(Type type, string comparerProperty)
        {
            PropertyInfo pi = type.GetProperty(comparerProperty);
            if (pi == null)
                return INVALID_PROPERTYID;
            object[] attributes = pi.GetCustomAttributes(typeof(PropertyUsage), true);
            if (attributes.Length > 0)
            {
                PropertyUsage pu = (PropertyUsage)attributes[0];
                if (pu.Index < 0)    ///< Don't wnat to consider property whihc is not displayed 
                    return INVALID_PROPERTYID;
                m_Property = GetPropertyDescriptor(comparerProperty, type);
                m_PropertyIndex = pu.Index;
                return PropertyIndex;
            }
            else
            {
                return INVALID_PROPERTYID;
            }
        }

        /// <summary>
        /// Same steps as the overload above, but on ComparerType, so it works only after
        /// construction succeeded. The name is not trimmed here.
        /// </summary>
        public int SetComparerProperty(string comparerProperty)
        {
            Type type = ComparerType;
            PropertyInfo pi = type.GetProperty(comparerProperty);
            if (pi == null)
                return INVALID_PROPERTYID;
            object[] attributes = pi.GetCustomAttributes(typeof(PropertyUsage), true);
            if (attributes.Length > 0)
            {
                PropertyUsage pu = (PropertyUsage)attributes[0];
                if (pu.Index < 0)            ///< Don't wnat to consider property whihc is not displayed 
                    return INVALID_PROPERTYID;
                m_Property = GetPropertyDescriptor(comparerProperty, type);
                m_PropertyIndex = pu.Index;
                return PropertyIndex;
            }
            else
            {
                return INVALID_PROPERTYID;
            }
        }
        /// <summary>
        /// For example, a CompareResult of 1 becomes -1 when SortDirection is Descending.
        /// </summary>
        public int Compare(object x, object y)
        {
            int result = CompareResult(x, y);
            if (SortDirection == ListSortDirection.Descending)
                result *= (-1);

            return result;
        }

        public abstract int CompareResult(object x, object y);
        public abstract PropertyComparer CreateInstance();
    }
}
