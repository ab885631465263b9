/*
 * Declares a parameterless marker attribute that carries no data of its own.
 */
using System;

namespace RENBEMEX.OMS.DeliveryAgent.Common
{
    public class MarshaledOffsetAttribute: System.Attribute
    {
        public MarshaledOffsetAttribute()
        {
        }
    }

}
