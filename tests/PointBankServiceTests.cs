/*
 * Drives BrivalinPointBankService through IPointsBankImpl against the banking app that the class
 * fixture hosts, and all tests of the class share that app. Data wraps each request in an
 * ImplementationDataObject, and AssertStatus checks each result against an ErrorFields value.
 * Tests that move points on account 100001 read its balance first and compare against that, since
 * other tests change it as well. Some tests also inspect the order the service recorded by passing
 * the returned reference code to fixture.Bank.GetOrder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Brivalin.Utilities;
using MarsFramework;
using MarsFramework.Entities;
using Obvifen.MMS.Entities;
using Obvifen.MMS.Entities.Billing;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.Participant;
using Obvifen.MMS.Entities.Performance;
using Obvifen.MMS.Entities.Performance.Interfaces;
using Obvifen.MMS.Entities.PointsBank;
using Xunit;

namespace Brivalin.Tests
{
    /// <summary>
    /// The adapter as the host joins it, against the banking stand-in and the accounts it ships:
    /// 100001 (US, 50000 points), 200002 (CA, 12000), 300003 (GB, 800, no mobile phone).
    /// </summary>
    public class PointBankServiceTests : IClassFixture<BankingServiceFixture>
    {
        /// <summary>
        /// Kept so tests can restore the service URL and read recorded orders.
        /// </summary>
        private readonly BankingServiceFixture fixture;
        /// <summary>
        /// The unreachable-service test expects this adapter to read BRIVALIN_SERVICE_URL on each
        /// call rather than once.
        /// </summary>
        private readonly IPointsBankImpl bank = new BrivalinPointBankService();

        public PointBankServiceTests(BankingServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        #region Jobs
        [Fact]
        public void PointBalance_AnswersTheAccountBalance()
        {
            // No test moves points on 200002, so its balance can be asserted as the exact value
            // 12000.
            PointBalanceSearchResult result = bank.PointBalance(Data(Account("200002")));

            AssertStatus(ErrorFields.SUCCESS, result.status);
            Assert.Equal("12000", result.participant.pointBalance.pointBalance);
        }

        [Fact]
        public void AccountInfo_MapsBalanceSegmentsNameAndPhones()
        {
            AccountInfoSearchResult result = bank.AccountInfo(Data(Account("200002")));

            AssertStatus(ErrorFields.SUCCESS, result.status);
            Assert.Equal("12000", result.participant.pointBalance.pointBalance);
            // Parameters are expected in this order, product segment first and then sub-segment.
            Assert.Equal(new[] { "ProductSegment=WYNCANADA", "ProductSubSegment=SILVER" }, result.participant.participantIdentity.accountParms.Select(p => p.parmName + "=" + p.parmValue));
            ParticipantDemographics contact = result.participant.contactInformation.contactInformation;
            Assert.Equal("Bruno Tremblay", contact.contactName.firstName + " " + contact.contactName.lastName);
            Assert.Equal(new[] { "Home 555-0201", "Business 555-0202", "Mobile 555-0203" }, contact.contactNumbers.Select(n => n.phoneType + " " + n.phoneNumber));
        }

        [Theory]
        [InlineData("100001", "0")]
        [InlineData("300003", "WYNGLOBAL")]
        public void AccountInfo_MapsOtherCountriesToTheirSegment(string account, string segment)
        {
            AccountInfoSearchResult result = bank.AccountInfo(Data(Account(account)));

            // Only the first parameter, the product segment, is checked for these accounts.
            Assert.Equal(segment, result.participant.participantIdentity.accountParms[0].parmValue);
        }

        [Fact]
        public void Demographics_MapsTheProfileWithTheSetPhonesOnly()
        {
            DemographicsSearchResult result = bank.Demographics(Data(Account("300003")));

            AssertStatus(ErrorFields.SUCCESS, result.status);
            Assert.Equal("300003", result.participant.participantIdentity.accountIdentifier);
            ParticipantDemographics contact = result.participant.contactInformation.contactInformation;
            Assert.Equal("Chloe Evans", contact.contactName.firstName + " " + contact.contactName.lastName);
            // Account 300003 has no mobile phone, so only the phones that are set appear, in Home
            // then Business order.
            Assert.Equal(new[] { PhoneType.Home, PhoneType.Business }, contact.contactNumbers.Select(n => n.phoneType));
            // Assert.Single fails on zero or several addresses.
            Address address = Assert.Single(contact.addresses);
            Assert.Equal("8 High Street, Bristol BS1 4DJ GB", address.addressLine1 + ", " + address.city + " " + address.postalCode + " " + address.countryCode);
        }

        [Fact]
        public void RedeemPoints_LowersTheBalance()
        {
            // Read first, because other tests share this account on the same running service.
            long before = Balance("100001");

            RedeemPointsSearchResult result = bank.RedeemPoints(Data(Redemption("100001", 300)));

            AssertStatus(ErrorFields.SUCCESS, result.status);
            // Later tests pass this reference code to cancel or return the redemption.
            Assert.False(string.IsNullOrEmpty(result.transactionInformation.transactionReferenceCode));
            Assert.Equal(before - 300, Balance("100001"));
        }

        [Fact]
        public void CancelPoints_GivesTheRedemptionBack()
        {
            long before = Balance("100001");
            // The reference code returned by the redemption ties the cancel to it.
            string reference = bank.RedeemPoints(Data(Redemption("100001", 400))).transactionInformation.transactionReferenceCode;

            CancelPointsSearchResult result = bank.CancelPoints(Data(Cancel("100001", reference, 400)));

            AssertStatus(ErrorFields.SUCCESS, result.status);
            // Cancelling gives back all 400 points, so the balance returns to its earlier value.
            Assert.Equal(before, Balance("100001"));
        }

        [Fact]
        public void ReturnPoints_CreditsAPartialReturn()
        {
            long before = Balance("100001");
            string reference = bank.RedeemPoints(Data(Redemption("100001", 600))).transactionInformation.transactionReferenceCode;

            ReturnPointsSearchResult result = bank.ReturnPoints(Data(Return("100001", reference, 250)));

            AssertStatus(ErrorFields.SUCCESS, result.status);
            // With a start of B, redeeming 600 leaves B - 600 and returning 250 leaves B - 350.
            Assert.Equal(before - 600 + 250, Balance("100001"));
        }

        [Theory]
        [InlineData("IssuePoints")]
        [InlineData("ReversePoints")]
        [InlineData("TransactionHistory")]
        [InlineData("HoldPoints")]
        [InlineData("ServiceStatusCheck")]
        public void UnsupportedEntryPoints_AnswerNotImplemented(string entryPoint)
        {
            // Each entry point gets an empty options object, since the expected answer is
            // NOT_IMPLEMENTED whatever the payload holds.
            Dictionary<string, Func<ServiceStatus>> calls = new Dictionary<string, Func<ServiceStatus>>
            {
                { "IssuePoints", () => bank.IssuePoints(Data(new IssuePointsSearchOptions())).status },
                { "ReversePoints", () => bank.ReversePoints(Data(new ReversePointsSearchOptions())).status },
                { "TransactionHistory", () => bank.TransactionHistory(Data(new TransactionSearchOptions())).status },
                { "HoldPoints", () => bank.HoldPoints(Data(new HoldPointsSearchOptions())).status },
                { "ServiceStatusCheck", () => bank.ServiceStatusCheck(Data(new ServiceStatusCheckSearchOptions())).status },
            };

            AssertStatus(ErrorFields.NOT_IMPLEMENTED, calls[entryPoint]());
        }
        #endregion

        #region Rules and error paths
        /// <summary>
        /// Each case holds a call, the expected ErrorFields value and the single expected detail
        /// message.
        /// </summary>
        public static IEnumerable<object[]> InvalidRequests()
        {
            // This request breaks two rules, a non-numeric account and no invoice, yet only
            // "invoiceId is required" is expected, so the missing-field check is reported before
            // the data-type check.
            RedeemPointsSearchOptions badAccountAndNoInvoice = Redemption("A-1", 10);
            badAccountAndNoInvoice.redemptionDetails.redemptionInformation.invoiceId = null;
            yield return Case(b => b.PointBalance(Data(Account(null))).status, ErrorFields.MISSING_REQUIRED_FIELD, "accountIdentifier is required");
            // A non-numeric account is a data-type error, while a null account is a missing field.
            yield return Case(b => b.Demographics(Data(Account("AB-12"))).status, ErrorFields.INVALID_DATA_TYPE, "accountIdentifier has an invalid data type");
            yield return Case(b => b.RedeemPoints(Data(badAccountAndNoInvoice)).status, ErrorFields.MISSING_REQUIRED_FIELD, "invoiceId is required");
            // "3.0" is refused even though its value is whole, so quantity must be written as an
            // integer.
            yield return Case(b => b.RedeemPoints(Data(Redemption("100001", 10, Item("GIFT", "3.0", "1", "POINTS", "10")))).status, ErrorFields.INVALID_INTEGER, "quantity must be an integer");
            yield return Case(b => b.RedeemPoints(Data(Redemption("100001", 10, Item("GIFT", "1", "1", "POINTS", "ten")))).status, ErrorFields.INVALID_DECIMAL, "ComponentValueField of ComponentValueTypeField 'POINTS' must be a decimal number");
            // The reference code must be numeric, and "R-1" is not.
            yield return Case(b => b.CancelPoints(Data(Cancel("100001", "R-1", 10))).status, ErrorFields.INVALID_DATA_TYPE, "originalTransactionReferenceCode has an invalid data type");
        }

        [Theory]
        [MemberData(nameof(InvalidRequests))]
        public void Validation_ReportsTheFirstFailingRuleWithoutCallingTheService(Func<IPointsBankImpl, ServiceStatus> call, string errorField, string detail)
        {
            // Every redeem case uses 100001, so an unchanged balance shows that no points were
            // moved.
            long before = Balance("100001");

            ServiceStatus status = call(bank);

            AssertStatus(errorField, status);
            // Exactly one detail message is expected, the one for the first failing rule.
            Assert.Equal(detail, Assert.Single(status.DetailedMessage));
            Assert.Equal(before, Balance("100001"));
        }

        public static IEnumerable<object[]> PartnerRefusals()
        {
            // Each request passes validation, so the refusal comes from the service and its
            // message is passed through unchanged.
            yield return Case(b => b.PointBalance(Data(Account("999999"))).status, ErrorFields.PARTICIPANT_ERROR, "Account 999999 is unknown");
            // Account 300003 holds 800 points, which is less than the 5000 requested.
            yield return Case(b => b.RedeemPoints(Data(Redemption("300003", 5000))).status, ErrorFields.PAYMENT_POINTS_ERROR, "The balance of 800 points does not cover 5000");
            // 987654 is numeric and passes validation, but no redemption has that reference.
            yield return Case(b => b.CancelPoints(Data(Cancel("100001", "987654", 10))).status, ErrorFields.PAYMENT_ERROR, "No such redemption on this account");
        }

        [Theory]
        [MemberData(nameof(PartnerRefusals))]
        public void PartnerCodes_MapToStatusesWithThePartnerMessage(Func<IPointsBankImpl, ServiceStatus> call, string errorField, string message)
        {
            ServiceStatus status = call(bank);

            AssertStatus(errorField, status);
            Assert.Equal(message, Assert.Single(status.DetailedMessage));
        }

        [Fact]
        public void UnreachableService_IsASubsystemException_AndTheNextCallSucceeds()
        {
            // The finally block restores the URL even when the assertion fails, because the
            // variable is process-wide and the other tests depend on it.
            try
            {
                // FreePort returns a port nothing listens on, so the connection is refused.
                Environment.SetEnvironmentVariable("BRIVALIN_SERVICE_URL", "http://127.0.0.1:" + BankingServiceFixture.FreePort() + "/ObvifenBankingService");
                AssertStatus(ErrorFields.SUBSYTEM_EXCEPTION, bank.PointBalance(Data(Account("200002"))).status);
            }
            finally
            {
                Environment.SetEnvironmentVariable("BRIVALIN_SERVICE_URL", fixture.Url);
            }

            // This call succeeds only if the adapter picks up the restored URL.
            AssertStatus(ErrorFields.SUCCESS, bank.PointBalance(Data(Account("200002"))).status);
        }

        [Fact]
        public void WrongPayloadType_IsAProcessFailureOrAMissingField()
        {
            // Each call gets the wrong payload type: CancelPoints is expected to answer
            // PROCESS_FAILURE with the service's error text, and PointBalance finds no
            // accountIdentifier, so it reports a missing field.
            ServiceStatus cancel = bank.CancelPoints(Data(Account("100001"))).status;
            ServiceStatus balance = bank.PointBalance(Data(new CancelPointsSearchOptions())).status;

            AssertStatus(ErrorFields.PROCESS_FAILURE, cancel);
            Assert.Equal("Brivalin processing failed with error 2: ProcessingError", Assert.Single(cancel.DetailedMessage));
            AssertStatus(ErrorFields.MISSING_REQUIRED_FIELD, balance);
        }

        [Fact]
        public void RedeemPoints_SendsOneItemPerOrderLine()
        {
            RedeemPointsSearchOptions request = Redemption("100001", 18,
                Item("NOPOINTS", "1", "1", "USD", "4"),
                Item("WITHPOINTS", "2", "1", "POINTS", "10.25", "points", "5.5"),
                Item("ABCDEFGHIJKLMNOPQRST", "1", "2", "POINTS", "2"));
            // ProxyId appears twice, and the later value "last" is expected as the order's user
            // id.
            request.participantIdentity.accountParms = new Collection<AccountParm>
            {
                new AccountParm { parmName = "ProxyId", parmValue = "first" },
                new AccountParm { parmName = "Channel", parmValue = "web" },
                new AccountParm { parmName = "ProxyId", parmValue = "last" },
            };

            string reference = bank.RedeemPoints(Data(request)).transactionInformation.transactionReferenceCode;
            Brivalin.obvifenBankingService.obvifenOrder order = fixture.Bank.GetOrder(reference);

            Assert.Equal("last", order.userId);
            // The 18 equals both the requested pointAmount and the item points, 16 + 2.
            Assert.Equal(18, order.orderAmount);
            // The 20-character catalog number is expected cut to its first 18 characters.
            Assert.Equal(new[] { "WITHPOINTS 2 16", "ABCDEFGHIJKLMNOPQR 1 2" }, order.items.Select(i => i.productId + " " + i.productQuantity + " " + i.productPoints));
        }

        [Fact]
        public void ItemsWithoutPricing_CountAsHavingNoPoints()
        {
            Item sameLine = Item("NOTE", "1", "1");
            Item ownLine = Item("CARD", "1", "2");
            sameLine.pricingInformation = null;
            ownLine.pricingInformation = null;
            RedeemPointsSearchOptions redemption = Redemption("100001", 300, Item("GIFT", "1", "1", "POINTS", "300"), sameLine, ownLine);
            // Both reference codes start as null and are filled once the redemptions exist.
            CancelPointsSearchOptions cancel = Cancel("100001", null, 300);
            ReturnPointsSearchOptions partialReturn = Return("100001", null, 100);

            RedeemPointsSearchResult redeemed = bank.RedeemPoints(Data(redemption));
            string reference = redeemed.transactionInformation.transactionReferenceCode;
            cancel.cancelDetails.cancelInformation.originalTransactionReferenceCode = reference;
            cancel.cancelDetails.items.Add(ownLine);
            // The return uses a second redemption of 300, so the cancel and the return never act
            // on the same one.
            partialReturn.returnDetails.returnInformation.originalTransactionReferenceCode = bank.RedeemPoints(Data(Redemption("100001", 300))).transactionInformation.transactionReferenceCode;
            partialReturn.returnDetails.items.Add(sameLine);

            AssertStatus(ErrorFields.SUCCESS, redeemed.status);
            // NOTE merges into GIFT's line and adds nothing, while CARD keeps its own line with 0
            // points.
            Assert.Equal(new[] { "GIFT 300", "CARD 0" }, fixture.Bank.GetOrder(reference).items.Select(i => i.productId + " " + i.productPoints));
            AssertStatus(ErrorFields.SUCCESS, bank.CancelPoints(Data(cancel)).status);
            // Null pricing in cancel and return items is accepted as well.
            AssertStatus(ErrorFields.SUCCESS, bank.ReturnPoints(Data(partialReturn)).status);
        }

        [Fact]
        public void ReturnPoints_WithAnEmptyReferenceCode_FindsTheRedemptionByOrder()
        {
            long before = Balance("100001");
            RedeemPointsSearchOptions redemption = Redemption("100001", 500);
            bank.RedeemPoints(Data(redemption));
            ReturnPointsSearchOptions partialReturn = Return("100001", "", 200);
            // The Return helper's default "ORD-1" is replaced by the order id of this redemption,
            // so the empty reference code leaves the order id as the only link.
            partialReturn.returnDetails.returnOrderInformation.originalOrderId = redemption.redemptionDetails.orderInformation.currentOrderId;

            ReturnPointsSearchResult result = bank.ReturnPoints(Data(partialReturn));

            AssertStatus(ErrorFields.SUCCESS, result.status);
            // With a start of B, redeeming 500 leaves B - 500 and returning 200 leaves B - 300.
            Assert.Equal(before - 500 + 200, Balance("100001"));
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Packs the arguments in the order the MemberData theories declare their parameters.
        /// </summary>
        private static object[] Case(Func<IPointsBankImpl, ServiceStatus> call, string errorField, string detail)
        {
            return new object[] { call, errorField, detail };
        }

        /// <summary>
        /// ErrorFields values are '|'-separated. Field 0 is compared with StatusCode and field 2
        /// with StatusMessage, and field 1 is not checked. Both go into one string so that a
        /// failure shows both, and a value with fewer than three fields throws.
        /// </summary>
        private static void AssertStatus(string errorField, ServiceStatus status)
        {
            string[] errorData = errorField.Split('|');
            Assert.Equal(errorData[0] + " " + errorData[2], status.StatusCode + " " + status.StatusMessage);
        }

        private long Balance(string account)
        {
            // long.Parse throws if the balance text is not a whole number.
            return long.Parse(bank.PointBalance(Data(Account(account))).participant.pointBalance.pointBalance);
        }

        private static ImplementationDataObject Data(object methodData)
        {
            // Each call gets new event and transaction GUIDs, so no two requests share an event
            // identity.
            return new ImplementationDataObject
            {
                MethodData = methodData,
                appData = new ApplicationData(),
                iEvent = new MMSEvent { EventID = Guid.NewGuid(), TransactionID = Guid.NewGuid(), ClientName = "tests", StartDateTime = DateTime.Now, Mode = Mode.Processing },
            };
        }

        private static ParticipantIdentity Account(string account)
        {
            return new ParticipantIdentity { accountIdentifier = account };
        }

        /// <summary>
        /// components is read as type/value pairs, so an odd count throws on the missing value. No
        /// components gives an empty collection, not null pricing.
        /// </summary>
        private static Item Item(string catalogItemNumber, string quantity, string line, params string[] components)
        {
            Collection<BillableComponent> billableComponents = new Collection<BillableComponent>();
            for (int i = 0; i < components.Length; i += 2)
            {
                billableComponents.Add(new BillableComponent { componentValueType = components[i], componentValue = components[i + 1] });
            }
            return new Item
            {
                catalogInformation = new CatalogInformation { catalogItemNumber = catalogItemNumber },
                itemInformation = new ItemInformation { quantity = quantity, orderItemLineNumber = line },
                pricingInformation = new PricingInformation { billableComponents = billableComponents },
            };
        }

        private static RedeemPointsSearchOptions Redemption(string account, long points, params Item[] items)
        {
            return new RedeemPointsSearchOptions
            {
                participantIdentity = Account(account),
                redemptionDetails = new RedemptionDetails
                {
                    orderInformation = new OrderInformation { currentOrderId = "ORD-" + Guid.NewGuid().ToString("N") },
                    redemptionInformation = new RedemptionInformation { invoiceId = "INV-1", pointAmount = points },
                    items = new Collection<Item>(items.Length > 0 ? items : new[] { Item("GIFT", "1", "1", "POINTS", points.ToString()) }),
                },
            };
        }

        private static CancelPointsSearchOptions Cancel(string account, string reference, long points)
        {
            // The order id is the fixed "ORD-1", and the only item is one GIFT line holding the
            // points.
            return new CancelPointsSearchOptions
            {
                participantIdentity = Account(account),
                cancelDetails = new CancelDetails
                {
                    cancelOrderInformation = new OriginalOrderInformation { originalOrderId = "ORD-1" },
                    cancelInformation = new CancelInformation { invoiceId = "INV-1", originalTransactionReferenceCode = reference, pointAmount = points },
                    items = new Collection<Item> { Item("GIFT", "1", "1", "POINTS", points.ToString()) },
                },
            };
        }

        private static ReturnPointsSearchOptions Return(string account, string reference, long points)
        {
            // Matches Cancel but uses invoice "INV-2". The caller replaces the order id when the
            // return must be found by order.
            return new ReturnPointsSearchOptions
            {
                participantIdentity = Account(account),
                returnDetails = new ReturnDetails
                {
                    returnOrderInformation = new OriginalOrderInformation { originalOrderId = "ORD-1" },
                    returnInformation = new ReturnInformation { invoiceId = "INV-2", originalTransactionReferenceCode = reference, pointAmount = points },
                    items = new Collection<Item> { Item("GIFT", "1", "1", "POINTS", points.ToString()) },
                },
            };
        }
        #endregion
    }
}
