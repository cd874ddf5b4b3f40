/*
 * Holds the JSON request body for the tag read and write calls: a wrapper whose Tags list carries
 * name, value and quality entries that the service methods fill before serializing.
 */
using System.Collections.Generic;

namespace WAWebServiceInterface
{
    public class TagValueParamObj
    {
        public TagValueParamObj()
        {
            // The list starts empty so callers can Add entries at once without a null check.
            Tags = new List<TagValueParam>();
        }

        public IList<TagValueParam> Tags { get; set; }
    }

    public class TagValueParam
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public int Quality { get; set; }
        public TagValueParam()
        {
        }
        public TagValueParam(string name)
        {
            Name = name;
        }
        public TagValueParam(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }
}
