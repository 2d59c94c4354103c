/*
 * Base for the model classes that wrap an Instance. Subclasses set the protected _instance, and
 * this class exposes it, builds a moniker from its class name, id and schema, and serializes it to
 * JSON inside wrapper objects. The wrapped instance can be written alone or as a one-item list.
 * The extension method applies the same list wrapping to any sequence of instances.
 */
using System.Collections.Generic;
using System.Linq;

namespace IssuesProvider.IrsModel
{
    /// <summary>
    /// Адаптер для получения и работы с конкретным экземпляром
    /// Адаптерный класс, обертка вокруг Instance
    /// </summary>
    public class BaseInstanceAdapter
    {
        /// <summary>
        /// Set by derived constructors. While it is null, InstanceMoniker returns null.
        /// </summary>
        protected Instance _instance;
        public InstanceMoniker InstanceMoniker
        {
            get
            {
                if (_instance==null)
                {
                    return null;
                }
                // A new moniker is built on each read, copying only the three identifying fields.
                return new InstanceMoniker()
                {
                    className = _instance.className,
                    instanceId = _instance.instanceId,
                    schemaName = _instance.schemaName
                };
            }
        }

        public string AsJson()
        {
            // чтоб не переименовывать классы для сериализации, написал враппер, который сериализуется в корректный 
            // джейсон для отсылки.
            System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            // JavaScriptSerializer writes public members by name, so the wrapper's member
            // "instance" becomes the top-level JSON key around the instance data.
            return ser.Serialize(new InstanceWrapper() { instance = _instance });
        }

        /// <summary>
        /// Same data as AsJson but nested two levels as instances.instances holding a single
        /// element. It is virtual, so derived adapters can change the list body.
        /// </summary>
        public virtual string AsJsonList()
        {
            System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            return ser.Serialize(new InstanceListWrapper()
            {
                instances = new InstanceList()
                {
                    instances = new List<Instance>() { _instance }
                }
            });
        }

        public Instance Instance
        {
            get
            {
                return _instance;
            }
        }

    }

    public static class InstanceExtensions
    {
        /// <summary>
        /// ToList enumerates the sequence once, and an empty sequence gives an empty "instances"
        /// array.
        /// </summary>
        public static string AsJson(this IEnumerable<Instance> instances)
        {
            System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            return ser.Serialize(new InstanceListWrapper()
            {
                instances = new InstanceList()
                {
                    instances = instances.ToList()
                }
            });
        }
    }
}
