/*
 * Defines a WCF client for the report server's ReportService2010 SOAP endpoint, limited to listing
 * catalog items and reading a data source's definition. The interface gives the SOAP actions and
 * the XmlSerializer format. The message contract classes set the wrapper elements, the header and
 * the order of body elements, all in the report server namespace. The client class implements the
 * interface explicitly by passing calls to its channel, and adds public overloads that take plain
 * arguments and build the request messages.
 */
namespace BiPortal.ReportingService2010
{
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Threading.Tasks;

    /// <summary>
    /// The report server's ReportService2010 SOAP endpoint, with only the operations the
    /// connectors call.
    /// </summary>
    [ServiceContract(Namespace = ReportServerNamespace.Value, ConfigurationName = "ReportingService2010.ReportingService2010Soap")]
    public interface ReportingService2010Soap
    {
        /// <summary>
        /// The action is the namespace plus the operation name, which the server uses to route the
        /// call. ReplyAction "*" accepts a reply with any action.
        /// </summary>
        [OperationContract(Action = ReportServerNamespace.Value + "/ListChildren", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        Task<ListChildrenResponse> ListChildrenAsync(ListChildrenRequest request);

        /// <summary>
        /// Unlike ListChildren, this operation is declared synchronously, so callers block until
        /// the reply arrives.
        /// </summary>
        [OperationContract(Action = ReportServerNamespace.Value + "/GetDataSourceContents", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        GetDataSourceContentsResponse GetDataSourceContents(GetDataSourceContentsRequest request);
    }

    internal static class ReportServerNamespace
    {
        /// <summary>
        /// Every type, wrapper and member below uses this namespace. A different value would make
        /// the server fail to recognise the elements.
        /// </summary>
        internal const string Value = "http://schemas.microsoft.com/sqlserver/reporting/2010/03/01/ReportServer";
    }

    [System.Xml.Serialization.XmlType(Namespace = ReportServerNamespace.Value)]
    [System.Xml.Serialization.XmlRoot(Namespace = ReportServerNamespace.Value, IsNullable = false)]
    public partial class TrustedUserHeader
    {
    }

    [System.Xml.Serialization.XmlType(Namespace = ReportServerNamespace.Value)]
    public partial class CatalogItem
    {
        /// <summary>
        /// Only these four catalog fields are mapped. Other elements in the server's reply are
        /// ignored when it is deserialized.
        /// </summary>
        public string ID { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string TypeName { get; set; }
    }

    [System.Xml.Serialization.XmlType(Namespace = ReportServerNamespace.Value)]
    public partial class DataSourceDefinition
    {
        /// <summary>
        /// The data source's extension and connection string. These are the values that data source
        /// rules such as SsrsDataSources read.
        /// </summary>
        public string Extension { get; set; }
        public string ConnectString { get; set; }
    }

    [MessageContract(WrapperName = "ListChildren", WrapperNamespace = ReportServerNamespace.Value, IsWrapped = true)]
    public partial class ListChildrenRequest
    {
        /// <summary>
        /// Sent as a SOAP header, not in the body. An empty TrustedUserHeader instance still adds
        /// an element.
        /// </summary>
        [MessageHeader(Namespace = ReportServerNamespace.Value)]
        public TrustedUserHeader TrustedUserHeader;

        /// <summary>
        /// Order sets the element order in the wrapped body: ItemPath is written before Recursive.
        /// </summary>
        [MessageBodyMember(Namespace = ReportServerNamespace.Value, Order = 0)]
        public string ItemPath;

        [MessageBodyMember(Namespace = ReportServerNamespace.Value, Order = 1)]
        public bool Recursive;
    }

    [MessageContract(WrapperName = "ListChildrenResponse", WrapperNamespace = ReportServerNamespace.Value, IsWrapped = true)]
    public partial class ListChildrenResponse
    {
        /// <summary>
        /// With IsNullable set to false, null entries in the array are not written as nil elements.
        /// </summary>
        [MessageBodyMember(Namespace = ReportServerNamespace.Value, Order = 0)]
        [System.Xml.Serialization.XmlArrayItem(IsNullable = false)]
        public CatalogItem[] CatalogItems;
    }

    [MessageContract(WrapperName = "GetDataSourceContents", WrapperNamespace = ReportServerNamespace.Value, IsWrapped = true)]
    public partial class GetDataSourceContentsRequest
    {
        [MessageHeader(Namespace = ReportServerNamespace.Value)]
        public TrustedUserHeader TrustedUserHeader;

        [MessageBodyMember(Namespace = ReportServerNamespace.Value, Order = 0)]
        public string DataSource;
    }

    [MessageContract(WrapperName = "GetDataSourceContentsResponse", WrapperNamespace = ReportServerNamespace.Value, IsWrapped = true)]
    public partial class GetDataSourceContentsResponse
    {
        [MessageBodyMember(Namespace = ReportServerNamespace.Value, Order = 0)]
        public DataSourceDefinition Definition;
    }

    public partial class ReportingService2010SoapClient : ClientBase<ReportingService2010Soap>, ReportingService2010Soap
    {
        /// <summary>
        /// The binding and address come from the caller, so no client endpoint configuration is
        /// read.
        /// </summary>
        public ReportingService2010SoapClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Explicit interface implementation: callers reach the channel either through the
        /// interface or through the overload below.
        /// </summary>
        Task<ListChildrenResponse> ReportingService2010Soap.ListChildrenAsync(ListChildrenRequest request)
        {
            return Channel.ListChildrenAsync(request);
        }

        /// <summary>
        /// Wraps the three arguments in a ListChildrenRequest and calls the explicit member through
        /// the interface cast.
        /// </summary>
        public Task<ListChildrenResponse> ListChildrenAsync(TrustedUserHeader TrustedUserHeader, string ItemPath, bool Recursive)
        {
            var request = new ListChildrenRequest { TrustedUserHeader = TrustedUserHeader, ItemPath = ItemPath, Recursive = Recursive };
            return ((ReportingService2010Soap)this).ListChildrenAsync(request);
        }

        GetDataSourceContentsResponse ReportingService2010Soap.GetDataSourceContents(GetDataSourceContentsRequest request)
        {
            return Channel.GetDataSourceContents(request);
        }

        /// <summary>
        /// Returns the definition through an out parameter and drops the rest of the response. The
        /// call blocks because the operation is synchronous.
        /// </summary>
        public void GetDataSourceContents(TrustedUserHeader TrustedUserHeader, string DataSource, out DataSourceDefinition Definition)
        {
            var request = new GetDataSourceContentsRequest { TrustedUserHeader = TrustedUserHeader, DataSource = DataSource };
            Definition = ((ReportingService2010Soap)this).GetDataSourceContents(request).Definition;
        }
    }
}
