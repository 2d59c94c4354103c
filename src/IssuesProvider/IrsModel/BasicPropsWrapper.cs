/*
 * Helpers that read typed values out of a string-keyed property dictionary and return a fallback
 * instead of throwing when a key is missing or holds the wrong type. Integers fall back to -1,
 * strings and collections to null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace IssuesProvider.IrsModel
{
    public class BasicPropsWrapper
    {

        protected int GetInt(Dictionary<string, object> props, string key)
        {
            if (props.TryGetValue(key, out var val))
            {
                try
                {
                    // Unboxing needs an exact boxed int. A boxed long or a numeric string fails
                    // the cast and ends at -1, and so does a stored -1.
                    var intVal = (int)val;
                    return intVal;
                }
                catch
                {
                    // can't cast value
                }
            }
            return -1;
        }

        protected string GetValue(Dictionary<string, object> props, string key)
        {
            if (props.TryGetValue(key, out var val))
            {
                // A value that is not a string gives null, the same as a missing key.
                return val as string;
            }
            return null;
        }

        protected List<object> GetCollection(Dictionary<string, object> props, string key)
        {
            if (props.TryGetValue(key, out var val))
            {
                // Any IEnumerable qualifies, including a string, which becomes a list of its
                // characters.
                var valCollection = val as IEnumerable;
                if (valCollection != null)
                    return valCollection.Cast<Object>().ToList();
            }
            return null;
        }

        protected List<string> GetStringCollection(Dictionary<string, object> props, string key)
        {
            var valCollection = GetCollection(props, key);
            if (valCollection != null)
                return valCollection.Cast<string>().ToList();
            return null;
        }


    }
}
