// Replacement for the generated Exchange Web Services (EWS) client: only the FindItem call that
// the legacy Exchange calendar service makes, with the EWS SOAP names, on the WCF client packages.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS
{
	internal static class Ns
	{
		public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
		public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
	}

	[ServiceContract(Namespace = Ns.Messages)]
	[XmlSerializerFormat]
	public interface ExchangeServicePortType
	{
		/// <summary>
		/// Only FindItem is declared in this stub, while the EWS service contract also has GetItem,
		/// CreateItem, SyncFolderItems and many other operations.
		/// </summary>
		[OperationContract(Action = Ns.Messages + "/FindItem", ReplyAction = "*")]
		FindItemResponse FindItem(FindItemRequest request);
	}

	public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>
	{
		public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
			: base(binding, remoteAddress)
		{
		}

		public FindItemResponse FindItem(FindItemRequest request)
		{
			return Channel.FindItem(request);
		}
	}

	[MessageContract(IsWrapped = false)]
	public class FindItemRequest
	{
		[MessageHeader(Namespace = Ns.Types)]
		public DateTimePrecisionType DateTimePrecision;

		[MessageBodyMember(Namespace = Ns.Messages, Order = 0)]
		public FindItemType FindItem;

		public FindItemRequest()
		{
		}

		/// <summary>
		/// Of the EWS headers, only DateTimePrecision is sent: the caller leaves impersonation,
		/// security context, mailbox culture, server version and time zone out (null).
		/// </summary>
		public FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, object mailboxCulture,
			object requestServerVersion, DateTimePrecisionType dateTimePrecision, object timeZoneContext, FindItemType findItem)
		{
			DateTimePrecision = dateTimePrecision;
			FindItem = findItem;
		}
	}

	[MessageContract(IsWrapped = false)]
	public class FindItemResponse
	{
		[MessageBodyMember(Name = "FindItemResponse", Namespace = Ns.Messages, Order = 0)]
		public FindItemResponseType FindItemResponse1;
	}

	[XmlType(Namespace = Ns.Messages)]
	public class FindItemType
	{
		public ItemResponseShapeType ItemShape;

		/// <summary>
		/// Only a CalendarView can be sent as the view in this stub; the EWS schema also allows
		/// IndexedPageItemView, FractionalPageItemView and ContactsView here.
		/// </summary>
		[XmlElement("CalendarView", typeof(CalendarViewType))]
		public object Item;

		[XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Ns.Types)]
		public BaseFolderIdType[] ParentFolderIds;

		[XmlAttribute]
		public ItemQueryTraversalType Traversal;
	}

	[XmlType(Namespace = Ns.Types)]
	public class ItemResponseShapeType
	{
		public DefaultShapeNamesType BaseShape;
	}

	[XmlType(Namespace = Ns.Types)]
	public class CalendarViewType
	{
		[XmlAttribute]
		public int MaxEntriesReturned;

		[XmlIgnore]
		public bool MaxEntriesReturnedSpecified;

		[XmlAttribute]
		public DateTime StartDate;

		[XmlAttribute]
		public DateTime EndDate;
	}

	[XmlInclude(typeof(DistinguishedFolderIdType))]
	[XmlType(Namespace = Ns.Types)]
	public abstract class BaseFolderIdType
	{
	}

	[XmlType(Namespace = Ns.Types)]
	public class DistinguishedFolderIdType : BaseFolderIdType
	{
		[XmlAttribute]
		public DistinguishedFolderIdNameType Id;
	}

	[XmlType(Namespace = Ns.Types)]
	public enum DistinguishedFolderIdNameType
	{
		/// <summary>
		/// calendar is the only folder name in this stub, whereas EWS also defines inbox, contacts,
		/// drafts and many others.
		/// </summary>
		calendar
	}

	[XmlType(Namespace = Ns.Types)]
	public enum DefaultShapeNamesType
	{
		AllProperties
	}

	[XmlType(Namespace = Ns.Types)]
	public enum ItemQueryTraversalType
	{
		Shallow
	}

	[XmlType(Namespace = Ns.Types)]
	public enum DateTimePrecisionType
	{
		Seconds
	}

	[XmlType(Namespace = Ns.Messages)]
	public class FindItemResponseType
	{
		public ArrayOfResponseMessagesType ResponseMessages;
	}

	[XmlType(Namespace = Ns.Messages)]
	public class ArrayOfResponseMessagesType
	{
		[XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
		public ResponseMessageType[] Items;
	}

	[XmlType(Namespace = Ns.Messages)]
	public class ResponseMessageType
	{
		public string MessageText;

		public string ResponseCode;

		[XmlAttribute]
		public ResponseClassType ResponseClass;
	}

	[XmlType(Namespace = Ns.Messages)]
	public class FindItemResponseMessageType : ResponseMessageType
	{
		public FindItemParentType RootFolder;
	}

	[XmlType(Namespace = Ns.Messages)]
	public enum ResponseClassType
	{
		Success,
		Warning,
		Error
	}

	[XmlType(Namespace = Ns.Types)]
	public class FindItemParentType
	{
		[XmlElement("Items", typeof(ArrayOfRealItemsType))]
		public object Item;
	}

	[XmlType(Namespace = Ns.Types)]
	public class ArrayOfRealItemsType
	{
		/// <summary>
		/// Only CalendarItem elements are mapped in this stub, whereas EWS Items can also hold
		/// Item, Message, Contact, Task and other item types.
		/// </summary>
		[XmlElement("CalendarItem")]
		public CalendarItemType[] Items;
	}

	[XmlType(Namespace = Ns.Types)]
	public class CalendarItemType
	{
		public ItemIdType ItemId;

		public string Subject;

		[XmlArrayItem("String")]
		public string[] Categories;

		public DateTime Start;

		public DateTime End;

		public bool IsAllDayEvent;

		public string Location;
	}

	[XmlType(Namespace = Ns.Types)]
	public class ItemIdType
	{
		[XmlAttribute]
		public string Id;
	}
}
