using System.Collections.Generic;

namespace App
{
    public class Document
    {
        public string Name;
        /// <summary>
        /// Stays 4096 when the decoded data has no field 5.
        /// </summary>
        public int Extent = 4096;
        public List<RequestBatch> Features = new List<RequestBatch>();
    }
}
