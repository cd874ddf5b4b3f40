/*
 * Defines the shapes that tag-service responses are mapped onto. Each holds a Result with Ret and
 * Total codes, tag list items with name and description, per-tag read entries of name, string
 * value and quality, and a bare Ret code returned by writes.
 */
using System.Collections.Generic;

namespace WAWebServiceInterface
{
    public class WAGetValResult
    {
        public int Ret { get; set; }
        public int Total { get; set; }
    }
    public class WATagListItem
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
    public class WAGetTagListResponseObj
    {
        public WAGetValResult Result { get; set; }
        public List<WATagListItem> Tags { get; set; }
    }

    public class WAGetValValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int Quality { get; set; }

        public WAGetValValue()
        {
        }

        public WAGetValValue(string name,string value,int quality)
        {
            Name = name;
            Value = value;
            Quality = quality;
        }
        
    }

    public class WAGetValResponseObj
    {
        public WAGetValResult Result { get; set; }
        public List<WAGetValValue> Values { get; set; }

    }

    public class WASetValResponseObj
    {
        /// <summary>
        /// Every write method in WAWebService treats zero as success and any other value as "set
        /// value failed".
        /// </summary>
        public int Ret { get; set; }
    }
}
