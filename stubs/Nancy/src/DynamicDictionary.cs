// A stand-in replacement for Nancy 2.x (DynamicDictionary), for running here: route captures and
// query values by case-insensitive name; a missing name gives null.
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace Nancy
{
    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public dynamic this[string name]
        {
            get
            {
                object value;
                // A missing name gives null in this stub, unlike Nancy, which returns an empty
                // DynamicDictionaryValue whose HasValue is false.
                return _values.TryGetValue(name, out value) ? value : null;
            }
        }

        internal void Set(string name, string value)
        {
            _values[name] = value;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }

        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            result = indexes.Length == 1 && indexes[0] is string ? this[(string)indexes[0]] : null;
            return true;
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            return _values.Keys;
        }
    }
}
