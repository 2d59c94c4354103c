/*
 * Wraps an IssueClass for binding, exposing its ClassName and its Classification as the display
 * name; the wrapped object stays reachable inside the assembly through Object.
 */
using IssuesProvider.IrsModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System;

namespace IssuesPresentation
{
    public class IssueClassViewModel :Utils.PropertyObservable
    {
        private IssueClass _issueClass;

        public IssueClassViewModel(IssueClass issueClass)
        {
            _issueClass = issueClass;
        }


        public String ClassName { get { return _issueClass.ClassName; } }
        public String DisplayName { get { return _issueClass.Classification; } }

        internal IssueClass Object { get { return _issueClass; } }
    }


}
