using System;
using IssuesProvider;
using IssuesProvider.IrsModel;
using System.Collections;
using System.Linq;
using System.Collections.Generic;

namespace IssuesPresentation.FormRender
{
    public class AuditRecordVm
	{
        private AuditRecord _record;
        private PropertyChangeWrapper _change;

        public AuditRecordVm(Instance inst, AuditRecord record, PropertyChangeWrapper change)
		{
			_record = record;
			// Row ids in the property name are replaced by row positions. A null change stays
			// null.
			_change = change != null ? PropertyChangeWrapperExtension.CloneWithNumberedItems(change, inst) : null;
		}

        public DateTime RecordDate
        {
			get { return _record.RecordDate; }
        }

        public AuditRecord Record
        {
            get { return _record; }
        }

        public PropertyChangeWrapper Change
        {
            get { return _change; }
        }
    }

	public static class PropertyChangeWrapperExtension
	{
		/// <summary>
		/// Allows to clone PropertyChangeWrapper by replacing property values like [rowguid] to [Первая строка]
		/// </summary>
		/// <param name="wProp">Wrapper to clone.</param>
		/// <param name="inst">Instance to get additional information (Rows of Items).</param>
		/// <returns>Cloned wrapper with orginals reflected values instead guids.</returns>
		public static PropertyChangeWrapper CloneWithNumberedItems(this PropertyChangeWrapper wProp, Instance inst)
		{
			string modValue = null;
			// E.g. "Items[42,Qty]" takes 42, the part before the comma, as the row id and becomes
			// "Items[<Row> 3]". Anything after ']' is dropped. A name that is not an ArrayList
			// property of inst is kept as it is.
			if (wProp.Property.Contains("["))
			{
				int startPos = wProp.Property.IndexOf('[');
				var propName = wProp.Property.Substring(0, startPos);
				//It is item of the collection. Need to define index.
				if (inst.properties.ContainsKey(propName) && inst.properties[propName] is ArrayList)
				{
					// Expects a ']' after the first '['.
					int endPos = wProp.Property.IndexOf(']');
					var itemCords = wProp.Property.Substring(startPos + 1, endPos - startPos - 1).Split(',');
					//Get an adapted list of item dictionaries
					var allItems = (inst.properties[propName] as ArrayList).OfType<Dictionary<string, object>>().ToList();
					//Find index
					var itemDict = allItems.FirstOrDefault(itm => itm.ContainsKey("id") && itm["id"].ToString() == itemCords[0]);
					if (itemDict != null)
					{
						// The 1-based position counts only dictionary elements. Other elements are
						// skipped.
						modValue = propName + string.Format("[{0} {1}]", LocalizedStrings.Row, allItems.IndexOf(itemDict) + 1);
					}
					else
					{
						modValue = propName + string.Format("[{0}]", LocalizedStrings.DeletedRow); 
					}
				}
			}

			if (modValue == null)
			{
				modValue = wProp.Property;
			}
			// Old and new values pass through unchanged. Only the property text differs.
			return new PropertyChangeWrapper(modValue, wProp.OldValue, wProp.NewValue);
		}
	}
}
