/*
 * Holds a list of result lines and a problem flag, which start empty and false.
 */
using System.Collections.Generic;

namespace ValdaTec.Models
{
    public class ExternalNetworkConnectionStatus
    {
        public bool HadProblems { get; set; } = false;
        public IList<string> Results { get; set; } = new List<string>();
    }
}
