/*
 * Compares elements by Id alone and hashes the same Id, so elements fetched separately match in
 * sets and Distinct; a null element or a null Id hashes to 0.
 */
using System.Collections.Generic;
using Symbio.Service.Core.Data;

namespace SolManConnector.Utility
{
    public class ElementIdComparer : IEqualityComparer<Element>
    {
        public bool Equals(Element x, Element y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
            {
                return false;
            }

            return x.Id == y.Id;
        }

        public int GetHashCode(Element obj)
        {
            if (obj?.Id == null)
            {
                return 0;
            }

            return obj.Id.GetHashCode();
        }
    }
}
