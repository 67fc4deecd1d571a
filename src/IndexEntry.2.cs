using System.Collections.Generic;

namespace hxs2chm
{
    /// <summary>
    /// A keyword index term. It holds either one file and context or, when several pages share the
    /// term, a child list mapping context to file.
    /// </summary>
    class IndexEntry
    {
        public string file = null;
        public string context = null;

        public SortedList<string, string> children = null;

        public IndexEntry (string url, string ctx)
        {   file = url;
            context = ctx;
        }
    }
}
