/*
 * Holds one index entry: the file and context it refers to, plus an optional sorted list of
 * children.
 */
using System.Collections.Generic;


namespace hxs2chm
{
    public class IndexEntry
    {
        public string file;
        public string context;
        public SortedList<string, string> children;
        public IndexEntry(string fileSpec, string Context)
        {
            file = fileSpec;
            context = Context;
            // Children start null rather than empty, so a list must be created before adding any.
            children = null;
        }
    }
}
