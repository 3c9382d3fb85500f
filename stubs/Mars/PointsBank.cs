// Stand-in for the Mars platform: the points-bank requests and results the adapter uses.
using System.Collections.ObjectModel;
using Obvifen.MMS.Entities.Billing;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.Participant;

namespace Obvifen.MMS.Entities.PointsBank
{
    #region Participant
    /// <summary>
    /// A participant as a result reports it.
    /// </summary>
    public class Participant
    {
        public ParticipantIdentity participantIdentity { get; set; }
        public ParticipantPointBalance pointBalance { get; set; }
        public IndividualInformation contactInformation { get; set; }
    }

    /// <summary>
    /// A participant's point balance.
    /// </summary>
    public class ParticipantPointBalance
    {
        public string pointBalance { get; set; }
    }
    #endregion

    #region Results
    /// <summary>
    /// The point balance result.
    /// </summary>
    public class PointBalanceSearchResult
    {
        public ServiceStatus status { get; set; }
        public Participant participant { get; set; }
    }

    /// <summary>
    /// The demographics result.
    /// </summary>
    public class DemographicsSearchResult
    {
        public ServiceStatus status { get; set; }
        public Participant participant { get; set; }
    }

    /// <summary>
    /// The account info result.
    /// </summary>
    public class AccountInfoSearchResult
    {
        public ServiceStatus status { get; set; }
        public Participant participant { get; set; }
    }

    /// <summary>
    /// The redemption result.
    /// </summary>
    public class RedeemPointsSearchResult
    {
        public ServiceStatus status { get; set; }
        public RedemptionDetails redemptionDetails { get; set; }
        public TransactionInformation transactionInformation { get; set; }
    }

    /// <summary>
    /// The cancel result.
    /// </summary>
    public class CancelPointsSearchResult
    {
        public ServiceStatus status { get; set; }
        public CancelDetails cancelDetails { get; set; }
        public TransactionInformation transactionInformation { get; set; }
    }

    /// <summary>
    /// The return result.
    /// </summary>
    public class ReturnPointsSearchResult
    {
        public ServiceStatus status { get; set; }
        public ReturnDetails returnDetails { get; set; }
        public TransactionInformation transactionInformation { get; set; }
    }

    /// <summary>
    /// The issue result.
    /// </summary>
    public class IssuePointsSearchResult
    {
        public ServiceStatus status { get; set; }
    }

    /// <summary>
    /// The reversal result.
    /// </summary>
    public class ReversePointsSearchResult
    {
        public ServiceStatus status { get; set; }
    }

    /// <summary>
    /// The transaction history result.
    /// </summary>
    public class TransactionSearchResult
    {
        public ServiceStatus status { get; set; }
    }

    /// <summary>
    /// The hold result.
    /// </summary>
    public class HoldPointsSearchResult
    {
        public ServiceStatus status { get; set; }
    }

    /// <summary>
    /// The service status result.
    /// </summary>
    public class ServiceStausSearchResult
    {
        public ServiceStatus status { get; set; }
    }
    #endregion

    #region Search Options
    /// <summary>
    /// A redemption request.
    /// </summary>
    public class RedeemPointsSearchOptions
    {
        public ParticipantIdentity participantIdentity { get; set; }
        public RedemptionDetails redemptionDetails { get; set; }
    }

    /// <summary>
    /// A cancel request.
    /// </summary>
    public class CancelPointsSearchOptions
    {
        public ParticipantIdentity participantIdentity { get; set; }
        public CancelDetails cancelDetails { get; set; }
    }

    /// <summary>
    /// A return request.
    /// </summary>
    public class ReturnPointsSearchOptions
    {
        public ParticipantIdentity participantIdentity { get; set; }
        public ReturnDetails returnDetails { get; set; }
    }

    /// <summary>
    /// An issue request.
    /// </summary>
    public class IssuePointsSearchOptions
    {
    }

    /// <summary>
    /// A reversal request.
    /// </summary>
    public class ReversePointsSearchOptions
    {
    }

    /// <summary>
    /// A transaction history request.
    /// </summary>
    public class TransactionSearchOptions
    {
    }

    /// <summary>
    /// A hold request.
    /// </summary>
    public class HoldPointsSearchOptions
    {
    }

    /// <summary>
    /// A service status request.
    /// </summary>
    public class ServiceStatusCheckSearchOptions
    {
    }
    #endregion

    #region Details
    /// <summary>
    /// What is redeemed.
    /// </summary>
    public class RedemptionDetails
    {
        public OrderInformation orderInformation { get; set; }
        public RedemptionInformation redemptionInformation { get; set; }
        public Collection<Item> items { get; set; }
    }

    /// <summary>
    /// What is cancelled.
    /// </summary>
    public class CancelDetails
    {
        public OriginalOrderInformation cancelOrderInformation { get; set; }
        public CancelInformation cancelInformation { get; set; }
        public Collection<Item> items { get; set; }
    }

    /// <summary>
    /// What is returned.
    /// </summary>
    public class ReturnDetails
    {
        public OriginalOrderInformation returnOrderInformation { get; set; }
        public ReturnInformation returnInformation { get; set; }
        public Collection<Item> items { get; set; }
    }

    /// <summary>
    /// The order being placed.
    /// </summary>
    public class OrderInformation
    {
        public string currentOrderId { get; set; }
    }

    /// <summary>
    /// The order that a cancel or return refers to.
    /// </summary>
    public class OriginalOrderInformation
    {
        public string originalOrderId { get; set; }
    }

    /// <summary>
    /// The invoice and points of a redemption.
    /// </summary>
    public class RedemptionInformation
    {
        public string invoiceId { get; set; }
        public string invoiceReferenceCode { get; set; }
        public long? pointAmount { get; set; }
    }

    /// <summary>
    /// The invoice, points and original transaction of a cancel.
    /// </summary>
    public class CancelInformation
    {
        public string invoiceId { get; set; }
        public string invoiceReferenceCode { get; set; }
        public string originalTransactionReferenceCode { get; set; }
        public long? pointAmount { get; set; }
    }

    /// <summary>
    /// The invoice, points and original transaction of a return.
    /// </summary>
    public class ReturnInformation
    {
        public string invoiceId { get; set; }
        public string invoiceReferenceCode { get; set; }
        public string originalTransactionReferenceCode { get; set; }
        public long? pointAmount { get; set; }
    }

    /// <summary>
    /// The transaction a result refers to.
    /// </summary>
    public class TransactionInformation
    {
        public string transactionReferenceCode { get; set; }
    }
    #endregion

    #region Items
    /// <summary>
    /// One order line item.
    /// </summary>
    public class Item
    {
        public CatalogInformation catalogInformation { get; set; }
        public ItemInformation itemInformation { get; set; }
        public PricingInformation pricingInformation { get; set; }
        public ParticipantDemographics shipToInformation { get; set; }
    }

    /// <summary>
    /// The catalog entry of an item.
    /// </summary>
    public class CatalogInformation
    {
        public string catalogItemNumber { get; set; }
        public string catalogItemDescription { get; set; }
    }

    /// <summary>
    /// The quantity and order line of an item.
    /// </summary>
    public class ItemInformation
    {
        public string quantity { get; set; }
        public string orderItemLineNumber { get; set; }
    }

    /// <summary>
    /// The priced components of an item.
    /// </summary>
    public class PricingInformation
    {
        public Collection<BillableComponent> billableComponents { get; set; }
    }
    #endregion
}
