/*
 * Defines the PropertyUsage attribute, which marks which properties of an item type are shown and
 * in what column order. GetShownProperties reads those attributes through TypeDescriptor and
 * returns the marked properties sorted by Index, reporting a duplicate Index as a
 * PropertyUsageException that names the property. ExtendedPropertyChangedEventArgs adds the old
 * and new values to the standard property-changed arguments.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections;



namespace RENBEMEX.OMS.CustomDataSource
{
    public class PropertyUsageException : Exception
    {
        public PropertyUsageException(string message, Exception ex)
            : base(message, ex)
        {
        }
    }

    /// <summary>
    /// Index stays 0 when the one-argument constructor is used. Two properties marked that way
    /// collide in GetShownProperties.
    /// </summary>
    public class PropertyUsage : System.Attribute
    {
        private bool m_Show;
        public bool Show
        {
            get
            {
                return m_Show;
            }
            set
            {
                m_Show = value;
            }
        }

        private int m_Index;
        public int Index
        {
            get
            {
                return m_Index;
            }
            set
            {
                m_Index = value;
            }
        }

        private string m_DisplayName;
        public string DisplayName
        {
            get
            {
                return m_DisplayName;
            }
            set
            {
                m_DisplayName = value;
            }
        }

        public PropertyUsage(bool show)
        {
            Show = show;
        }

        public PropertyUsage(bool show, int index)
        {
            this.Show = show;
            this.Index = index;
        }

        /// <summary>
        /// Keeps only properties whose attribute has Show true, keyed by Index in a SortedList, so
        /// the order follows Index rather than declaration order. For example, Name with Index 2
        /// and Id with Index 0 give [Id, Name]. Gaps between indexes are allowed.
        /// </summary>
        public static PropertyDescriptorCollection GetShownProperties(Type type)
        {
            SortedList<int, PropertyDescriptor> PropertyOrder = new SortedList<int, PropertyDescriptor>();
            PropertyDescriptorCollection Properties = TypeDescriptor.GetProperties(type);
            PropertyUsage pu = null;
            foreach (PropertyDescriptor pro in Properties)
            {
                if (pro.Attributes.Count > 0)
                {
                    // The attribute indexer returns null when the property has no PropertyUsage,
                    // so such properties are skipped.
                    pu = (PropertyUsage)pro.Attributes[typeof(PropertyUsage)];
                    if ((null != pu) && (pu.Show))
                    {
                        try
                        {
                            // SortedList.Add throws on a duplicate key. The error is rethrown
                            // naming the index and the property that collided.
                            PropertyOrder.Add(pu.Index, pro);
                        }
                        catch(Exception ex)
                        {
                            throw new PropertyUsageException("Error while adding Index " + pu.Index + " for property " + pro.Name, ex);
                        }
                        
                    }
                }
            }

            PropertyDescriptor[] PDesc = new PropertyDescriptor[PropertyOrder.Count];
            for (int i = 0; i < PropertyOrder.Count; i++)
            {
                // Keys are read in ascending order, so the array is ordered by Index.
                PDesc[i] = PropertyOrder[PropertyOrder.Keys[i]];
            }

            PropertyDescriptorCollection orderedProperties = new PropertyDescriptorCollection(PDesc);
            return orderedProperties;
        }


        /// <summary>
        /// With hidden true, properties marked Show false are included too. With hidden false the
        /// result is the same as the one-argument overload.
        /// </summary>
        public static PropertyDescriptorCollection GetShownProperties(Type type, bool hidden)
        {
            if (!hidden)
                return GetShownProperties(type);

            SortedList<int, PropertyDescriptor> PropertyOrder = new SortedList<int, PropertyDescriptor>();
            PropertyDescriptorCollection Properties = TypeDescriptor.GetProperties(type);
            PropertyUsage pu = null;

            foreach (PropertyDescriptor pro in Properties)
            {
                if (pro.Attributes.Count > 0)
                {
                    pu = (PropertyUsage)pro.Attributes[typeof(PropertyUsage)];
                    if (null != pu)
                    {
                        try
                        {
                            PropertyOrder.Add(pu.Index, pro);
                        }
                        catch (Exception ex)
                        {
                            throw new PropertyUsageException("Error while adding Index " + pu.Index + " for property " + pro.Name, ex);
                        }

                    }
                }
            }
            PropertyDescriptor[] PDesc = new PropertyDescriptor[PropertyOrder.Count];
            for (int i = 0; i < PropertyOrder.Count; i++)
            {
                PDesc[i] = PropertyOrder[PropertyOrder.Keys[i]];
            }

            PropertyDescriptorCollection orderedProperties = new PropertyDescriptorCollection(PDesc);
            return orderedProperties;
        }
    }

 

    public class ExtendedPropertyChangedEventArgs : PropertyChangedEventArgs
    {
        private object m_OldValue;
        public object OldValue
        {
            get
            {
                return m_OldValue;
            }
        }

        private object m_NewValue;
        public object NewValue
        {
            get
            {
                return m_NewValue;
            }
        }

        /// <summary>
        /// Stores the old and new values exactly as given, alongside the property name passed to
        /// the base class.
        /// </summary>
        public ExtendedPropertyChangedEventArgs(string propertyName, object oldValue, object newValue)
            : base(propertyName)
        {
            m_NewValue = newValue;
            m_OldValue = oldValue;
        }
    }
}
