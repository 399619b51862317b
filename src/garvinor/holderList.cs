/*
 * Wraps a float list; the constructor stores the given reference.
 */
using System.Collections.Generic;

namespace garvinor
{
    class HolderList
    {
        public List<float> list;
        public HolderList(List<float> list)
        {
            this.list = list;
        }
    }
}
