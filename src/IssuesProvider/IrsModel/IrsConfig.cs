/*
 * Wraps a form-definition instance. Most properties read a string by key through the indexer, so a
 * missing key throws KeyNotFoundException, while a non-string value gives null. The "Definition"
 * property holds JSON: DefinitionXml converts it once through the JSON-to-XML reader and caches
 * the result, and Form deserializes Width and Height on every read. ResetToInstance swaps the
 * wrapped instance and clears that cache, so the next DefinitionXml read rebuilds it from the new
 * definition.
 */
namespace IssuesProvider.IrsModel
{
    public class FormDefinition : BaseInstanceAdapter
    {
        /// <summary>
        /// Cache for DefinitionXml. It is null until first read and after ResetToInstance.
        /// </summary>
        System.Xml.XmlDocument _definitionXml;
        public FormDefinition(Instance instance)
        {
            _instance = instance;
        }

        public string Name
        {
            get
            {
                return _instance.properties["Name"] as string;
            }
        }

        public string ClassName
        {
            get
            {
                return _instance.properties["ClassName"] as string;
            }
        }

        public string Discipline
        {
            get
            {
                return _instance.properties["Discipline"] as string;
            }
        }

        public string Classification
        {
            get
            {
                return _instance.properties["Classification"] as string;
            }
        }

        public string ClassDisplayLabel
        {
            get
            {
                return _instance.properties["ClassDisplayLabel"] as string;
            }
        }

        public string FormId
        {
            get
            {
                return _instance.properties["FormId"] as string;
            }
        }

        public bool IsApproved
        {
            get
            {
                if (_instance.properties.TryGetValue("Status", out var tempObj))
                {
                    // Only a status whose text is exactly "Approved" counts, compared
                    // case-sensitively. A missing key gives false.
                    return tempObj.ToString() == "Approved";
                }

                return false;
            }
        }

        public System.Xml.XmlDocument DefinitionXml
        {
            get
            {
                if (_definitionXml == null)
                {
                    var definitionString = DefinitionString;
                    // JsonReaderWriterFactory presents the JSON as XML elements, so the JSON
                    // object tree can be queried as an XmlDocument. Default reader quotas apply.
                    var definitionDocument = System.Xml.Linq.XDocument.Load(System.Runtime.Serialization.Json.JsonReaderWriterFactory
                         .CreateJsonReader(System.Text.Encoding.UTF8.GetBytes(definitionString),
                            new System.Xml.XmlDictionaryReaderQuotas()));
                    // Stored so later reads return the same XmlDocument until ResetToInstance
                    // clears it.
                    _definitionXml = definitionDocument.ToXmlDocument();
                }
                return _definitionXml;
            }
        }

        public string DefinitionString
        {
            get
            {
                // The indexer throws when "Definition" is absent. A value that is not a string
                // gives null.
                if (!(_instance.properties["Definition"] is string definition))
                {
                    return null;
                }

                return definition;
            }
        }

        public DefForm Form
        {
            get
            {
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                // The definition JSON must contain a "Form" object, for example
                // {"Form":{"Width":800,"Height":600}}. Other members are ignored, and a missing
                // "Form" makes the result null.
                var resultObj = serializer.Deserialize<DefFormWrapper>(DefinitionString);
                return resultObj.Form;
            }
        }

        public void ResetToInstance(Instance newInstance)
        {
            _instance = newInstance;
            // Clearing the cache is required, or DefinitionXml would keep returning the old
            // instance's definition.
            _definitionXml = null;
        }
        
    }

    public class DefForm
    {
        public int Width { get; set;}
        public int Height { get; set; }
    }

    public class DefFormWrapper
    {
        public DefForm Form { get; set; }
    }
}
