// Stand-in for the Mars platform: the request, status and participant entities the adapter uses.
using System.Collections.ObjectModel;
using MarsFramework.Interfaces;
using Obvifen.MMS.Entities.PointsBank;

namespace Obvifen.MMS.Entities
{
    /// <summary>
    /// The calling application's data, handed along with each request.
    /// </summary>
    public class ApplicationData
    {
    }
}

namespace Obvifen.MMS.Entities.Performance
{
    /// <summary>
    /// What the platform passes to a plug-in entry point.
    /// </summary>
    public class ImplementationDataObject
    {
        public object MethodData { get; set; }
        public ApplicationData appData { get; set; }
        public IEvent iEvent { get; set; }
    }
}

namespace Obvifen.MMS.Entities.Performance.Interfaces
{
    /// <summary>
    /// The contract the platform calls on a points-bank plug-in.
    /// </summary>
    public interface IPointsBankImpl
    {
        PointBalanceSearchResult PointBalance(ImplementationDataObject data);
        AccountInfoSearchResult AccountInfo(ImplementationDataObject data);
        DemographicsSearchResult Demographics(ImplementationDataObject data);
        RedeemPointsSearchResult RedeemPoints(ImplementationDataObject data);
        CancelPointsSearchResult CancelPoints(ImplementationDataObject data);
        ReturnPointsSearchResult ReturnPoints(ImplementationDataObject data);
        IssuePointsSearchResult IssuePoints(ImplementationDataObject data);
        ReversePointsSearchResult ReversePoints(ImplementationDataObject data);
        TransactionSearchResult TransactionHistory(ImplementationDataObject data);
        HoldPointsSearchResult HoldPoints(ImplementationDataObject data);
        ServiceStausSearchResult ServiceStatusCheck(ImplementationDataObject data);
    }
}

namespace Obvifen.MMS.Entities.Core
{
    /// <summary>
    /// The outcome of a request.
    /// </summary>
    public class ServiceStatus
    {
        public long StatusCode { get; set; }
        public string StatusMessage { get; set; }
        public Collection<string> DetailedMessage { get; set; }
    }
}

namespace Obvifen.MMS.Entities.Billing
{
    /// <summary>
    /// One priced component of an item, such as its POINTS value.
    /// </summary>
    public class BillableComponent
    {
        public string componentValueType { get; set; }
        public string componentValue { get; set; }
    }
}

namespace Obvifen.MMS.Entities.Participant
{
    /// <summary>
    /// Identifies a participant's account.
    /// </summary>
    public class ParticipantIdentity
    {
        public string accountIdentifier { get; set; }
        public Collection<AccountParm> accountParms { get; set; }
    }

    /// <summary>
    /// A named account parameter.
    /// </summary>
    public class AccountParm
    {
        public string parmName { get; set; }
        public string parmValue { get; set; }
    }

    /// <summary>
    /// A participant's personal information.
    /// </summary>
    public class IndividualInformation
    {
        public ParticipantDemographics contactInformation { get; set; }
    }

    /// <summary>
    /// Name, e-mail, phones and addresses.
    /// </summary>
    public class ParticipantDemographics
    {
        public ContactName contactName { get; set; }
        public string emailAddress { get; set; }
        public Collection<ContactNumber> contactNumbers { get; set; }
        public Collection<Address> addresses { get; set; }
    }

    /// <summary>
    /// A person's name.
    /// </summary>
    public class ContactName
    {
        public string firstName { get; set; }
        public string middleName { get; set; }
        public string lastName { get; set; }
    }

    /// <summary>
    /// A phone number and its kind.
    /// </summary>
    public class ContactNumber
    {
        public PhoneType phoneType { get; set; }
        public string phoneNumber { get; set; }
    }

    /// <summary>
    /// The kind of a phone number.
    /// </summary>
    public enum PhoneType
    {
        Home = 0,
        Business = 1,
        Mobile = 2
    }

    /// <summary>
    /// A postal address.
    /// </summary>
    public class Address
    {
        public string addressLine1 { get; set; }
        public string addressLine2 { get; set; }
        public string city { get; set; }
        public string stateProvince { get; set; }
        public string postalCode { get; set; }
        public string countryCode { get; set; }
    }
}
