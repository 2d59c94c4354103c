using System.Collections.Generic;

namespace IssuesProvider.IrsModel
{
    public enum TransitionNotesEnum
    {
        None = 1,
        Optional = 2,
        Required = 3

    }


    public class Transition : BasicPropsWrapper
    {
        /// <summary>
        /// state the transition starts at (if null, will be start for the issue 
        /// when it is created
        /// </summary>
        public string Start { get; private set; }

        /// <summary>
        /// Potential end states for the transition
        /// </summary>
        public List<string> End { get; private set; }

        /// <summary>
        /// Pairs of properties assignment during the transition (field name and value)
        /// </summary>
        public List<KeyValuePair<string, string>> PropAssigns { get; private set; }

        /// <summary>
        /// The display for the trasition's submit button
        /// </summary>
        public string SubmitDisplay { get; private set; }

        /// <summary>
        /// The transition button color
        /// </summary>
        public string ButtonColor { get; private set; }


        /// <summary>
        /// Note requirement for  the transition
        /// </summary>
        public TransitionNotesEnum Note { get; private set; }
        

        public Transition(Dictionary<string, object> props)
        {
            Start = GetValue(props, "Start");
            SubmitDisplay = GetValue(props, "SubmitDisplay");
            ButtonColor = GetValue(props, "ButtonColor");
            End = GetStringCollection(props, "End");


            int noteInt = GetInt(props, "Notes");

            Note = (TransitionNotesEnum) ((noteInt > 0) ? noteInt : 1);

            PropAssigns = new List<KeyValuePair<string, string>>();
            List<object> assigns = GetCollection(props, "PropertyAssignments");

            if (assigns == null)
            {
                return;
            }

            foreach (var item in assigns)
            {
                if (item is Dictionary<string, object>)
                {
                    Dictionary<string, object> currAssign = item as Dictionary<string, object>;
                    if (currAssign.ContainsKey("Property") && currAssign.ContainsKey("Value")
                        && currAssign["Property"] is string && currAssign["Value"] is string)
                    {
                        KeyValuePair<string, string> assign = new KeyValuePair<string, string>((string)currAssign["Property"], (string)currAssign["Value"]);
                        PropAssigns.Add(assign);
                    }
                }
            }


        }


        public override string ToString()
        {
            return SubmitDisplay;
        }
    }

}
