// Stand-in for the web part connection attributes, which Mono's System.Web lacks.
// The host reads them to offer a part's connection points.
namespace System.Web.UI.WebControls.WebParts
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ConnectionConsumerAttribute : Attribute
    {
        public ConnectionConsumerAttribute(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConnectionProviderAttribute : Attribute
    {
        public ConnectionProviderAttribute(string displayName, string id)
        {
            DisplayName = displayName;
            ID = id;
        }

        public string DisplayName { get; private set; }

        public string ID { get; private set; }

        public bool AllowsMultipleConnections { get; set; }
    }
}
