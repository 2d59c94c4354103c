/*
 * Parses and rebuilds issue indicator strings of the form Type?key=value&key=value, holding the
 * pairs in a string dictionary with values HTML-decoded on parse and HTML-encoded on output. Each
 * subclass recognises its own type prefix with a static Is check and adds typed accessors over
 * particular keys, overriding the element-ID accessor so each kind uses its own key and separator.
 * Typed getters return null when a key is absent, and setters add or overwrite the key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace IssuesPresentation
{
    public class IssueIndicatorBase
    {
        /// <summary>
        /// Used by subclasses that build an indicator from scratch and set Type themselves.
        /// </summary>
        protected IssueIndicatorBase()
        {
            Params = new Dictionary<string, string>();
        }
        /// <summary>
        /// The string must contain '?' and every pair an '=', or indexing ptype[1] or pp[1] throws;
        /// a repeated key makes Add throw. Example: "/Revit?RevitView=A&amp;amp;B&amp;FileName=x"
        /// gives Type "/Revit", RevitView "A&amp;B" and FileName "x".
        /// </summary>
        public IssueIndicatorBase(string indicator)
        {
            var ptype = indicator.Split(new char[1] { '?' });
            Type = ptype[0];
            Params = new Dictionary<string, string>();
            // '&' separates the pairs; the '&' that starts an encoded character belongs to its value
            foreach (var pm in Regex.Split(ptype[1], @"&(?!#?\w+;)"))
            {
                // Limiting the split to two parts keeps any '=' inside the value.
                var pp = pm.Split(new char[1] { '=' }, 2);
                Params.Add(pp[0],HttpUtility.HtmlDecode(pp[1]));
            }
        }
        public string Type { get; set; }
        public Dictionary<string, string> Params { get; set; }

        public override string ToString()
        {
            // Encoding here pairs with the decode in the constructor, so an '&' in a value becomes
            // "&amp;" and is not taken as a pair separator when parsed again.
            return Type + "?" +
                   string.Join("&", Params.Select(
                       p => p.Key + "=" + HttpUtility.HtmlEncode(p.Value)));
        }

        public string FileName
        {
            get
            {
                string res;
                Params.TryGetValue("FileName", out res);
                return res;
            }
            set { Params["FileName"] = value; }
        }

        /// <summary>
        /// The base form joins IDs with ';' under "ElementId", so ["a","b"] is stored as "a;b". The
        /// getter returns a new list each time, so changing it does not change Params; an absent
        /// key gives an empty list.
        /// </summary>
        public virtual List<string> ElementId
        {
            get
            {
                if (Params.ContainsKey("ElementId"))
                    return Params["ElementId"].Split(new char[1] { ';' }).ToList();
                return new List<string>();
            }
            set { Params["ElementId"] = string.Join(";", value); }

        }

    }

    public class NavigatorIssueIndicator : IssueIndicatorBase
    {
        public NavigatorIssueIndicator(string indicator) : base(indicator)
        {
        }
        /// <summary>
        /// The prefix check includes the '?', so "/DgnDb" with no parameters is not recognised.
        /// </summary>
        public static bool Is(string str)
        {
            if (String.IsNullOrEmpty(str))
                return false;
            return str.StartsWith("/DgnDb?");
        }

        /// <summary>
        /// Navigator indicators keep element IDs under "RevitConnectorID" with the same ';'
        /// separator.
        /// </summary>
        public override List<string> ElementId
        {
            get
            {
                if (Params.ContainsKey("RevitConnectorID"))
                    return Params["RevitConnectorID"].Split(new char[1] { ';' }).ToList();
                return new List<string>();
            }
            set { Params["RevitConnectorID"] = string.Join(";", value); }
        }
    }

    public class ModelIssueIndicator : IssueIndicatorBase
    {
        public ModelIssueIndicator(string indicator) : base(indicator)
        {
        }
        public static bool Is(string str)
        {
            if (String.IsNullOrEmpty(str))
                return false;
            return str.StartsWith("/iModel?");
        }

        /// <summary>
        /// Model indicators use "ElementIds" joined by spaces, so ["1","2"] is stored as "1 2".
        /// </summary>
        public override List<string> ElementId
        {
            get
            {
                if (Params.ContainsKey("ElementIds"))
                    return Params["ElementIds"].Split(new char[1] { ' ' }).ToList();
                return new List<string>();
            }
            set { Params["ElementIds"] = string.Join(" ", value); }
        }

        public string BridgeType
        {
            get
            {
                string res;
                Params.TryGetValue("BridgeType", out res);
                return res;
            }
            set { Params["BridgeType"] = value; }
        }

        /// <summary>
        /// Dictionary lookups are case-sensitive, so the key must be exactly "modelId".
        /// </summary>
        public string ModelId
        {
            get
            {
                string res;
                Params.TryGetValue("modelId", out res);
                return res;
            }
            set { Params["modelId"] = value; }
        }

        public string ModelName
        {
            get
            {
                string res;
                Params.TryGetValue("modelName", out res);
                return res;
            }
            set { Params["modelName"] = value; }
        }
    }

    public class RevitIssueIndicator : IssueIndicatorBase
    {
        /// <summary>
        /// With no parameters set, ToString gives "/Revit?", which Is still recognises.
        /// </summary>
        public RevitIssueIndicator()
        {
            Type = "/Revit";
        }
 
        public RevitIssueIndicator(string indicator)
            : base(indicator)
        {
        }

        public static bool Is(string str)
        {
            if (String.IsNullOrEmpty(str))
                return false;
            return str.StartsWith("/Revit?");
        }

        public string RevitView
        {
            get
            {
                string res;
                Params.TryGetValue("RevitView", out res);
                return res;
            }
            set { Params["RevitView"] = value; }
        }

        public string PwdiProject
        {
            get
            {
                string res;
                Params.TryGetValue("PwdiProject", out res);
                return res;
            }
            set { Params["PwdiProject"] = value; }
        }

        public string ProjectItemRepositoryId
        {
            get
            {
                string res;
                Params.TryGetValue("ProjectItemRepositoryId", out res);     
                return res;
            }
            set { Params["ProjectItemRepositoryId"] = value; }
        }
    }

    public class ACADIssueIndicator : IssueIndicatorBase
    {
        public ACADIssueIndicator()
        {
            Type = "/ACAD";
        }

        public ACADIssueIndicator(string indicator)
            : base(indicator)
        {
        }

        public static bool Is(string str)
        {
            if (String.IsNullOrEmpty(str))
                return false;
            return str.StartsWith("/ACAD?");
        }

        public string LayoutId
        {
            get
            {
                string res;
                Params.TryGetValue("LayoutId", out res);
                return res;
            }
            set { Params["LayoutId"] = value; }
        }

        public string Location
        {
            get
            {
                string res;
                Params.TryGetValue("Location", out res);
                return res;
            }
            set { Params["Location"] = value; }
        }
    }
}
