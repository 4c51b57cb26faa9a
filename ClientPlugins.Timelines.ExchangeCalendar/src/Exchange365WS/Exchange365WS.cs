using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

// Client of the Exchange Web Services SOAP endpoint: the FindItem operation and its messages, with
// the XmlSerializer data contracts of the EWS messages (m:) and types (t:) namespaces.
namespace ClientPlugins.Timelines.ExchangeCalendar.Exchange365WS
{
    internal static class EwsNamespaces
    {
        /// <summary>
        /// XmlSerializer matches elements by name and namespace, so these must equal the EWS schema
        /// URIs exactly; otherwise response elements go unrecognised and their fields stay null.
        /// </summary>
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    /// <summary>
    /// XmlSerializerFormat makes the [Xml*] attributes on the types below decide the wire format,
    /// not DataContractSerializer rules.
    /// </summary>
    [ServiceContract(Namespace = EwsNamespaces.Messages)]
    [XmlSerializerFormat]
    public interface ExchangeServicePortType
    {
        /// <summary>
        /// ReplyAction "*" accepts a reply with any SOAP action as this operation's response.
        /// </summary>
        [OperationContract(Action = EwsNamespaces.Messages + "/FindItem", ReplyAction = "*")]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public class ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
        : ClientBase<ExchangeServicePortType>(binding, remoteAddress), ExchangeServicePortType
    {
        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageHeader(Namespace = EwsNamespaces.Types)] public object ExchangeImpersonation;
        [MessageHeader(Namespace = EwsNamespaces.Types)] public object SerializedSecurityContext;
        [MessageHeader(Namespace = EwsNamespaces.Types)] public object MailboxCulture;
        [MessageHeader(Namespace = EwsNamespaces.Types)] public object RequestServerVersion;
        [MessageHeader(Namespace = EwsNamespaces.Types)] public DateTimePrecisionType DateTimePrecision;
        [MessageHeader(Namespace = EwsNamespaces.Types)] public object TimeZoneContext;
        [MessageBodyMember(Namespace = EwsNamespaces.Messages, Order = 0)] public FindItemType FindItem;

        public FindItemRequest()
        {
        }

        public FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, object mailboxCulture, object requestServerVersion,
            DateTimePrecisionType dateTimePrecision, object timeZoneContext, FindItemType findItem)
        {
            ExchangeImpersonation = exchangeImpersonation;
            SerializedSecurityContext = serializedSecurityContext;
            MailboxCulture = mailboxCulture;
            RequestServerVersion = requestServerVersion;
            DateTimePrecision = dateTimePrecision;
            TimeZoneContext = timeZoneContext;
            FindItem = findItem;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        /// <summary>
        /// C# forbids a member named like its enclosing type, hence FindItemResponse1; Name maps it
        /// back to the FindItemResponse element.
        /// </summary>
        [MessageBodyMember(Name = "FindItemResponse", Namespace = EwsNamespaces.Messages, Order = 0)]
        public FindItemResponseType FindItemResponse1;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DateTimePrecisionType { Seconds, Milliseconds }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemType
    {
        public ItemResponseShapeType ItemShape;

        /// <summary>
        /// Only CalendarView is listed, so Item must hold a CalendarViewType; any other type makes
        /// serialization throw.
        /// </summary>
        [XmlElement("CalendarView", typeof(CalendarViewType))]
        public object Item;

        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = EwsNamespaces.Types)]
        public BaseFolderIdType[] ParentFolderIds;

        [XmlAttribute]
        public ItemQueryTraversalType Traversal;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DefaultShapeNamesType { IdOnly, Default, AllProperties }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ItemQueryTraversalType { Shallow, SoftDeleted, Associated }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarViewType
    {
        [XmlAttribute] public int MaxEntriesReturned;
        /// <summary>
        /// XmlSerializer writes MaxEntriesReturned only while this is true; setting the count alone
        /// sends no limit.
        /// </summary>
        [XmlIgnore] public bool MaxEntriesReturnedSpecified;
        /// <summary>
        /// The DateTime Kind decides the text: Utc is written with Z, Local with the machine's
        /// offset, Unspecified with none.
        /// </summary>
        [XmlAttribute] public DateTime StartDate;
        [XmlAttribute] public DateTime EndDate;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public abstract class BaseFolderIdType
    {
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        [XmlAttribute] public DistinguishedFolderIdNameType Id;
    }

    /// <summary>
    /// Enum names are written as they stand, so the member keeps the lowercase id the schema uses.
    /// </summary>
    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DistinguishedFolderIdNameType { calendar }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Only FindItemResponseMessage elements are read into Items; any other child of
        /// ResponseMessages is skipped.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ResponseClassType { Success, Warning, Error }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ResponseMessageType
    {
        public string MessageText;
        public string ResponseCode;
        [XmlAttribute] public ResponseClassType ResponseClass;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class FindItemParentType
    {
        [XmlElement("Items", typeof(ArrayOfRealItemsType))]
        public object Item;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// Only CalendarItem elements are read; other item kinds in the folder are skipped.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        public ItemType[] Items;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemIdType
    {
        [XmlAttribute] public string Id;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemType
    {
        public ItemIdType ItemId;
        public string Subject;
        [XmlArrayItem("String")] public string[] Categories;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarItemType : ItemType
    {
        public DateTime Start;
        public DateTime End;
        public bool IsAllDayEvent;
        public string Location;
    }
}
