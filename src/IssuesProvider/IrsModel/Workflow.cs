/*
 * Exposes a workflow instance's properties as typed values: classification, discipline, start
 * states, states, the uninitialized state and transitions. Every getter reads _instance.properties
 * afresh and builds new lists and new State or Transition objects on each access. Nothing is
 * cached, so edits to a returned list are not kept. A missing or wrongly typed value falls back to
 * an empty string, an empty list or null, but an element of the wrong type inside a collection
 * makes Cast throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace IssuesProvider.IrsModel
{
    public class Workflow : BaseInstanceAdapter
    {
        /// <summary>
        /// Holds the instance as given, so the getters reflect its current properties.
        /// </summary>
        public Workflow(Instance instance)
        {
            _instance = instance;
        }
        
        public string Classification
        {
            get
            {
                object classificationObj;
                _instance.properties.TryGetValue("Classification", out classificationObj);
                // A missing key and a non-string value both give string.Empty.
                string retVal = classificationObj as string;
                if (retVal != null)
                {
                    return retVal;
                }
                return string.Empty;
            }
        }

        public string Discipline
        {
            get
            {
                object discObj;
                _instance.properties.TryGetValue("Discipline", out discObj);
                string retVal = discObj as string;
                if (retVal != null)
                {
                    return retVal;
                }
                return string.Empty;
            }
        }

        public List<string> StartStates
        {
            get
            {
                object ssObj;
                if (_instance.properties.TryGetValue("StartStates", out ssObj))
                {
                    IEnumerable retVal = ssObj as IEnumerable;
                    if (retVal != null)
                    {
                        // Cast throws InvalidCastException if any element is not a string.
                        return retVal.Cast<string>().ToList<string>();
                    }
                }

                return new List<string>();
            }
        }

        public List<State> States
        {
            get
            {
                object statesObj;
                if (_instance.properties.TryGetValue("States", out statesObj))
                {
                    IEnumerable statesColl = statesObj as IEnumerable;
                    if (statesColl == null)
                    {
                        return new List<State>();
                    }
                    // Each element must be a Dictionary<string, object>, or Cast throws while the
                    // list is built.
                    return statesColl.Cast<Dictionary<string, object>>().Select((v) => new State(v)).ToList<State>();
                }

                return new List<State>();
            }
        }

        public State UninitializedState
        {
            get
            {
                object valuesObj;
                // Returns null when the key is missing or its value is not a dictionary, unlike
                // the collection getters, which return empty lists.
                if (_instance.properties.TryGetValue("UninitializedState", out valuesObj) && valuesObj is Dictionary<string, object>)
                {
                    return new State(valuesObj as Dictionary<string, object>);
                }

                return null;
            }
        }

        public List<Transition> Transitions
        {
            get
            {
                object transitionsObj;
                if (_instance.properties.TryGetValue("Transitions", out transitionsObj))
                {
                    IEnumerable transitionsColl = transitionsObj as IEnumerable;
                    if (transitionsColl == null)
                    {
                        return new List<Transition>();
                    }
                    return transitionsColl.Cast<Dictionary<string, object>>().Select((v) => new Transition(v)).ToList<Transition>();
                }

                return new List<Transition>();
            }
        }

        public List<Transition> StartTransitions
        {
            get
            {
                object stransitionsObj;
                if (_instance.properties.TryGetValue("StartingTransitions", out stransitionsObj))
                {
                    IEnumerable stransitions = stransitionsObj as IEnumerable;
                    // A missing key, a value that is not enumerable, and an empty collection all
                    // fall back to the predefined start transition.
                    if (stransitions == null || stransitions.Cast<Dictionary<string, object>>().Count() == 0)
                    {
                        return PredefinedStartTransitions;
                    }
                    return stransitions.Cast<Dictionary<string, object>>().Select((v) => new Transition(v)).ToList<Transition>();
                }

                return PredefinedStartTransitions;
            }
        }

        /// <summary>
        /// Builds one transition into the first start state with a localized submit label. For
        /// example, StartStates ["Open","Draft"] gives a single transition whose End is ["Open"],
        /// and no start states gives an empty list.
        /// </summary>
        private List<Transition> PredefinedStartTransitions
        {
            get
            {
                if (!StartStates.Any())
                {
                    return new List<Transition>();
                }
                string stateName = StartStates[0];
                Dictionary<string, object> props = new Dictionary<string, object>();
                props["SubmitDisplay"] = string.Format(LocalizedStrings.Workflow_CreateAs_0, stateName);
                props["End"] = new List<string>() { stateName };
                return new List<Transition>() { new Transition(props) };
            }
        }
    }
}
