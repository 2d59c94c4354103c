/*
 * Read-only views over audit record instances. AuditRecord reads author, author id, date, action
 * and a list of property changes from the instance's property bag. Each change entry is a
 * dictionary that PropertyChangeWrapper turns into Property, OldValue and NewValue strings through
 * BasicPropsWrapper.GetValue. CustomActionAuditRecord reports an action name supplied by the
 * caller and falls back to the stored one when that name is null or empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace IssuesProvider.IrsModel
{
    public class PropertyChangeWrapper:BasicPropsWrapper
    {
        public PropertyChangeWrapper(string property,string oldValue,string newValue)
        {
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
        }
        /// <summary>
        /// Each missing key or non-string value becomes null rather than an error.
        /// </summary>
        public PropertyChangeWrapper(Dictionary<string, object> propertyChangeDetails)
        {
            Property = GetValue(propertyChangeDetails,"Property");
            OldValue = GetValue(propertyChangeDetails, "OldValue");
            NewValue = GetValue(propertyChangeDetails, "NewValue");
        }

        public string Property { get; private set; }
        public string OldValue { get; private set; }
        public string NewValue { get; private set; }
    }
    public class AuditRecord : BaseInstanceAdapter
    {

        public AuditRecord(Instance instance)
        {
            _instance = instance;
        }

        public string RecordBy
        {
            get
            {
                _instance.properties.TryGetValue("RecordBy", out var tempObj);
                return tempObj as string;
            }
        }

        public string RecordById
        {
            get
            {
                _instance.properties.TryGetValue("RecordById", out var tempObj);
                return tempObj as string;
            }
        }

        public DateTime RecordDate
        {
            get
            {
                _instance.properties.TryGetValue("RecordDate", out var tempObj);
                var str = tempObj as string;

                // A missing or non-string date gives DateTime.MinValue. A string that is not a
                // parsable date makes DateTime.Parse throw FormatException, and parsing follows
                // the current culture.
                return str != null ? DateTime.Parse(str) : DateTime.MinValue;
            }
        }

        public virtual string Action
        {
            get
            {
                _instance.properties.TryGetValue("Action", out var tempObj);
                return tempObj as string;
            }
        }

        public List<PropertyChangeWrapper> Changes
        {
            get
            {
                // "Values" holds the change entries. A missing key gives an empty list, never
                // null.
                if (_instance.properties.TryGetValue("Values", out var tempObj))
                {
                    var entries = tempObj as IEnumerable;		/* Cast to IEnumerable */
                    if (entries == null) return new List<PropertyChangeWrapper>();				/* Cast failed so return no properties */
                    // Cast throws InvalidCastException when any element is not a
                    // Dictionary<string,object>. Each read builds a new list, so changes made to
                    // it are not kept.
                    return entries.Cast< Dictionary<string,object>>().Select(v => new PropertyChangeWrapper(v)).ToList();	/* Return the value property list */
                }

                return new List<PropertyChangeWrapper>();			/* No properties */
            }
        }

    }

    public class CustomActionAuditRecord : AuditRecord
    {
        /// <summary>
        /// The empty default makes Action fall back to the stored value.
        /// </summary>
        string _action = "";

        public CustomActionAuditRecord(Instance instance, string actionName) : base(instance)
        {
            _action = actionName;
        }

        public override string Action
        {
            get
            {
                // For example, actionName null or "" returns the instance's own "Action" property,
                // while "Approve" returns "Approve" whatever is stored.
                if (string.IsNullOrEmpty(_action))
                {
                    return base.Action;
                }

                return _action;
            }
        }
    }
}
