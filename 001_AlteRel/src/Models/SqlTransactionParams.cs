/*
 * Holds values for one SQL statement: query text, uidparam, an Update flag, two last-inserted-id
 * properties and string-keyed byte-array blobs.
 */
using System.Collections.Generic;

namespace AlteRel.Models
{
    public class SqlTransactionParams
    {
        public string query { get; set; }
        public string uidparam { get; set; }
        public object lastInsertedId { get; set; }
        public bool Update { get; set; }
        public object LastInsertedId { get; set; }
        public Dictionary<string, byte[]> blobs;


    
    }
}
