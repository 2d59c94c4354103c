/*
 * Wraps one workflow state read from a property dictionary. Id, Name, Color, Closed and
 * EditableProperties are copied once at construction through the base class helpers and are
 * read-only afterwards; ToString shows the Name.
 */
using System.Collections.Generic;

namespace IssuesProvider.IrsModel
{
    public class State : BasicPropsWrapper
    {
        public string Id { get; private set; }
        public string Name{ get; private set; }
        public string Color { get; private set; }
        public string Closed { get; private set; }
        public List<string> EditableProperties { get; private set; }


        public State(Dictionary<string, object> props)
        {
            Id = GetValue(props, "Id");
            Name = GetValue(props, "Name");
            Color = GetValue(props, "Color");
            Closed = GetValue(props, "Closed");
            EditableProperties = GetStringCollection(props, "EditableProperties");
        }


        public override string ToString()
        {
            return Name;
        }
    }
}
