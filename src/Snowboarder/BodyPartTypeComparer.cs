/*
 * Equality comparer for BodyPartType that compares values with == and hashes with the value's own
 * GetHashCode; Default creates one shared instance on first access, without locking.
 */
using System.Collections.Generic;

namespace Snowboarder
{
    public class BodyPartTypeComparer : IEqualityComparer<BodyPartType>
    {
        private static BodyPartTypeComparer defaultInstance;
        public static BodyPartTypeComparer Default 
        {
            get
            {
                if (defaultInstance == null)
                    defaultInstance = new BodyPartTypeComparer();
                return defaultInstance;
            }
        }
        public bool Equals(BodyPartType x, BodyPartType y)
        {
            return x == y;
        }
        public int GetHashCode(BodyPartType obj)
        {
            return obj.GetHashCode();
        }
    }
}
