/*
 * Adapts points-bank operations from the host framework to a remote banking service client. Each
 * public entry taking an ImplementationDataObject casts MethodData with as and calls a
 * three-argument overload. It turns any exception into a PROCESS_FAILURE status. Implemented
 * overloads store the request event in marsEvent, validate through their operation's helper, and
 * build a remote request if needed. They then call an Invoke method that saves a child provider
 * event, calls the client and records a timeout or subsystem error on that helper, which the
 * Process method returns instead of mapping the reply. Issue, reverse, history, hold and status
 * check return only a NOT_IMPLEMENTED status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using Obvifen.MMS.Entities.Performance;
using Obvifen.MMS.Entities;
using Obvifen.MMS.Entities.Participant;
using Obvifen.MMS.Entities.PointsBank;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.Performance.Interfaces;
using MarsFramework;
using MarsFramework.Helpers;
using MarsFramework.Interfaces;
using MarsFramework.Entities;
using Brivalin.Utilities;
using Brivalin.obvifenBankingService;


namespace Brivalin
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets code in another AppDomain call this instance through a
    /// proxy rather than receive a serialized copy. Per-request state lives in instance members:
    /// marsEvent and providerEvent are overwritten by each call, and the six response helpers are
    /// reused by every call of their operation.
    /// </summary>
    public class BrivalinPointBankService : MarshalByRefObject, IPointsBankImpl, IDisposable
    {
        #region Properties
        /// <summary>
        /// Each helper holds the result being built for one operation. Its Validate method calls
        /// Initialize and appends at most one validation error. Its Invoke method appends TIMEOUT
        /// or SUBSYTEM_EXCEPTION when the remote call fails. Its Process method returns the
        /// helper's Response when the status code matches either of those two. The helpers live as
        /// long as the instance. Issue, reverse, history, hold and status check have no helper.
        /// </summary>
        private PointBalanceResponseHelper PointBalanceResponseHelper { get; set; }
        private DemographicsResponseHelper DemographicsResponseHelper { get; set; }
        private AccountInfoResponseHelper AccountInfoResponseHelper { get; set; }
        private RedeemPointsResponseHelper RedeemPointsResponseHelper { get; set; }
        private CancelPointsResponseHelper CancelPointsResponseHelper { get; set; }
        private ReturnPointsResponseHelper ReturnPointsResponseHelper { get; set; }
        #endregion

        /// <summary>
        /// The <see cref="BrivalinPointBankService"/> constructor.
        /// </summary>
        public BrivalinPointBankService()
        {
            // All six helpers are created once here and shared by every later call on this
            // instance. After they are set, TLS 1.1 and 1.2 are OR-ed into the process-wide
            // ServicePointManager.SecurityProtocol. This keeps any protocols already enabled and
            // applies to every connection made in the AppDomain, not only to this client.
            PointBalanceResponseHelper = new PointBalanceResponseHelper();
            DemographicsResponseHelper = new DemographicsResponseHelper();
            AccountInfoResponseHelper = new AccountInfoResponseHelper();
            RedeemPointsResponseHelper = new RedeemPointsResponseHelper();
            ReturnPointsResponseHelper = new ReturnPointsResponseHelper();
            CancelPointsResponseHelper = new CancelPointsResponseHelper();
            // Activating Security Protocols.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
        }
        #region Public Methods for Mars
        /// <summary>
        /// Pattern shared by all ten public entries: cast MethodData with as, call the
        /// three-argument overload with appData and iEvent, and return its result. The try/catch is
        /// the outermost guard. An exception anywhere below, including in validation, request
        /// building, status parsing or logging, is turned into a result whose status is
        /// PROCESS_FAILURE.
        /// </summary>
        public AccountInfoSearchResult AccountInfo(ImplementationDataObject data)
        {
            AccountInfoSearchResult accountInfoResult = null;

            try
            {
                // If MethodData is null or of another type, as yields null.
                // ValidateAccountInfoRequest checks for a null request and reports
                // accountIdentifier as a missing required field rather than throwing.
                accountInfoResult = AccountInfo(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                // An exception from the inner call means the assignment above never completed. The
                // result is therefore still null here, and a fresh, empty result is created to
                // carry the failure status.
                if (accountInfoResult == null)
                {
                    accountInfoResult = new AccountInfoSearchResult();
                }

                // PopulateStatus replaces each key's text in the PROCESS_FAILURE detail template
                // with its value and then strips braces. ErrorCode is the numeric segment before
                // the first '|' of that same message, taken from GetStatusCodeFromErrorMessage, so
                // the detail can repeat the code the status carries. It is 0 if that segment is
                // not numeric.
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "Brivalin");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                accountInfoResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                // marsEvent holds the event that the inner overload stores as one of its first
                // steps, so the exception is logged against the current request's event whenever
                // the inner call got that far.
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName);
            }
            return accountInfoResult;
        }

        /// <summary>
        /// Same wrapper shape as AccountInfo. A null options object, from a missing MethodData or
        /// one of another type, makes ValidateCancelPointsRequest throw when it reads
        /// request.participantIdentity. That lands in this catch as PROCESS_FAILURE rather than as
        /// a validation error.
        /// </summary>
        public CancelPointsSearchResult CancelPoints(ImplementationDataObject data)
        {
            CancelPointsSearchResult cancelPointsResult = null;

            try
            {
                cancelPointsResult = CancelPoints(data.MethodData as CancelPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (cancelPointsResult == null)
                {
                    cancelPointsResult = new CancelPointsSearchResult();
                }

                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "Brivalin");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                cancelPointsResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName);
            }
            return cancelPointsResult;
        }

        /// <summary>
        /// Same wrapper shape as AccountInfo. As there, a null ParticipantIdentity is reported by
        /// the validator as a missing accountIdentifier instead of reaching this catch.
        /// </summary>
        public DemographicsSearchResult Demographics(ImplementationDataObject data)
        {
            DemographicsSearchResult demographicsResult = null;

            try
            {
                demographicsResult = Demographics(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if(demographicsResult == null)
                {
                    demographicsResult = new DemographicsSearchResult();
                }

                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "Brivalin");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                demographicsResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName);
            }
            return demographicsResult;
        }

        /// <summary>
        /// The inner IssuePoints does no validation or remote call and returns NOT_IMPLEMENTED.
        /// This catch is therefore reached only if building or logging that status throws, and the
        /// caller then sees PROCESS_FAILURE instead.
        /// </summary>
        public IssuePointsSearchResult IssuePoints(ImplementationDataObject data)
        {
            IssuePointsSearchResult issuePointsResult = null;

            try
            {
                issuePointsResult = IssuePoints(data.MethodData as IssuePointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (issuePointsResult == null)
                {
                    issuePointsResult = new IssuePointsSearchResult();
                }

                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "Brivalin");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                issuePointsResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName);
            }
            return issuePointsResult;
        }

        /// <summary>
        /// Remote failures during the balance call do not reach this catch.
        /// InvokeBrivalinForPointBalance catches them itself and records TIMEOUT or
        /// SUBSYTEM_EXCEPTION on the helper, and the inner overload returns that as a normal
        /// result.
        /// </summary>
        public PointBalanceSearchResult PointBalance(ImplementationDataObject data)
        {
            PointBalanceSearchResult pointBalanceResult = null;

            try
            {
                pointBalanceResult = PointBalance(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (pointBalanceResult == null)
                {
                    pointBalanceResult = new PointBalanceSearchResult();
                }

                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "Brivalin");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                pointBalanceResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName);
            }
            return pointBalanceResult;
        }

        /// <summary>
        /// The platform entry point for redeeming points. Any failure while building the order,
        /// such as null items or catalog data, ends here as PROCESS_FAILURE.
        /// </summary>
        public RedeemPointsSearchResult RedeemPoints(ImplementationDataObject data)
        {
            RedeemPointsSearchResult redeemPointsResult = null;

            try
            {
                redeemPointsResult = RedeemPoints(data.MethodData as RedeemPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (redeemPointsResult == null)
                {
                    redeemPointsResult = new RedeemPointsSearchResult();
                }

                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "Brivalin");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                redeemPointsResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName);
            }
            return redeemPointsResult;
        }

        /// <summary>
        /// Same wrapper shape as AccountInfo. As with cancel, a null options object throws inside
        /// ValidateReturnPointsRequest on its first property read and is reported here as
        /// PROCESS_FAILURE.
        /// </summary>
        public ReturnPointsSearchResult ReturnPoints(ImplementationDataObject data)
        {
            ReturnPointsSearchResult returnPointsResult = null;

            try
            {
                returnPointsResult = ReturnPoints(data.MethodData as ReturnPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (returnPointsResult == null)
                {
                    returnPointsResult = new ReturnPointsSearchResult();
                }

                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "Brivalin");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                returnPointsResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName);
            }

            return returnPointsResult;
        }

        /// <summary>
        /// Reverse, transaction history, hold and status check share this wrapper shape. Their
        /// inner overloads only build and log NOT_IMPLEMENTED, so each of these catches runs only
        /// when that work throws.
        /// </summary>
        public ReversePointsSearchResult ReversePoints(ImplementationDataObject data)
        {
            ReversePointsSearchResult reversePointsResult = null;

            try
            {
                reversePointsResult = ReversePoints(data.MethodData as ReversePointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (reversePointsResult == null)
                {
                    reversePointsResult = new ReversePointsSearchResult();
                }

                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "Brivalin");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                reversePointsResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName);
            }

            return reversePointsResult;
        }

        /// <summary>
        /// The options object is passed on but never read by the inner overload, so a null or
        /// mistyped MethodData still yields NOT_IMPLEMENTED here.
        /// </summary>
        public TransactionSearchResult TransactionHistory(ImplementationDataObject data)
        {
            TransactionSearchResult transactionHistoryResult = null;

            try
            {
                transactionHistoryResult = TransactionHistory(data.MethodData as TransactionSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (transactionHistoryResult == null)
                {
                    transactionHistoryResult = new TransactionSearchResult();
                }

                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "Brivalin");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                transactionHistoryResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName);
            }

            return transactionHistoryResult;
        }

        /// <summary>
        /// data.MethodData as HoldPointsSearchOptions has that static type, so overload resolution
        /// picks the public three-argument HoldPoints below, not this method again. Code that calls
        /// that overload directly does not pass through this catch.
        /// </summary>
        public HoldPointsSearchResult HoldPoints(ImplementationDataObject data)
        {
            HoldPointsSearchResult holdPointsResult = null;

            try
            {
                holdPointsResult = HoldPoints(data.MethodData as HoldPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (holdPointsResult == null)
                {
                    holdPointsResult = new HoldPointsSearchResult();
                }

                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "Brivalin");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                holdPointsResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName);
            }

            return holdPointsResult;
        }

        /// <summary>
        /// Overload resolution on ServiceStatusCheckSearchOptions selects the public three-argument
        /// ServiceStatusCheck. Like HoldPoints, that overload can also be called directly without
        /// this catch.
        /// </summary>
        public ServiceStausSearchResult ServiceStatusCheck(ImplementationDataObject data)
        {
            ServiceStausSearchResult serviceStatusCheckResult = null;

            try
            {
                serviceStatusCheckResult = ServiceStatusCheck(data.MethodData as ServiceStatusCheckSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (serviceStatusCheckResult == null)
                {
                    serviceStatusCheckResult = new ServiceStausSearchResult();
                }

                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "Brivalin");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");
                serviceStatusCheckResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName);
            }

            return serviceStatusCheckResult;
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// Balance flow: validate into PointBalanceResponseHelper, and only when valid call
        /// ProcessPointBalanceResponse, which makes the remote call and maps its reply. On invalid
        /// input the caller gets the validator's response, which holds the one error that was
        /// appended.
        /// </summary>
        private PointBalanceSearchResult PointBalance(ParticipantIdentity participantIdentity, ApplicationData appData, IEvent iEvent)
        {
            PointBalanceSearchResult searchResult = null;
            string accountBankRequest = string.Empty;

            try
            {
                bool isValid = true;
                // marsEvent must be set before validation and before the remote call. The failure
                // log below uses it, and InitializeProviderEvent reads marsEvent.ClientName and
                // parents the provider event on it.
                this.marsEvent = iEvent;

                // Request Validation
                searchResult = ValidatePointBalanceRequest(participantIdentity, out isValid);

                // Process Point Balance for Valid Request
                if (isValid)
                {
                    accountBankRequest = participantIdentity.accountIdentifier;
                    // accountBankRequest is now known to be a non-empty run of ASCII letters and
                    // digits, and it is the only value sent to the remote balance call.
                    searchResult = ProcessPointBalanceResponse(accountBankRequest, participantIdentity);
                }
                else
                {
                    // Validation failures are logged at INFORMATION severity with the first
                    // detailed message of the error the validator appended. The invalid result is
                    // then returned, not thrown.
                    EventServiceHelper.MakeLogEntry("Validation Failed", marsEvent, AppDomain.CurrentDomain.FriendlyName, searchResult.status.DetailedMessage[0].ToString(), Severity.INFORMATION);
                }
            }
            catch
            {
                // The bare throw rethrows with the original stack trace. Exceptions are turned
                // into a status only by the public wrapper.
                throw;
            }

            return searchResult;
        }

        /// <summary>
        /// Same validate-then-process flow as balance, against DemographicsResponseHelper and the
        /// remote member profile call.
        /// </summary>
        private DemographicsSearchResult Demographics(ParticipantIdentity participantIdentity, ApplicationData appData, IEvent iEvent)
        {
            DemographicsSearchResult searchResult = null;
            string accountNumber = string.Empty;

            try
            {
                bool isValid = true;
                this.marsEvent = iEvent;

                // Request Validation
                searchResult = ValidateDemographicsRequest(participantIdentity, out isValid);

                // Process Demographics for Valid Request
                if (isValid)
                {
                    accountNumber = participantIdentity.accountIdentifier;
                    searchResult = ProcessDemographicsResponse(accountNumber);
                }
                else
                {
                    EventServiceHelper.MakeLogEntry("Validation Failed", marsEvent, AppDomain.CurrentDomain.FriendlyName, searchResult.status.DetailedMessage[0].ToString(), Severity.INFORMATION);
                }
            }
            catch
            {
                throw;
            }

            return searchResult;
        }

        /// <summary>
        /// Same flow as demographics. Both end in the same remote getMemberProfile operation but
        /// map its reply differently.
        /// </summary>
        private AccountInfoSearchResult AccountInfo(ParticipantIdentity participantIdentity, ApplicationData appData, IEvent iEvent)
        {
            AccountInfoSearchResult searchResult = null;
            string accountNumber = string.Empty;

            try
            {
                bool isValid = true;
                this.marsEvent = iEvent;

                // Request Validation
                searchResult = ValidateAccountInfoRequest(participantIdentity, out isValid);

                // Process AccountInfo for a valid Request
                if (isValid)
                {
                    accountNumber = participantIdentity.accountIdentifier;
                    searchResult = ProcessAccountInfoResponse(accountNumber);
                }
                else
                {
                    EventServiceHelper.MakeLogEntry("Validation Failed", marsEvent, AppDomain.CurrentDomain.FriendlyName, searchResult.status.DetailedMessage[0].ToString(), Severity.INFORMATION);
                }
            }
            catch
            {
                throw;
            }

            return searchResult;
        }

        /// <summary>
        /// Redeem is the operation here that submits an order. After validation,
        /// BuildRedeemPointsRequest turns the options into the remote order, and
        /// ProcessRedeemPointsResponse submits it and maps the reply.
        /// </summary>
        private RedeemPointsSearchResult RedeemPoints(RedeemPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            RedeemPointsSearchResult searchResult = null;

            try
            {
                bool isValid = true;
                this.marsEvent = iEvent;

                // Request Validation
                searchResult = ValidateRedeemPointsRequest(searchOptions, out isValid);

                // Process RedeemPoints for a valid request
                if (isValid)
                {
                    // The builder depends on the validator's guarantees: catalogInformation and
                    // itemInformation on every item, integer quantities, parseable POINTS values,
                    // and a pointAmount that is present and non-zero.
                    obvifenOrder request = BuildRedeemPointsRequest(searchOptions);
                    searchResult = ProcessRedeemPointsResponse(request, searchOptions);
                }
                else
                {
                    EventServiceHelper.MakeLogEntry("Validation Failed", marsEvent, AppDomain.CurrentDomain.FriendlyName, searchResult.status.DetailedMessage[0].ToString(), Severity.INFORMATION);
                }
            }
            catch
            {
                throw;
            }

            return searchResult;
        }

        /// <summary>
        /// Cancel and return both build a returnAdjustment and send it with the same remote
        /// addAdjustment operation. They differ in which options they read and which helper
        /// collects errors.
        /// </summary>
        private CancelPointsSearchResult CancelPoints(CancelPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            CancelPointsSearchResult searchResult = null;

            try
            {
                bool isValid = true;
                this.marsEvent = iEvent;

                // Request Validation
                searchResult = ValidateCancelPointsRequest(searchOptions, out isValid);

                // Process CancelPoints for a valid request
                if (isValid)
                {
                    // BuildCancelPointsRequest converts originalTransactionReferenceCode with
                    // Convert.ToInt64 and reads pointAmount.Value. The validator has already
                    // required both: the code must parse as a long and pointAmount must have a
                    // value.
                    returnAdjustment request = BuildCancelPointsRequest(searchOptions);
                    searchResult = ProcessCancelPointsResponse(request, searchOptions);
                }
                else
                {
                    EventServiceHelper.MakeLogEntry("Validation Failed", marsEvent, AppDomain.CurrentDomain.FriendlyName, searchResult.status.DetailedMessage[0].ToString(), Severity.INFORMATION);
                }
            }
            catch
            {
                throw;
            }

            return searchResult;
        }

        /// <summary>
        /// Return follows cancel, but its validation also requires invoiceId and a non-zero
        /// pointAmount, and it checks the account format.
        /// </summary>
        private ReturnPointsSearchResult ReturnPoints(ReturnPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            ReturnPointsSearchResult searchResult = null;

            try
            {
                bool isValid = true;
                this.marsEvent = iEvent;

                // Request Validation
                searchResult = ValidateReturnPointsRequest(searchOptions, out isValid);

                // Process ReturnPoints for a valid request
                if (isValid)
                {
                    // originalTransactionReferenceCode is optional in validation. When it is null
                    // or empty, the builder sends a redemptionId of 0.
                    returnAdjustment request = BuildReturnPointsRequest(searchOptions);
                    searchResult = ProcessReturnPointsResponse(request, searchOptions);
                }
                else
                {
                    EventServiceHelper.MakeLogEntry("Validation Failed", marsEvent, AppDomain.CurrentDomain.FriendlyName, searchResult.status.DetailedMessage[0].ToString(), Severity.INFORMATION);
                }
            }
            catch
            {
                throw;
            }

            return searchResult;
        }

        /// <summary>
        /// No validation, remote call or helper is involved; the result carries only
        /// NOT_IMPLEMENTED.
        /// </summary>
        private IssuePointsSearchResult IssuePoints(IssuePointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            IssuePointsSearchResult searchResult = null;

            try
            {
                this.marsEvent = iEvent;
                // The parameters passed to PopulateStatus are null, so the NOT_IMPLEMENTED detail
                // segment is used exactly as written, placeholders and braces included. The whole
                // result is then logged as the response.
                searchResult = new IssuePointsSearchResult();

                // Update Status with NotImplemented
                searchResult.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);

                // Log Response
                EventServiceHelper.MakeLogEntry("IssuePointsResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, searchResult, Severity.INFORMATION);
            }
            catch
            {
                throw;
            }

            return searchResult;
        }

        /// <summary>
        /// Like IssuePoints, the options are never read, so any options value, null included,
        /// yields the same NOT_IMPLEMENTED result.
        /// </summary>
        private ReversePointsSearchResult ReversePoints(ReversePointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            ReversePointsSearchResult searchResult = null;

            try
            {
                this.marsEvent = iEvent;
                searchResult = new ReversePointsSearchResult();

                // Update Status with NotImplemented
                searchResult.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);

                // Log Response
                EventServiceHelper.MakeLogEntry("ReversePointsResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, searchResult, Severity.INFORMATION);
            }
            catch
            {
                throw;
            }

            return searchResult;
        }

        /// <summary>
        /// Same NOT_IMPLEMENTED shape as reverse; only the log entry name differs.
        /// </summary>
        private TransactionSearchResult TransactionHistory(TransactionSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            TransactionSearchResult searchResult = null;

            try
            {
                this.marsEvent = iEvent;
                searchResult = new TransactionSearchResult();

                // Update Status with NotImplemented
                searchResult.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);

                // Log Response
                EventServiceHelper.MakeLogEntry("TransactionHistoryResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, searchResult, Severity.INFORMATION);
            }
            catch
            {
                throw;
            }

            return searchResult;
        }

        /// <summary>
        /// Public, unlike the other three-argument overloads, so it can be called without the
        /// wrapper. It still overwrites marsEvent with the iEvent given.
        /// </summary>
        public HoldPointsSearchResult HoldPoints(HoldPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            HoldPointsSearchResult searchResult = null;

            try
            {
                this.marsEvent = iEvent;
                searchResult = new HoldPointsSearchResult();

                // Update Status with NotImplemented
                searchResult.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);

                // Log Response
                EventServiceHelper.MakeLogEntry("HoldPointsResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, searchResult, Severity.INFORMATION);
            }
            catch
            {
                throw;
            }

            return searchResult;
        }

        /// <summary>
        /// Also public and also NOT_IMPLEMENTED, logged under its own entry name.
        /// </summary>
        public ServiceStausSearchResult ServiceStatusCheck(ServiceStatusCheckSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            ServiceStausSearchResult searchResult = null;

            try
            {
                this.marsEvent = iEvent;
                searchResult = new ServiceStausSearchResult();

                // Update Status with NotImplemented
                searchResult.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);

                // Log Response
                EventServiceHelper.MakeLogEntry("ServiceStatusCheckResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, searchResult, Severity.INFORMATION);
            }
            catch
            {
                throw;
            }

            return searchResult;
        }

        #region POINTBALANCE
        /// <summary>
        /// Checks run in order and stop at the first failure. A null request or empty
        /// accountIdentifier gives MISSING_REQUIRED_FIELD, and a value containing anything but
        /// ASCII letters and digits gives INVALID_DATA_TYPE. On success the helper's response is
        /// returned as is, and the caller replaces it with the processed result.
        /// </summary>
        private PointBalanceSearchResult ValidatePointBalanceRequest(ParticipantIdentity request, out bool isValid)
        {
            // isValid starts true and is cleared only together with an AppendError call. A true
            // value therefore means this method added no validation error.
            isValid = true;
            try
            {
                // Initialize runs before the null check and receives the request even when it is
                // null; the checks below then decide validity.
                PointBalanceResponseHelper.Initialize(request);
                if (request == null || string.IsNullOrEmpty(request.accountIdentifier))
                {
                    PointBalanceResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "accountIdentifier" } });
                    isValid = false;
                    return PointBalanceResponseHelper.Response;
                }

                // The null-or-empty check above must stay first, because ValidateAccountNumber
                // hands the value straight to Regex.IsMatch, which throws on null.
                if (!ValidateAccountNumber(request.accountIdentifier))
                {
                    PointBalanceResponseHelper.AppendError(ErrorFields.INVALID_DATA_TYPE, new Dictionary<string, string>() { { "RequiredFieldName", "accountIdentifier" } });
                    isValid = false;
                    return PointBalanceResponseHelper.Response;
                }
            }
            catch
            {
                throw;
            }

            return PointBalanceResponseHelper.Response;
        }
        #endregion

        #region DEMOGRAPHICS
        /// <summary>
        /// Same rules as ValidatePointBalanceRequest, recorded on DemographicsResponseHelper.
        /// </summary>
        private DemographicsSearchResult ValidateDemographicsRequest(ParticipantIdentity request, out bool isValid)
        {
            isValid = true;
            try
            {
                DemographicsResponseHelper.Initialize(request);
                if (request == null || string.IsNullOrEmpty(request.accountIdentifier))
                {
                    DemographicsResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "accountIdentifier" } });
                    isValid = false;
                    return DemographicsResponseHelper.Response;
                }

                if (!ValidateAccountNumber(request.accountIdentifier))
                {
                    DemographicsResponseHelper.AppendError(ErrorFields.INVALID_DATA_TYPE, new Dictionary<string, string>() { { "RequiredFieldName", "accountIdentifier" } });
                    isValid = false;
                    return DemographicsResponseHelper.Response;
                }
            }
            catch
            {
                throw;
            }

            return DemographicsResponseHelper.Response;
        }
        #endregion

        #region REDEEM POINTS
        /// <summary>
        /// Checks run in this order, each stopping at its first failure: accountIdentifier present,
        /// currentOrderId, invoiceId, non-zero pointAmount, a non-empty items list. Then, per item:
        /// catalogItemNumber, an integer quantity and numeric POINTS values. The account format
        /// comes last. A request with several problems reports only the earliest.
        /// </summary>
        private RedeemPointsSearchResult ValidateRedeemPointsRequest(RedeemPointsSearchOptions request, out bool isValid)
        {
            isValid = true;
            try
            {
                RedeemPointsResponseHelper.Initialize(request);
                if (request.participantIdentity == null || string.IsNullOrEmpty(request.participantIdentity.accountIdentifier))
                {
                    RedeemPointsResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "accountIdentifier" } });
                    isValid = false;
                    return RedeemPointsResponseHelper.Response;
                }

                // A null anywhere in the chain redemptionDetails, orderInformation, currentOrderId
                // is reported as the same missing currentOrderId error. Past this check
                // redemptionDetails is known to be non-null, so the checks below read it directly.
                if (request.redemptionDetails == null || request.redemptionDetails.orderInformation == null || string.IsNullOrEmpty(request.redemptionDetails.orderInformation.currentOrderId))
                {
                    RedeemPointsResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "currentOrderId" } });
                    isValid = false;
                    return RedeemPointsResponseHelper.Response;
                }


                // invoiceId becomes the transactionId of the built order.
                if (request.redemptionDetails.redemptionInformation == null || string.IsNullOrEmpty(request.redemptionDetails.redemptionInformation.invoiceId))
                {
                    RedeemPointsResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "invoiceId" } });
                    isValid = false;
                    return RedeemPointsResponseHelper.Response;
                }

                // pointAmount is nullable, and the condition reduces to null or zero. For example,
                // null and 0 are reported missing, while 250 and -5 pass.
                if ((request.redemptionDetails.redemptionInformation.pointAmount == 0 && request.redemptionDetails.redemptionInformation.pointAmount != null) || (request.redemptionDetails.redemptionInformation.pointAmount == null))
                {
                    RedeemPointsResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "pointAmount" } });
                    isValid = false;
                    return RedeemPointsResponseHelper.Response;
                }

                // A null or empty list fails as a missing items field. The builder relies on the
                // list being non-empty to emit at least one remote item.
                if (request.redemptionDetails.items == null || request.redemptionDetails.items.Count == 0)
                {
                    RedeemPointsResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "items" } });
                    isValid = false;
                    return RedeemPointsResponseHelper.Response;
                }
                else
                {
                    foreach (Item item in request.redemptionDetails.items)
                    {
                        // catalogInformation must exist because the builder reads
                        // catalogItemNumber and catalogItemDescription from it without testing it
                        // for null.
                        if (item.catalogInformation == null || string.IsNullOrEmpty(item.catalogInformation.catalogItemNumber))
                        {
                            RedeemPointsResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "catalogItemNumber" } });
                            isValid = false;
                            return RedeemPointsResponseHelper.Response;
                        }
                        // quantity is a string. Null or "" fails as missing. "2" passes, while
                        // "2.5" or "two" fails below as INVALID_INTEGER.
                        if (item.itemInformation == null || string.IsNullOrEmpty(item.itemInformation.quantity))
                        {
                            RedeemPointsResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "quantity" } });
                            isValid = false;
                            return RedeemPointsResponseHelper.Response;
                        }
                        else
                        {
                            int qty;
                            // int.TryParse also rejects values outside the Int32 range, such as
                            // "3000000000", so the builder's later Convert.ToInt32 on the same
                            // string gets an in-range integer.
                            if (!int.TryParse(item.itemInformation.quantity, out qty))
                            {
                                RedeemPointsResponseHelper.AppendError(ErrorFields.INVALID_INTEGER, new Dictionary<string, string>() { { "RequiredFieldName", "quantity" } });
                                isValid = false;
                                return RedeemPointsResponseHelper.Response;
                            }
                        }
                        // Only components whose type upper-cases to "POINTS" are checked; other
                        // types and null types are ignored. A value such as "12.5" passes, while
                        // "", null or "abc" fails as INVALID_DECIMAL. Items without pricing or
                        // components pass and later count as zero points.
                        if (item.pricingInformation != null && item.pricingInformation.billableComponents != null && item.pricingInformation.billableComponents.Count > 0)
                        {
                            foreach (Obvifen.MMS.Entities.Billing.BillableComponent billableComponent in item.pricingInformation.billableComponents)
                            {
                                if (billableComponent.componentValueType != null)
                                {
                                    if (billableComponent.componentValueType.ToUpper() == "POINTS")
                                    {
                                        float productCost;
                                        if (!float.TryParse(billableComponent.componentValue, out productCost))
                                        {
                                            RedeemPointsResponseHelper.AppendError(ErrorFields.INVALID_DECIMAL, new Dictionary<string, string>() { { "RequiredFieldName", "ComponentValueField of ComponentValueTypeField 'POINTS'" } });
                                            isValid = false;
                                            return RedeemPointsResponseHelper.Response;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The account format is checked after all structure checks, so a request with a
                // malformed account and a missing field reports the missing field.
                if (!ValidateAccountNumber(request.participantIdentity.accountIdentifier))
                {
                    RedeemPointsResponseHelper.AppendError(ErrorFields.INVALID_DATA_TYPE, new Dictionary<string, string>() { { "RequiredFieldName", "accountIdentifier" } });
                    isValid = false;
                    return RedeemPointsResponseHelper.Response;
                }
            }
            catch
            {
                throw;
            }

            // Reached only when every check passed and isValid is still true.
            return RedeemPointsResponseHelper.Response;
        }
        #endregion

        #region CANCEL POINTS
        /// <summary>
        /// Checks in order: accountIdentifier present, originalOrderId,
        /// originalTransactionReferenceCode present and parseable as a long, a non-empty items
        /// list, pointAmount present, then per item an integer quantity and numeric POINTS values.
        /// Unlike redeem and return, invoiceId, catalog data and the account format are not
        /// checked, and a pointAmount of zero is accepted.
        /// </summary>
        private CancelPointsSearchResult ValidateCancelPointsRequest(CancelPointsSearchOptions request, out bool isValid)
        {
            isValid = true;
            try
            {
                CancelPointsResponseHelper.Initialize(request);
                if (request.participantIdentity == null || string.IsNullOrEmpty(request.participantIdentity.accountIdentifier))
                {
                    CancelPointsResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "accountIdentifier" } });
                    isValid = false;
                    return CancelPointsResponseHelper.Response;
                }

                if (request.cancelDetails == null || request.cancelDetails.cancelOrderInformation == null || string.IsNullOrEmpty(request.cancelDetails.cancelOrderInformation.originalOrderId))
                {
                    CancelPointsResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "originalOrderId" } });
                    isValid = false;
                    return CancelPointsResponseHelper.Response;
                }

                if (request.cancelDetails.cancelInformation == null || string.IsNullOrEmpty(request.cancelDetails.cancelInformation.originalTransactionReferenceCode))
                {
                    CancelPointsResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "originalTransactionReferenceCode" } });
                    isValid = false;
                    return CancelPointsResponseHelper.Response;
                }
                else
                {
                    long otr;
                    // long.TryParse accepts an optional sign followed by digits. "123456" and "-5"
                    // pass, while "12A" or "1.5" fails with INVALID_DATA_TYPE. The builder
                    // converts the same string with Convert.ToInt64 into redemptionId.
                    if (!long.TryParse(request.cancelDetails.cancelInformation.originalTransactionReferenceCode, out otr))
                    {
                        CancelPointsResponseHelper.AppendError(ErrorFields.INVALID_DATA_TYPE, new Dictionary<string, string>() { { "RequiredFieldName", "originalTransactionReferenceCode" } });
                        isValid = false;
                        return CancelPointsResponseHelper.Response;
                    }
                }

                if (request.cancelDetails.items == null || request.cancelDetails.items.Count == 0)
                {
                    CancelPointsResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "returnOrderItems" } });
                    isValid = false;
                    return CancelPointsResponseHelper.Response;
                }
                else
                {
                    // pointAmount is checked inside the non-empty-items branch, so a request with
                    // no items reports the items error instead. Only presence is required:
                    // HasValue is true for 0.
                    if (!request.cancelDetails.cancelInformation.pointAmount.HasValue)
                    {
                        CancelPointsResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "pointAmount" } });
                        isValid = false;
                        return CancelPointsResponseHelper.Response;
                    }

                    foreach (Item item in request.cancelDetails.items)
                    {
                        // Items are not checked for catalogInformation here.
                        // BuildCancelPointsRequest tests it for null and leaves productId and
                        // productDesc unset when it is missing.
                        if (item.itemInformation == null || item.itemInformation.quantity == null || string.IsNullOrEmpty(item.itemInformation.quantity))
                        {
                            CancelPointsResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "quantity" } });
                            isValid = false;
                            return CancelPointsResponseHelper.Response;
                        }
                        else
                        {
                            int qty;
                            if (!int.TryParse(item.itemInformation.quantity, out qty))
                            {
                                CancelPointsResponseHelper.AppendError(ErrorFields.INVALID_INTEGER, new Dictionary<string, string>() { { "RequiredFieldName", "quantity" } });
                                isValid = false;
                                return CancelPointsResponseHelper.Response;
                            }
                        }

                        if (item.pricingInformation != null && item.pricingInformation.billableComponents != null && item.pricingInformation.billableComponents.Count > 0)
                        {
                            foreach (Obvifen.MMS.Entities.Billing.BillableComponent billableComponent in item.pricingInformation.billableComponents)
                            {
                                if (billableComponent.componentValueType != null)
                                {
                                    if (billableComponent.componentValueType.ToUpper() == "POINTS")
                                    {
                                        float productCost;
                                        if (!float.TryParse(billableComponent.componentValue, out productCost))
                                        {
                                            CancelPointsResponseHelper.AppendError(ErrorFields.INVALID_DECIMAL, new Dictionary<string, string>() { { "RequiredFieldName", "ComponentValueField of ComponentValueTypeField 'POINTS'" } });
                                            isValid = false;
                                            return CancelPointsResponseHelper.Response;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
            return CancelPointsResponseHelper.Response;
        }
        #endregion

        #region RETURN POINTS
        /// <summary>
        /// Checks in order: accountIdentifier, originalOrderId, invoiceId, non-zero pointAmount,
        /// the account format, originalTransactionReferenceCode when given, a non-empty items list,
        /// then per item an integer quantity and numeric POINTS values. The checks after
        /// pointAmount sit in its else branch, which leaves the order unchanged because every
        /// failure returns.
        /// </summary>
        private ReturnPointsSearchResult ValidateReturnPointsRequest(ReturnPointsSearchOptions request, out bool isValid)
        {
            isValid = true;
            try
            {
                ReturnPointsResponseHelper.Initialize(request);
                if (request.participantIdentity == null || string.IsNullOrEmpty(request.participantIdentity.accountIdentifier))
                {
                    ReturnPointsResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "accountIdentifier" } });
                    isValid = false;
                    return ReturnPointsResponseHelper.Response;
                }

                if (request.returnDetails == null || request.returnDetails.returnOrderInformation == null || string.IsNullOrEmpty(request.returnDetails.returnOrderInformation.originalOrderId))
                {
                    ReturnPointsResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "originalOrderId" } });
                    isValid = false;
                    return ReturnPointsResponseHelper.Response;
                }

                if (request.returnDetails.returnInformation == null || string.IsNullOrEmpty(request.returnDetails.returnInformation.invoiceId))
                {
                    ReturnPointsResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "invoiceId" } });
                    isValid = false;
                    return ReturnPointsResponseHelper.Response;
                }

                // Same null-or-zero rule as redeem: null and 0 are rejected, while 250 and -5
                // pass.
                if ((request.returnDetails.returnInformation.pointAmount == 0 && request.returnDetails.returnInformation.pointAmount != null) || (request.returnDetails.returnInformation.pointAmount == null))
                {
                    ReturnPointsResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "pointAmount" } });
                    isValid = false;
                    return ReturnPointsResponseHelper.Response;
                }
                else
                {
                    // The account format is checked here before the items, unlike redeem where it
                    // comes last. A bad account with no items therefore reports INVALID_DATA_TYPE.
                    if (!ValidateAccountNumber(request.participantIdentity.accountIdentifier))
                    {
                        ReturnPointsResponseHelper.AppendError(ErrorFields.INVALID_DATA_TYPE, new Dictionary<string, string>() { { "RequiredFieldName", "accountIdentifier" } });
                        isValid = false;
                        return ReturnPointsResponseHelper.Response;
                    }

                    long otr;
                    // A present value must parse as a long: "987" passes, while "R987" fails with
                    // INVALID_DATA_TYPE.
                    if (!string.IsNullOrEmpty(request.returnDetails.returnInformation.originalTransactionReferenceCode) && !long.TryParse(request.returnDetails.returnInformation.originalTransactionReferenceCode, out otr))
                    {
                        ReturnPointsResponseHelper.AppendError(ErrorFields.INVALID_DATA_TYPE, new Dictionary<string, string>() { { "RequiredFieldName", "originalTransactionReferenceCode" } });
                        isValid = false;
                        return ReturnPointsResponseHelper.Response;
                    }

                    // An empty list is reported under the name returnOrderItems, the same name
                    // cancel uses.
                    if (request.returnDetails.items == null || request.returnDetails.items.Count == 0)
                    {
                        ReturnPointsResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "returnOrderItems" } });
                        isValid = false;
                        return ReturnPointsResponseHelper.Response;
                    }

                    foreach (Item item in request.returnDetails.items)
                    {
                        // There is no catalogInformation check here either;
                        // BuildReturnPointsRequest tests it for null.
                        if (item.itemInformation == null || string.IsNullOrEmpty(item.itemInformation.quantity))
                        {
                            ReturnPointsResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "quantity" } });
                            isValid = false;
                            return ReturnPointsResponseHelper.Response;
                        }
                        else
                        {
                            int qty;
                            if (!int.TryParse(item.itemInformation.quantity, out qty))
                            {
                                ReturnPointsResponseHelper.AppendError(ErrorFields.INVALID_INTEGER, new Dictionary<string, string>() { { "RequiredFieldName", "quantity" } });
                                isValid = false;
                                return ReturnPointsResponseHelper.Response;
                            }
                        }
                        if (item.pricingInformation != null && item.pricingInformation.billableComponents != null && item.pricingInformation.billableComponents.Count > 0)
                        {
                            foreach (Obvifen.MMS.Entities.Billing.BillableComponent billableComponent in item.pricingInformation.billableComponents)
                            {
                                if (billableComponent.componentValueType != null)
                                {
                                    if (billableComponent.componentValueType.ToUpper() == "POINTS")
                                    {
                                        float productCost;
                                        if (!float.TryParse(billableComponent.componentValue, out productCost))
                                        {
                                            ReturnPointsResponseHelper.AppendError(ErrorFields.INVALID_DECIMAL, new Dictionary<string, string>() { { "RequiredFieldName", "ComponentValueField of ComponentValueTypeField 'POINTS'" } });
                                            isValid = false;
                                            return ReturnPointsResponseHelper.Response;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                throw;
            }

            return ReturnPointsResponseHelper.Response;
        }
        #endregion

        #region Account Info
        /// <summary>
        /// Same rules as ValidatePointBalanceRequest, recorded on AccountInfoResponseHelper.
        /// </summary>
        private AccountInfoSearchResult ValidateAccountInfoRequest(ParticipantIdentity request, out bool isValid)
        {
            isValid = true;
            try
            {
                AccountInfoResponseHelper.Initialize(request);
                if (request == null || string.IsNullOrEmpty(request.accountIdentifier))
                {
                    AccountInfoResponseHelper.AppendError(ErrorFields.MISSING_REQUIRED_FIELD, new Dictionary<string, string>() { { "RequiredFieldName", "accountIdentifier" } });
                    isValid = false;
                    return AccountInfoResponseHelper.Response;
                }

                if (!ValidateAccountNumber(request.accountIdentifier))
                {
                    AccountInfoResponseHelper.AppendError(ErrorFields.INVALID_DATA_TYPE, new Dictionary<string, string>() { { "RequiredFieldName", "accountIdentifier" } });
                    isValid = false;
                    return AccountInfoResponseHelper.Response;
                }
            }
            catch
            {
                throw;
            }

            return AccountInfoResponseHelper.Response;
        }
        #endregion

        #region Additional Helpers Methods
        /// <summary>
        /// Builds the remote order from validated redeem options. It sets the order number,
        /// participant account, transactionId from invoiceId, orderAmount from pointAmount and an
        /// optional userId from accountParms, and adds one remote item per distinct
        /// orderItemLineNumber. Nothing is sent here; ProcessRedeemPointsResponse submits the
        /// result.
        /// </summary>
        private obvifenBankingService.obvifenOrder BuildRedeemPointsRequest(RedeemPointsSearchOptions request)
        {
            obvifenBankingService.obvifenOrder rewardBrivalin = null;

            try
            {
                rewardBrivalin = new obvifenBankingService.obvifenOrder();

                // currentOrderId and invoiceId were both required to be non-empty by validation;
                // they become orderNumber and transactionId.
                rewardBrivalin.orderNumber = request.redemptionDetails.orderInformation.currentOrderId;

                rewardBrivalin.participant = new obvifenBankingService.participant();
                rewardBrivalin.participant.accountNumber = request.participantIdentity.accountIdentifier;

                rewardBrivalin.transactionId = request.redemptionDetails.redemptionInformation.invoiceId;

                // The value is present and non-zero because the validator rejected null and 0.
                // orderAmount is the request total and is not derived from the per-item points
                // computed below.
                rewardBrivalin.orderAmount = request.redemptionDetails.redemptionInformation.pointAmount.Value;

                if (request.participantIdentity.accountParms != null && request.participantIdentity.accountParms.Count > 0)
                {
                    // The last parameter named "ProxyId" sets userId. A parameter with a null
                    // name sets userId to empty only if no ProxyId came before it. With no
                    // parameters, userId stays unset.
                    foreach (AccountParm accountParameter in request.participantIdentity.accountParms)
                    {
                        if (accountParameter.parmName != null)
                        {
                            if (accountParameter.parmName == "ProxyId")
                            {
                                rewardBrivalin.userId = accountParameter.parmValue;
                            }
                        }
                        else if (rewardBrivalin.userId == null)
                        {
                            rewardBrivalin.userId = string.Empty;
                        }
                    }
                }

                // brivalinItem collects remote items in input order. distinctOrderItemLineNoList
                // records the line numbers already emitted, so each line number yields at most one
                // remote item.
                List<obvifenBankingService.item> brivalinItem = new List<obvifenBankingService.item>();
                List<string> distinctOrderItemLineNoList = new List<string>();
                float componentValue;

                // Duplicate Points for the Same OrderLineNo
                foreach (Item item in request.redemptionDetails.items)
                {
                    // This counts the items on the same line that carry a "POINTS" component. The
                    // match here is case-sensitive, unlike the ToUpper match used when summing.
                    // An item without pricingInformation.billableComponents counts as having no
                    // points.
                    var orderItemsGroupedByCount = from ita in request.redemptionDetails.items
                                                   where ita.pricingInformation != null && ita.pricingInformation.billableComponents != null && ita.pricingInformation.billableComponents.Any(bc => bc.componentValueType == "POINTS")
                                                   && ita.itemInformation.orderItemLineNumber == item.itemInformation.orderItemLineNumber
                                                   group 1 by ita.itemInformation.orderItemLineNumber into grouped
                                                   select new { lineItemCount = grouped.Count() };

                    // FirstOrDefault yields the count of items on this item's line that have a
                    // "POINTS" component, or 0 when the where clause leaves no group. The query is
                    // rerun for every item, so the work grows with the square of the item count.
                    int itemLinePointCount = orderItemsGroupedByCount.Select(ol => ol.lineItemCount).FirstOrDefault();

                    // If No Duplicates
                    if (itemLinePointCount == 0)
                    {
                        // Duplicate Line Items without points
                        if (distinctOrderItemLineNoList.Any(vl => vl == item.itemInformation.orderItemLineNumber))
                        {
                            continue;
                        }

                        // When no item on the line carries points, the first item with that line
                        // number is emitted and later ones are skipped, even if their catalog data
                        // differs.
                        distinctOrderItemLineNoList.Add(item.itemInformation.orderItemLineNumber);
                    }
                    else
                    {
                        if (item.pricingInformation == null || item.pricingInformation.billableComponents == null || !item.pricingInformation.billableComponents.Any(bc => bc.componentValueType == "POINTS"))
                            continue;

                        if (distinctOrderItemLineNoList.Any(vl => vl == item.itemInformation.orderItemLineNumber))
                            continue;

                        distinctOrderItemLineNoList.Add(item.itemInformation.orderItemLineNumber);
                    }

                    // pricePoints restarts at zero for each emitted item and sums only that item's
                    // own components. Points on skipped items of the same line are not added.
                    float pricePoints = 0;
                    obvifenBankingService.item instBrivalinItem = new obvifenBankingService.item();

                    // A catalog number longer than 18 characters is cut to its first 18.
                    // "ABCDEFGHIJ0123456789" is sent as "ABCDEFGHIJ01234567", while shorter values
                    // and null pass unchanged.
                    if (item.catalogInformation.catalogItemNumber != null && item.catalogInformation.catalogItemNumber.Length > 18)
                    {
                        instBrivalinItem.productId = item.catalogInformation.catalogItemNumber.Substring(0, 18);
                    }
                    else
                    {
                        instBrivalinItem.productId = item.catalogInformation.catalogItemNumber;
                    }

                    instBrivalinItem.productDesc = item.catalogInformation.catalogItemDescription;
                    // The string already passed int.TryParse in validation, so Convert.ToInt32
                    // gives the same value; for example, "3" becomes 3.
                    instBrivalinItem.productQuantity = Convert.ToInt32(item.itemInformation.quantity);
                    if (item.pricingInformation != null && item.pricingInformation.billableComponents != null && item.pricingInformation.billableComponents.Count > 0)
                    {
                        foreach (Obvifen.MMS.Entities.Billing.BillableComponent billableComponent in item.pricingInformation.billableComponents)
                        {
                            componentValue = 0;
                            if (billableComponent.componentValueType != null)
                            {
                                if (billableComponent.componentValueType.ToUpper() == "POINTS")
                                {
                                    // Single.Parse receives a value that passed float.TryParse in
                                    // validation. The ToUpper match here also counts types such as
                                    // "points", which the case-sensitive grouping above treats as
                                    // having no points. Such an item goes down the no-points
                                    // branch yet still has its value summed.
                                    componentValue = Single.Parse(billableComponent.componentValue);
                                    pricePoints += componentValue;
                                }
                            }
                        }
                    }
                    // Convert.ToInt64 rounds the float sum to the nearest whole number, with ties
                    // going to the even value. Components "12.5" and "30" sum to 42.5 and send 42;
                    // "13.5" alone sends 14.
                    instBrivalinItem.productPoints = Convert.ToInt64(pricePoints);
                    // Ship-to data is optional: without shipToInformation the item keeps only
                    // product, quantity and points. Only the first address and the first contact
                    // number are copied.
                    if (item.shipToInformation != null)
                    {
                        if (item.shipToInformation.addresses != null && item.shipToInformation.addresses.Count > 0)
                        {
                            instBrivalinItem.address1 = item.shipToInformation.addresses[0].addressLine1;
                            instBrivalinItem.address2 = item.shipToInformation.addresses[0].addressLine2;
                            instBrivalinItem.city = item.shipToInformation.addresses[0].city;
                            instBrivalinItem.country = item.shipToInformation.addresses[0].countryCode;
                            instBrivalinItem.postal = item.shipToInformation.addresses[0].postalCode;
                            instBrivalinItem.state = item.shipToInformation.addresses[0].stateProvince;
                        }

                        // emailId is copied whenever shipToInformation exists, even when the
                        // address is null.
                        instBrivalinItem.emailId = item.shipToInformation.emailAddress;

                        if (item.shipToInformation.contactName != null)
                        {
                            instBrivalinItem.firstName = item.shipToInformation.contactName.firstName;
                            instBrivalinItem.lastName = item.shipToInformation.contactName.lastName;
                        }

                        if (item.shipToInformation.contactNumbers != null && item.shipToInformation.contactNumbers.Count() > 0)
                        {
                            instBrivalinItem.phone = item.shipToInformation.contactNumbers[0].phoneNumber;
                        }
                    }
                    brivalinItem.Add(instBrivalinItem);
                }

                // Validation guarantees a non-empty items list, and every distinct line number
                // gets exactly one emitted item. The array therefore has at least one entry, one
                // per distinct orderItemLineNumber.
                rewardBrivalin.items = brivalinItem.ToArray();
            }
            catch
            {
                throw;
            }

            return rewardBrivalin;
        }

        /// <summary>
        /// Builds the addAdjustment request for a cancel from the validated cancel options, using
        /// the same per-line item selection and point summing as BuildRedeemPointsRequest. It sets
        /// no userId and reads no accountParms.
        /// </summary>
        private returnAdjustment BuildCancelPointsRequest(CancelPointsSearchOptions request)
        {
            obvifenBankingService.returnAdjustment brivalin = null;

            try
            {
                // Build Brivalin Request
                brivalin = new obvifenBankingService.returnAdjustment();

                brivalin.orderNumber = request.cancelDetails.cancelOrderInformation.originalOrderId;

                brivalin.redemptionIdSpecified = true;

                // Convert.ToInt64 parses the reference code that the validator already accepted
                // with long.TryParse, so "123456" becomes 123456. redemptionIdSpecified is set to
                // true for every cancel.
                brivalin.redemptionId = Convert.ToInt64(request.cancelDetails.cancelInformation.originalTransactionReferenceCode);

                // Cancel validation does not check invoiceId, so transactionId may be null or
                // empty here.
                brivalin.transactionId = request.cancelDetails.cancelInformation.invoiceId;

                // The validator required only HasValue, so orderAmount may be 0 for a cancel.
                brivalin.orderAmount = request.cancelDetails.cancelInformation.pointAmount.Value;

                brivalin.participant = new obvifenBankingService.participant();
                brivalin.participant.accountNumber = request.participantIdentity.accountIdentifier;

                List<obvifenBankingService.item> brivalinItem = new List<obvifenBankingService.item>();
                List<string> distinctOrderItemLineNoList = new List<string>();
                float componentValue;

                // Duplicate Points for the Same OrderLineNo
                foreach (Item item in request.cancelDetails.items)
                {
                    // This is the same per-line grouping as in redemption.
                    var orderItemsGroupedByCount = from ita in request.cancelDetails.items
                                                   where ita.pricingInformation != null && ita.pricingInformation.billableComponents != null && ita.pricingInformation.billableComponents.Any(bc => bc.componentValueType == "POINTS")
                                                   && ita.itemInformation.orderItemLineNumber == item.itemInformation.orderItemLineNumber
                                                   group 1 by ita.itemInformation.orderItemLineNumber into grouped
                                                   select new { lineItemCount = grouped.Count() };

                    // Same selection as redeem: one item per line number, which is the first item
                    // with a "POINTS" component when the line has any, and otherwise the first
                    // item on the line.
                    int itemLinePointCount = orderItemsGroupedByCount.Select(ol => ol.lineItemCount).FirstOrDefault();

                    // If No Duplicates
                    if (itemLinePointCount == 0)
                    {
                        // Duplicate Line Items without points
                        if (distinctOrderItemLineNoList.Any(vl => vl == item.itemInformation.orderItemLineNumber))
                        {
                            continue;
                        }

                        distinctOrderItemLineNoList.Add(item.itemInformation.orderItemLineNumber);
                    }
                    else
                    {
                        if (item.pricingInformation == null || item.pricingInformation.billableComponents == null || !item.pricingInformation.billableComponents.Any(bc => bc.componentValueType == "POINTS"))
                            continue;

                        if (distinctOrderItemLineNoList.Any(vl => vl == item.itemInformation.orderItemLineNumber))
                            continue;

                        distinctOrderItemLineNoList.Add(item.itemInformation.orderItemLineNumber);
                    }

                    float pricePoints = 0;
                    obvifenBankingService.item instBrivalinItem = new obvifenBankingService.item();

                    // Cancel validation does not require catalogInformation, so it is tested here;
                    // without it productId and productDesc stay unset.
                    if (item.catalogInformation != null)
                    {
                        if (item.catalogInformation.catalogItemNumber != null && item.catalogInformation.catalogItemNumber.Length > 18)
                        {
                            instBrivalinItem.productId = item.catalogInformation.catalogItemNumber.Substring(0, 18);
                        }
                        else
                        {
                            instBrivalinItem.productId = item.catalogInformation.catalogItemNumber;
                        }

                        instBrivalinItem.productDesc = item.catalogInformation.catalogItemDescription;
                    }

                    instBrivalinItem.productQuantity = Convert.ToInt32(item.itemInformation.quantity);
                    if (item.pricingInformation != null && item.pricingInformation.billableComponents != null && item.pricingInformation.billableComponents.Count > 0)
                    {
                        foreach (Obvifen.MMS.Entities.Billing.BillableComponent billableComponent in item.pricingInformation.billableComponents)
                        {
                            componentValue = 0;
                            if (billableComponent.componentValueType != null)
                            {
                                if (billableComponent.componentValueType.ToUpper() == "POINTS")
                                {
                                    componentValue = Single.Parse(billableComponent.componentValue);
                                    pricePoints += componentValue;
                                }
                            }
                        }
                    }
                    // Same rounding as redeem: the float sum goes through Convert.ToInt64, so 42.5
                    // becomes 42 and 13.5 becomes 14.
                    instBrivalinItem.productPoints = Convert.ToInt64(pricePoints);
                    if (item.shipToInformation != null)
                    {
                        if (item.shipToInformation.addresses != null && item.shipToInformation.addresses.Count > 0)
                        {
                            instBrivalinItem.address1 = item.shipToInformation.addresses[0].addressLine1;
                            instBrivalinItem.address2 = item.shipToInformation.addresses[0].addressLine2;
                            instBrivalinItem.city = item.shipToInformation.addresses[0].city;
                            instBrivalinItem.country = item.shipToInformation.addresses[0].countryCode;
                            instBrivalinItem.postal = item.shipToInformation.addresses[0].postalCode;
                            instBrivalinItem.state = item.shipToInformation.addresses[0].stateProvince;
                        }

                        instBrivalinItem.emailId = item.shipToInformation.emailAddress;

                        if (item.shipToInformation.contactName != null)
                        {
                            instBrivalinItem.firstName = item.shipToInformation.contactName.firstName;
                            instBrivalinItem.lastName = item.shipToInformation.contactName.lastName;
                        }

                        if (item.shipToInformation.contactNumbers != null && item.shipToInformation.contactNumbers.Count() > 0)
                        {
                            instBrivalinItem.phone = item.shipToInformation.contactNumbers[0].phoneNumber;
                        }
                    }
                    brivalinItem.Add(instBrivalinItem);
                }
                // As in redeem, the checked non-empty list gives exactly one item per distinct
                // line number.
                brivalin.items = brivalinItem.ToArray();
            }
            catch
            {
                throw;
            }

            return brivalin;
        }

        /// <summary>
        /// Builds the addAdjustment request for a return. It differs from the cancel builder only
        /// in reading returnDetails and in allowing an absent reference code.
        /// </summary>
        private returnAdjustment BuildReturnPointsRequest(ReturnPointsSearchOptions request)
        {
            obvifenBankingService.returnAdjustment brivalin = null;

            try
            {
                brivalin = new obvifenBankingService.returnAdjustment();

                // originalOrderId, required by validation, becomes the order number being
                // adjusted.
                brivalin.orderNumber = request.returnDetails.returnOrderInformation.originalOrderId;

                brivalin.redemptionIdSpecified = true;

                // A null or empty reference code, which validation lets through as optional,
                // becomes 0.
                brivalin.redemptionId = string.IsNullOrEmpty(request.returnDetails.returnInformation.originalTransactionReferenceCode) ? 0 : Convert.ToInt64(request.returnDetails.returnInformation.originalTransactionReferenceCode);

                // invoiceId is required by return validation, so transactionId is non-empty here.
                brivalin.transactionId = request.returnDetails.returnInformation.invoiceId;

                // pointAmount passed the null-or-zero check, so orderAmount is non-zero for a
                // return.
                brivalin.orderAmount = request.returnDetails.returnInformation.pointAmount.Value;

                brivalin.participant = new obvifenBankingService.participant();
                brivalin.participant.accountNumber = request.participantIdentity.accountIdentifier;

                List<obvifenBankingService.item> brivalinItem = new List<obvifenBankingService.item>();
                List<string> distinctOrderItemLineNoList = new List<string>();
                float componentValue;

                // Duplicate Points for the Same OrderLineNo
                foreach (Item item in request.returnDetails.items)
                {
                    // This is the same per-line grouping as in redemption.
                    var orderItemsGroupedByCount = from ita in request.returnDetails.items
                                                   where ita.pricingInformation != null && ita.pricingInformation.billableComponents != null && ita.pricingInformation.billableComponents.Any(bc => bc.componentValueType == "POINTS")
                                                   && ita.itemInformation.orderItemLineNumber == item.itemInformation.orderItemLineNumber
                                                   group 1 by ita.itemInformation.orderItemLineNumber into grouped
                                                   select new { lineItemCount = grouped.Count() };

                    // Same per-line selection as the redeem and cancel builders.
                    int itemLinePointCount = orderItemsGroupedByCount.Select(ol => ol.lineItemCount).FirstOrDefault();

                    // If No Duplicates
                    if (itemLinePointCount == 0)
                    {
                        // Duplicate Line Items without points
                        if (distinctOrderItemLineNoList.Any(vl => vl == item.itemInformation.orderItemLineNumber))
                        {
                            continue;
                        }

                        distinctOrderItemLineNoList.Add(item.itemInformation.orderItemLineNumber);
                    }
                    else
                    {
                        if (item.pricingInformation == null || item.pricingInformation.billableComponents == null || !item.pricingInformation.billableComponents.Any(bc => bc.componentValueType == "POINTS"))
                            continue;

                        if (distinctOrderItemLineNoList.Any(vl => vl == item.itemInformation.orderItemLineNumber))
                            continue;

                        distinctOrderItemLineNoList.Add(item.itemInformation.orderItemLineNumber);
                    }

                    float pricePoints = 0;
                    obvifenBankingService.item instBrivalinItem = new obvifenBankingService.item();

                    // catalogInformation is not validated for returns either, so a missing one
                    // leaves productId and productDesc unset.
                    if (item.catalogInformation != null)
                    {
                        if (item.catalogInformation.catalogItemNumber != null && item.catalogInformation.catalogItemNumber.Length > 18)
                        {
                            instBrivalinItem.productId = item.catalogInformation.catalogItemNumber.Substring(0, 18);
                        }
                        else
                        {
                            instBrivalinItem.productId = item.catalogInformation.catalogItemNumber;
                        }

                        instBrivalinItem.productDesc = item.catalogInformation.catalogItemDescription;
                    }

                    instBrivalinItem.productQuantity = Convert.ToInt32(item.itemInformation.quantity);
                    if (item.pricingInformation != null && item.pricingInformation.billableComponents != null && item.pricingInformation.billableComponents.Count > 0)
                    {
                        foreach (Obvifen.MMS.Entities.Billing.BillableComponent billableComponent in item.pricingInformation.billableComponents)
                        {
                            componentValue = 0;
                            if (billableComponent.componentValueType != null)
                            {
                                if (billableComponent.componentValueType.ToUpper() == "POINTS")
                                {
                                    componentValue = Single.Parse(billableComponent.componentValue);
                                    pricePoints += componentValue;
                                }
                            }
                        }
                    }
                    // Same float sum and Convert.ToInt64 rounding as the other builders.
                    instBrivalinItem.productPoints = Convert.ToInt64(pricePoints);
                    if (item.shipToInformation != null)
                    {
                        if (item.shipToInformation.addresses != null && item.shipToInformation.addresses.Count > 0)
                        {
                            instBrivalinItem.address1 = item.shipToInformation.addresses[0].addressLine1;
                            instBrivalinItem.address2 = item.shipToInformation.addresses[0].addressLine2;
                            instBrivalinItem.city = item.shipToInformation.addresses[0].city;
                            instBrivalinItem.country = item.shipToInformation.addresses[0].countryCode;
                            instBrivalinItem.postal = item.shipToInformation.addresses[0].postalCode;
                            instBrivalinItem.state = item.shipToInformation.addresses[0].stateProvince;
                        }

                        instBrivalinItem.emailId = item.shipToInformation.emailAddress;

                        if (item.shipToInformation.contactName != null)
                        {
                            instBrivalinItem.firstName = item.shipToInformation.contactName.firstName;
                            instBrivalinItem.lastName = item.shipToInformation.contactName.lastName;
                        }

                        if (item.shipToInformation.contactNumbers != null && item.shipToInformation.contactNumbers.Count() > 0)
                        {
                            instBrivalinItem.phone = item.shipToInformation.contactNumbers[0].phoneNumber;
                        }
                    }
                    brivalinItem.Add(instBrivalinItem);
                }
                brivalin.items = brivalinItem.ToArray();
            }
            catch
            {
                throw;
            }

            return brivalin;
        }

        /// <summary>
        /// Requires one or more ASCII letters or digits and nothing else. "AB12" passes, while
        /// "AB-12", "AB 12" and "" fail. Every caller rejects null and empty values before calling,
        /// since Regex.IsMatch throws on null.
        /// </summary>
        private bool ValidateAccountNumber(string accountIdentifier)
        {
            bool result = false;

            Regex bankNumberPattern = new Regex(@"^[a-zA-Z0-9]+$");

            if (bankNumberPattern.IsMatch(accountIdentifier))
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Maps a non-zero remote responseCode to a status. Codes 3, 4, 5 and 8 select
        /// PARTICIPANT_ERROR, PAYMENT_POINTS_ERROR, PAYMENT_ERROR and FAILOVER_SUCCESS; any other
        /// code, 1 or -1 for instance, selects UNKNOWN_ERROR. PopulateStatus is called with false,
        /// so the template's detail is skipped and the remote message becomes the only detailed
        /// message.
        /// </summary>
        private ServiceStatus GetMarsStatusFromBrivalinResponse(int errorCode, string errorMessage)
        {
            ServiceStatus status = null;
            try
            {
                status = new ServiceStatus();

                switch (errorCode)
                {
                    case 3:
                        status = PopulateStatus(ErrorFields.PARTICIPANT_ERROR, null, false);
                        status.DetailedMessage.Add(errorMessage);
                        break;
                    case 4:
                        status = PopulateStatus(ErrorFields.PAYMENT_POINTS_ERROR, null, false);
                        status.DetailedMessage.Add(errorMessage);
                        break;
                    case 5:
                        status = PopulateStatus(ErrorFields.PAYMENT_ERROR, null, false);
                        status.DetailedMessage.Add(errorMessage);
                        break;
                    case 8:
                        status = PopulateStatus(ErrorFields.FAILOVER_SUCCESS, null, false);
                        status.DetailedMessage.Add(errorMessage);
                        break;
                    default:
                        status = PopulateStatus(ErrorFields.UNKNOWN_ERROR, null, false);
                        status.DetailedMessage.Add(errorMessage);
                        break;
                }
            }
            catch
            {
                throw;
            }

            return status;
        }

        /// <summary>
        /// Turns a '|'-separated message into a status: the first segment gives StatusCode, the
        /// second is the detail template and the third gives StatusMessage. For example,
        /// "100|Missing {RequiredFieldName}|Bad" with RequiredFieldName mapped to quantity gives
        /// code 100, detail "Missing quantity" and message "Bad".
        /// </summary>
        private ServiceStatus PopulateStatus(string errorMessage, Dictionary<string, string> parameters, bool populateDetailedMessage)
        {
            int statusCode = 0;
            string detailedMessage;
            ServiceStatus status = null;
            try
            {
                status = new ServiceStatus();
                // DetailedMessage is created on every call, even when no detail is added, because
                // GetMarsStatusFromBrivalinResponse adds the remote message to it afterwards.
                status.DetailedMessage = new Collection<string>();

                // The message must hold at least three segments. With fewer, errorData[1] or
                // errorData[2] throws IndexOutOfRangeException, which the bare rethrow passes to
                // the caller.
                string[] errorData = errorMessage.Split(new Char[] { '|' });

                if (errorData.Length > 0)
                {
                    // A non-numeric first segment gives StatusCode 0 instead of an exception.
                    status.StatusCode = int.TryParse(errorData[0], out statusCode) ? statusCode : 0;

                    if (populateDetailedMessage)
                    {
                        detailedMessage = errorData[1];
                        if (parameters != null)
                        {
                            // Each key is replaced as plain text wherever it appears, not only
                            // inside braces. Braces are then stripped, so "{RequiredFieldName}"
                            // becomes "{quantity}" and then "quantity". When parameters is null
                            // this loop never runs and braces stay in the detail.
                            foreach (KeyValuePair<string, string> parameter in parameters)
                            {
                                detailedMessage = detailedMessage.Replace(parameter.Key, parameter.Value);
                                detailedMessage = detailedMessage.Replace("{", "");
                                detailedMessage = detailedMessage.Replace("}", "");
                            }
                        }

                        status.DetailedMessage.Add(detailedMessage);
                    }

                    // StatusMessage comes from the third segment whether or not the detail was
                    // populated.
                    status.StatusMessage = errorData[2];
                }
            }
            catch
            {
                throw;
            }

            return status;
        }

        /// <summary>
        /// Returns the leading numeric segment of a '|'-separated message as a long, for example
        /// 100 for "100|detail|message". Null, empty or whitespace input gives 0. A first segment
        /// that is not a whole number also gives 0, because the TryParse result is ignored and a
        /// failed parse leaves 0.
        /// </summary>
        private long GetStatusCodeFromErrorMessage(string errorMessage)
        {
            long statusCode = 0;

            try
            {
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    string[] errorData = errorMessage.Split(new Char[] { '|' });

                    if (errorData.Length > 0)
                    {
                        long.TryParse(errorData[0], out statusCode);
                    }
                }
            }
            catch
            {
                throw;
            }

            return statusCode;
        }
        #endregion

        #region Request Process
        /// <summary>
        /// Calls the remote balance operation and turns its reply into a result. The balance is
        /// copied before responseCode is examined, so a non-zero code still returns the balance
        /// alongside the mapped error status.
        /// </summary>
        private PointBalanceSearchResult ProcessPointBalanceResponse(string accountBankRequest, ParticipantIdentity pointBankRequest)
        {
            PointBalanceSearchResult response = null;
            accountBalanceWsResponse pointBankResponse;
            try
            {
                // Success Response
                response = new PointBalanceSearchResult();

                // Invoking Brivalin Point Balance
                pointBankResponse = InvokeBrivalinForPointBalance(accountBankRequest);

                // Invoke methods do not throw on a failed remote call. They append TIMEOUT or
                // SUBSYTEM_EXCEPTION to the helper and return null. This check compares the
                // helper's status code with the leading code of those two messages and returns the
                // helper's response on a match, so the null reply is not read below.
                if (this.PointBalanceResponseHelper.Response != null && this.PointBalanceResponseHelper.Response.status != null)
                {
                    long statusCode = this.PointBalanceResponseHelper.Response.status.StatusCode;
                    if (statusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUBSYTEM_EXCEPTION) || statusCode == GetStatusCodeFromErrorMessage(ErrorFields.TIMEOUT))
                    {
                        return this.PointBalanceResponseHelper.Response;
                    }
                }

                response.participant = new Obvifen.MMS.Entities.PointsBank.Participant();
                response.participant.pointBalance = new ParticipantPointBalance();
                // balance is written with ToString, so the result carries the remote value as
                // text.
                response.participant.pointBalance.pointBalance = pointBankResponse.balance.ToString();
                response.status = new ServiceStatus();

                // Only 0 counts as success. Other codes go through
                // GetMarsStatusFromBrivalinResponse, which keeps the remote message as the detail.
                if (pointBankResponse.responseCode == 0)
                {
                    response.status = PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
                else
                {
                    response.status = GetMarsStatusFromBrivalinResponse(pointBankResponse.responseCode, pointBankResponse.message);
                }
            }
            catch
            {
                throw;
            }

            return response;
        }

        /// <summary>
        /// Maps a getMemberProfile reply into contact data. If the reply is null and no TIMEOUT or
        /// SUBSYTEM_EXCEPTION was recorded, the new result is returned with neither participant nor
        /// status set.
        /// </summary>
        private DemographicsSearchResult ProcessDemographicsResponse(string accountNumber)
        {
            DemographicsSearchResult response = null;

            try
            {
                // Success Response
                response = new DemographicsSearchResult();

                // Getting Demographics From Brivalin
                memberProfileWsResponse pointBankResponse = InvokeBrivalinForDemographics(accountNumber);

                // Remote failures are recorded on the helper by InvokeBrivalinForDemographics.
                // Return that response instead of mapping a null reply.
                if (this.DemographicsResponseHelper.Response != null && this.DemographicsResponseHelper.Response.status != null)
                {
                    long statusCode = this.DemographicsResponseHelper.Response.status.StatusCode;
                    if (statusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUBSYTEM_EXCEPTION) || statusCode == GetStatusCodeFromErrorMessage(ErrorFields.TIMEOUT))
                    {
                        return this.DemographicsResponseHelper.Response;
                    }
                }

                if (pointBankResponse != null)
                {
                    if (pointBankResponse.responseCode == 0)
                    {
                        response.participant = new Obvifen.MMS.Entities.PointsBank.Participant();

                        response.participant.participantIdentity = new ParticipantIdentity();
                        // The identifier comes from the reply, not from the accountNumber passed
                        // in.
                        response.participant.participantIdentity.accountIdentifier = pointBankResponse.accountNumber;

                        // Without a memberProfile the result holds only the identifier and a
                        // SUCCESS status.
                        if (pointBankResponse.memberProfile != null)
                        {
                            response.participant.contactInformation = new IndividualInformation();
                            response.participant.contactInformation.contactInformation = new ParticipantDemographics();
                            response.participant.contactInformation.contactInformation.contactName = new ContactName();
                            response.participant.contactInformation.contactInformation.contactName.firstName = pointBankResponse.memberProfile.firstName;
                            response.participant.contactInformation.contactInformation.contactName.lastName = pointBankResponse.memberProfile.lastName;
                            response.participant.contactInformation.contactInformation.contactName.middleName = pointBankResponse.memberProfile.middleName;

                            response.participant.contactInformation.contactInformation.emailAddress = pointBankResponse.memberProfile.email;

                            // Phones are added in the order home, business, mobile, and only when
                            // non-empty, so once a profile exists the collection can be empty but
                            // is not null.
                            response.participant.contactInformation.contactInformation.contactNumbers = new Collection<ContactNumber>();

                            if (!string.IsNullOrEmpty(pointBankResponse.memberProfile.homePhone))
                            {
                                ContactNumber phone = new ContactNumber();
                                phone.phoneType = PhoneType.Home;
                                phone.phoneNumber = pointBankResponse.memberProfile.homePhone;
                                response.participant.contactInformation.contactInformation.contactNumbers.Add(phone);
                            }

                            if (!string.IsNullOrEmpty(pointBankResponse.memberProfile.businessPhone))
                            {
                                ContactNumber phone = new ContactNumber();
                                phone.phoneType = PhoneType.Business;
                                phone.phoneNumber = pointBankResponse.memberProfile.businessPhone;
                                response.participant.contactInformation.contactInformation.contactNumbers.Add(phone);
                            }

                            if (!string.IsNullOrEmpty(pointBankResponse.memberProfile.mobilePhone))
                            {
                                ContactNumber phone = new ContactNumber();
                                phone.phoneType = PhoneType.Mobile;
                                phone.phoneNumber = pointBankResponse.memberProfile.mobilePhone;
                                response.participant.contactInformation.contactInformation.contactNumbers.Add(phone);
                            }

                            // Exactly one address is built from the profile, even when all its
                            // fields are null.
                            response.participant.contactInformation.contactInformation.addresses = new Collection<Address>();
                            Address address = new Address();
                            address.addressLine1 = pointBankResponse.memberProfile.address1;
                            address.addressLine2 = pointBankResponse.memberProfile.address2;
                            address.city = pointBankResponse.memberProfile.city;
                            address.stateProvince = pointBankResponse.memberProfile.state;
                            address.postalCode = pointBankResponse.memberProfile.postalCode;
                            address.countryCode = pointBankResponse.memberProfile.country;
                            response.participant.contactInformation.contactInformation.addresses.Add(address);
                        }

                        // Success Response
                        response.status = new ServiceStatus();
                        response.status = PopulateStatus(ErrorFields.SUCCESS, null, true);
                    }
                    else
                    {
                        response.status = GetMarsStatusFromBrivalinResponse(pointBankResponse.responseCode, pointBankResponse.message);
                    }
                }
            }
            catch
            {
                throw;
            }

            return response;
        }

        /// <summary>
        /// Maps a getMemberProfile reply into account data: identifier, point balance and, when a
        /// profile exists, segment parameters and contact data. A null reply without a recorded
        /// remote error yields a result with no participant and no status.
        /// </summary>
        private AccountInfoSearchResult ProcessAccountInfoResponse(string accountNumber)
        {
            memberProfileWsResponse pointBankResponse;
            AccountInfoSearchResult response = null;

            try
            {
                response = new AccountInfoSearchResult();

                // Getting AccountInfo from Brivalin
                pointBankResponse = InvokeBrivalinForAccountInfo(accountNumber);

                if (this.AccountInfoResponseHelper.Response != null && this.AccountInfoResponseHelper.Response.status != null)
                {
                    long statusCode = this.AccountInfoResponseHelper.Response.status.StatusCode;
                    if (statusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUBSYTEM_EXCEPTION) || statusCode == GetStatusCodeFromErrorMessage(ErrorFields.TIMEOUT))
                    {
                        return this.AccountInfoResponseHelper.Response;
                    }
                }

                if (pointBankResponse != null)
                {
                    if (pointBankResponse.responseCode == 0)
                    {
                        response.participant = new Obvifen.MMS.Entities.PointsBank.Participant();

                        response.participant.participantIdentity = new ParticipantIdentity();
                        // The identifier copied here is the requested accountNumber, unlike
                        // demographics, which copies the one in the reply.
                        response.participant.participantIdentity.accountIdentifier = accountNumber;

                        response.participant.pointBalance = new ParticipantPointBalance();
                        // pointBalance is set before the memberProfile check, so it is present
                        // even when the reply has no profile.
                        response.participant.pointBalance.pointBalance = pointBankResponse.pointBalance.ToString();

                        if (pointBankResponse.memberProfile != null)
                        {
                            response.participant.participantIdentity.accountParms = new Collection<AccountParm>();
                            AccountParm productSegment = new AccountParm();
                            productSegment.parmName = "ProductSegment";

                            // Mapping country to product segment
                            if (pointBankResponse.memberProfile.country == "US")
                            {
                                productSegment.parmValue = "0";
                            }
                            else if (pointBankResponse.memberProfile.country == "CA")
                            {
                                productSegment.parmValue = "WYNCANADA";
                            }
                            else
                            {
                                productSegment.parmValue = "WYNGLOBAL";
                            }
                            response.participant.participantIdentity.accountParms.Add(productSegment);

                            AccountParm memberLevel = new AccountParm();
                            memberLevel.parmName = "ProductSubSegment";
                            // memberLevel is read from the reply itself, not from memberProfile,
                            // and is added as ProductSubSegment even when null, but only when a
                            // profile exists.
                            memberLevel.parmValue = pointBankResponse.memberLevel;
                            response.participant.participantIdentity.accountParms.Add(memberLevel);

                            response.participant.contactInformation = new IndividualInformation();
                            response.participant.contactInformation.contactInformation = new ParticipantDemographics();
                            response.participant.contactInformation.contactInformation.contactName = new ContactName();
                            response.participant.contactInformation.contactInformation.contactName.firstName = pointBankResponse.memberProfile.firstName;
                            response.participant.contactInformation.contactInformation.contactName.lastName = pointBankResponse.memberProfile.lastName;
                            response.participant.contactInformation.contactInformation.contactName.middleName = pointBankResponse.memberProfile.middleName;

                            response.participant.contactInformation.contactInformation.emailAddress = pointBankResponse.memberProfile.email;

                            response.participant.contactInformation.contactInformation.contactNumbers = new Collection<ContactNumber>();

                            if (!string.IsNullOrEmpty(pointBankResponse.memberProfile.homePhone))
                            {
                                ContactNumber phone = new ContactNumber();
                                phone.phoneType = PhoneType.Home;
                                phone.phoneNumber = pointBankResponse.memberProfile.homePhone;
                                response.participant.contactInformation.contactInformation.contactNumbers.Add(phone);
                            }

                            if (!string.IsNullOrEmpty(pointBankResponse.memberProfile.businessPhone))
                            {
                                ContactNumber phone = new ContactNumber();
                                phone.phoneType = PhoneType.Business;
                                phone.phoneNumber = pointBankResponse.memberProfile.businessPhone;
                                response.participant.contactInformation.contactInformation.contactNumbers.Add(phone);
                            }

                            if (!string.IsNullOrEmpty(pointBankResponse.memberProfile.mobilePhone))
                            {
                                ContactNumber phone = new ContactNumber();
                                phone.phoneType = PhoneType.Mobile;
                                phone.phoneNumber = pointBankResponse.memberProfile.mobilePhone;
                                response.participant.contactInformation.contactInformation.contactNumbers.Add(phone);
                            }

                            response.participant.contactInformation.contactInformation.addresses = new Collection<Address>();
                            Address address = new Address();
                            address.addressLine1 = pointBankResponse.memberProfile.address1;
                            address.addressLine2 = pointBankResponse.memberProfile.address2;
                            address.city = pointBankResponse.memberProfile.city;
                            address.stateProvince = pointBankResponse.memberProfile.state;
                            address.postalCode = pointBankResponse.memberProfile.postalCode;
                            address.countryCode = pointBankResponse.memberProfile.country;
                            response.participant.contactInformation.contactInformation.addresses.Add(address);
                        }

                        // Success Response
                        response.status = new ServiceStatus();
                        response.status = PopulateStatus(ErrorFields.SUCCESS, null, true);
                    }
                    else
                    {
                        response.status = GetMarsStatusFromBrivalinResponse(pointBankResponse.responseCode, pointBankResponse.message);
                    }
                }
            }
            catch
            {
                throw;
            }

            return response;
        }

        /// <summary>
        /// Submits the built order and maps the reply. invoiceId, invoiceReferenceCode and
        /// pointAmount are echoed from the request options, while the transaction reference and
        /// status come from the remote side.
        /// </summary>
        private RedeemPointsSearchResult ProcessRedeemPointsResponse(obvifenOrder request, RedeemPointsSearchOptions pointBankRequest)
        {
            submitOrderWsResponse pointBankResponse;
            RedeemPointsSearchResult response = null;

            try
            {
                response = new RedeemPointsSearchResult();

                pointBankResponse = InvokeBrivalinForRedeemPoints(request);

                // As in balance, a TIMEOUT or SUBSYTEM_EXCEPTION recorded by
                // InvokeBrivalinForRedeemPoints ends processing here with the helper's response,
                // and no redemption details are echoed.
                if (this.RedeemPointsResponseHelper.Response != null && this.RedeemPointsResponseHelper.Response.status != null)
                {
                    long statusCode = this.RedeemPointsResponseHelper.Response.status.StatusCode;
                    if (statusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUBSYTEM_EXCEPTION) || statusCode == GetStatusCodeFromErrorMessage(ErrorFields.TIMEOUT))
                    {
                        return this.RedeemPointsResponseHelper.Response;
                    }
                }

                response.redemptionDetails = new RedemptionDetails();

                response.redemptionDetails.redemptionInformation = new RedemptionInformation();
                response.redemptionDetails.redemptionInformation.invoiceId = pointBankRequest.redemptionDetails.redemptionInformation.invoiceId;
                response.redemptionDetails.redemptionInformation.invoiceReferenceCode = pointBankRequest.redemptionDetails.redemptionInformation.invoiceReferenceCode;
                response.redemptionDetails.redemptionInformation.pointAmount = pointBankRequest.redemptionDetails.redemptionInformation.pointAmount;

                response.transactionInformation = new TransactionInformation();
                // redemptionId is copied before responseCode is examined, so it is set even when
                // the remote side reports an error.
                response.transactionInformation.transactionReferenceCode = pointBankResponse.redemptionId;

                response.status = new ServiceStatus();

                if (pointBankResponse.responseCode == 0)
                {
                    response.status = PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
                else
                {
                    response.status = GetMarsStatusFromBrivalinResponse(pointBankResponse.responseCode, pointBankResponse.message);
                }
            }
            catch
            {
                throw;
            }
            return response;
        }

        /// <summary>
        /// Cancel counterpart of redeem processing. It echoes invoiceId, invoiceReferenceCode and
        /// pointAmount from the cancel options, takes redemptionId from the addAdjustment reply,
        /// and maps responseCode in the same way.
        /// </summary>
        private CancelPointsSearchResult ProcessCancelPointsResponse(returnAdjustment request, CancelPointsSearchOptions pointBankRequest)
        {
            addAdjustmentWsResponse pointBankResponse;
            CancelPointsSearchResult response = null;

            try
            {
                response = new CancelPointsSearchResult();

                pointBankResponse = InvokeBrivalinForCancelPoints(request);

                if (this.CancelPointsResponseHelper.Response != null && this.CancelPointsResponseHelper.Response.status != null)
                {
                    long statusCode = this.CancelPointsResponseHelper.Response.status.StatusCode;
                    if (statusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUBSYTEM_EXCEPTION) || statusCode == GetStatusCodeFromErrorMessage(ErrorFields.TIMEOUT))
                    {
                        return this.CancelPointsResponseHelper.Response;
                    }
                }

                response.cancelDetails = new CancelDetails();

                response.cancelDetails.cancelInformation = new CancelInformation();
                response.cancelDetails.cancelInformation.invoiceId = pointBankRequest.cancelDetails.cancelInformation.invoiceId;
                response.cancelDetails.cancelInformation.invoiceReferenceCode = pointBankRequest.cancelDetails.cancelInformation.invoiceReferenceCode;
                response.cancelDetails.cancelInformation.pointAmount = pointBankRequest.cancelDetails.cancelInformation.pointAmount;

                response.transactionInformation = new TransactionInformation();
                response.transactionInformation.transactionReferenceCode = pointBankResponse.redemptionId;

                response.status = new ServiceStatus();

                if (pointBankResponse.responseCode == 0)
                {
                    response.status = PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
                else
                {
                    response.status = GetMarsStatusFromBrivalinResponse(pointBankResponse.responseCode, pointBankResponse.message);
                }
            }
            catch
            {
                throw;
            }

            return response;
        }

        /// <summary>
        /// Return counterpart of ProcessCancelPointsResponse, reading returnDetails and checking
        /// ReturnPointsResponseHelper for a recorded timeout or subsystem error.
        /// </summary>
        private ReturnPointsSearchResult ProcessReturnPointsResponse(returnAdjustment request, ReturnPointsSearchOptions pointBankRequest)
        {
            addAdjustmentWsResponse pointBankResponse;
            ReturnPointsSearchResult response = null;

            try
            {
                response = new ReturnPointsSearchResult();

                pointBankResponse = InvokeBrivalinForReturnPoints(request);

                if(this.ReturnPointsResponseHelper.Response != null && this.ReturnPointsResponseHelper.Response.status != null)
                {
                    long statusCode = this.ReturnPointsResponseHelper.Response.status.StatusCode;
                    if (statusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUBSYTEM_EXCEPTION) || statusCode == GetStatusCodeFromErrorMessage(ErrorFields.TIMEOUT))
                    {
                        return this.ReturnPointsResponseHelper.Response;
                    }
                }

                response.returnDetails = new ReturnDetails();
                response.returnDetails.returnInformation = new ReturnInformation();
                response.returnDetails.returnInformation.invoiceId = pointBankRequest.returnDetails.returnInformation.invoiceId;
                response.returnDetails.returnInformation.invoiceReferenceCode = pointBankRequest.returnDetails.returnInformation.invoiceReferenceCode;
                response.returnDetails.returnInformation.pointAmount = pointBankRequest.returnDetails.returnInformation.pointAmount;

                response.transactionInformation = new TransactionInformation();
                response.transactionInformation.transactionReferenceCode = pointBankResponse.redemptionId;

                response.status = new ServiceStatus();

                if (pointBankResponse.responseCode == 0)
                {
                    response.status = PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
                else
                {
                    response.status = GetMarsStatusFromBrivalinResponse(pointBankResponse.responseCode, pointBankResponse.message);
                }
            }
            catch
            {
                throw;
            }

            return response;
        }
        #endregion 

        #region Initialize Event
        /// <summary>
        /// Initialize Provider Event.
        /// </summary>
        /// <param name="parentEvent">The parentEvent.</param>
        /// <param name="operationName">The operationName.</param>
        private void InitializeProviderEvent(IEvent parentEvent, string operationName)
        {
            // Creates and saves a child event named "BRIVALIN.<operation>" under the request
            // event. It requires marsEvent to be set already, because its ClientName is read here.
            try
            {
                // Brivalin Event.
                string BrivalinProvider = "BRIVALIN";
                // For example, the operation "getAccountBalance" gives the service code
                // "BRIVALIN.getAccountBalance".
                this.providerEvent = InitializeEvent(BrivalinProvider + "." + operationName, this.marsEvent.ClientName, parentEvent);

                // Create Event as Mars only saves on the End of the Event.
                MMSEvent eventRec = this.providerEvent as MMSEvent;
                EventServiceHelper.CreateEvent(eventRec);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// InitializeEvent.
        /// </summary>
        /// <param name="serviceCode">The serviceCode.</param>
        /// <param name="clientName">The clientName.</param>
        /// <param name="parentEvent">The parentEvent.</param>
        /// <returns>The <see cref="IEvent"/>.</returns>
        private IEvent InitializeEvent(string serviceCode, string clientName, IEvent parentEvent)
        {
            // Builds a child event in Processing mode without saving it; InitializeProviderEvent
            // saves it. parentEvent must be non-null because TransactionID is read from it. If the
            // parent is not an MMSEvent, the ParentEvent link is null while the transaction id is
            // still copied.
            IEvent providerEvent = null;
            try
            {
                providerEvent = new MMSEvent();
                providerEvent.ParentEvent = parentEvent as MMSEvent;
                providerEvent.EventID = Guid.NewGuid();
                providerEvent.TransactionID = parentEvent.TransactionID;
                // ServiceID is looked up from the dotted service code built by
                // InitializeProviderEvent.
                providerEvent.ServiceID = EventServiceHelper.GetServiceIdFromServiceCode(serviceCode);
                providerEvent.ClientName = clientName;
                // StartDateTime is local time. Each Invoke method overwrites it just before
                // calling the client, after the event has been saved and the request logged.
                providerEvent.StartDateTime = DateTime.Now;
                providerEvent.Mode = Mode.Processing;
            }
            catch
            {
                throw;
            }

            return providerEvent;
        }

        /// <summary>
        /// UpdateProviderEvent.
        /// </summary>
        /// <param name="mode">The mode.</param>
        private void UpdateProviderEvent(Mode mode)
        {
            try
            {
                // Must run after InitializeProviderEvent for the same call, since it closes
                // providerEvent. EndDateTime and the final Mode, Complete or Error, are set, and
                // the event is saved again with the same CreateEvent call used to create it.
                this.providerEvent.EndDateTime = DateTime.Now;
                this.providerEvent.Mode = mode;

                // Update saves only when the end Time is sent so Save manually.
                MMSEvent updateEvent = this.providerEvent as MMSEvent;
                EventServiceHelper.CreateEvent(updateEvent);
            }
            catch
            {
                throw;
            }
        }
        #endregion 

        #region Invoke Brivalin
        /// <summary>
        /// Pattern shared by all six Invoke methods: create and save a child provider event under
        /// marsEvent, log the request, call the remote operation, then close the event as Complete
        /// and log the reply. Failures are not rethrown. The event is closed as Error, TIMEOUT or
        /// SUBSYTEM_EXCEPTION is appended to the operation's helper, and null is returned for the
        /// Process method to detect.
        /// </summary>
        private accountBalanceWsResponse InvokeBrivalinForPointBalance(string accountBankRequest)
        {
            accountBalanceWsResponse pointBankResponse = null;
            ObvifenBankingServiceClient brivalin = null;

            try
            {
                // InitializeProviderEvent must come first, because it sets providerEvent, which
                // the request log and every later step use.
                InitializeProviderEvent(this.marsEvent, "getAccountBalance");
                EventServiceHelper.MakeLogEntry("Sending pointbalance request to Brivalin", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, accountBankRequest, Severity.INFORMATION);

                // Set the Brivalin Start Time
                this.providerEvent.StartDateTime = DateTime.Now;
                // providerEvent.StartDateTime is reset on the line before, so the recorded span
                // covers creating the client and the remote call, not the earlier event save and
                // request log.
                brivalin = new ObvifenBankingServiceClient();
                pointBankResponse = brivalin.getAccountBalance(accountBankRequest);
  
                // The reply is already assigned when the event is closed. If closing or logging
                // throws, the general catch below records SUBSYTEM_EXCEPTION, and the Process
                // method returns the helper's response instead of this reply.
                UpdateProviderEvent(Mode.Complete);
                EventServiceHelper.MakeLogEntry("Received pointbalance response from Brivalin", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, pointBankResponse, Severity.INFORMATION);
            }
            catch (TimeoutException terr)
            {
                // TimeoutException is caught before the general handler, which the language
                // requires because it derives from Exception. pointBankResponse stays null, and
                // the helper's TIMEOUT code is what ProcessPointBalanceResponse looks for.
                UpdateProviderEvent(Mode.Error);
                this.PointBalanceResponseHelper.AppendError(ErrorFields.TIMEOUT, new Dictionary<string, string>());
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, terr, AppDomain.CurrentDomain.FriendlyName);
            }
            catch (Exception ex)
            {
                // Any other exception from creating the client, the remote call or closing the
                // event is recorded as SUBSYTEM_EXCEPTION and logged against providerEvent.
                UpdateProviderEvent(Mode.Error);
                this.PointBalanceResponseHelper.AppendError(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>());
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, ex, AppDomain.CurrentDomain.FriendlyName);
            }
            finally
            {
                brivalin = null;
            }

            // Null whenever either catch ran before the client returned.
            return pointBankResponse;
        }

        /// <summary>
        /// Same pattern as InvokeBrivalinForPointBalance, sending the built order with submitOrder
        /// and recording failures on RedeemPointsResponseHelper.
        /// </summary>
        private submitOrderWsResponse InvokeBrivalinForRedeemPoints(obvifenOrder request)
        {
            submitOrderWsResponse pointBankResponse = null;
            ObvifenBankingServiceClient brivalin = null;

            try
            {
                InitializeProviderEvent(this.marsEvent, "submitOrder");
                EventServiceHelper.MakeLogEntry("Sending submit_order request to Brivalin", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, request, Severity.INFORMATION);

                // Set the Brivalin Start Time
                this.providerEvent.StartDateTime = DateTime.Now;
                brivalin = new ObvifenBankingServiceClient();
                pointBankResponse = brivalin.submitOrder(request);

                UpdateProviderEvent(Mode.Complete);
                EventServiceHelper.MakeLogEntry("Received submit_order response from Brivalin", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, pointBankResponse, Severity.INFORMATION);
            }
            catch (TimeoutException terr)
            {
                UpdateProviderEvent(Mode.Error);
                this.RedeemPointsResponseHelper.AppendError(ErrorFields.TIMEOUT, new Dictionary<string, string>());
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, terr, AppDomain.CurrentDomain.FriendlyName);
            }
            catch (Exception ex)
            {
                UpdateProviderEvent(Mode.Error);
                this.RedeemPointsResponseHelper.AppendError(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>());
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, ex, AppDomain.CurrentDomain.FriendlyName);
            }
            finally
            {
                brivalin = null;
            }

            return pointBankResponse;
        }

        /// <summary>
        /// Cancel and return both call addAdjustment. This one logs cancel_order messages and
        /// records failures on CancelPointsResponseHelper.
        /// </summary>
        private addAdjustmentWsResponse InvokeBrivalinForCancelPoints(returnAdjustment request)
        {
            addAdjustmentWsResponse pointBankResponse = null;
            ObvifenBankingServiceClient brivalin = null;

            try
            {
                InitializeProviderEvent(this.marsEvent, "addAdjustment");
                EventServiceHelper.MakeLogEntry("Sending cancel_order request to BRIVALIN", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, request, Severity.INFORMATION);

                // Set the Brivalin Start Time
                this.providerEvent.StartDateTime = DateTime.Now;
                brivalin = new ObvifenBankingServiceClient();
                pointBankResponse = brivalin.addAdjustment(request);

                UpdateProviderEvent(Mode.Complete);
                EventServiceHelper.MakeLogEntry("Received cancel_order response from BRIVALIN", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, pointBankResponse, Severity.INFORMATION);
            }
            catch (TimeoutException terr)
            {
                UpdateProviderEvent(Mode.Error);
                this.CancelPointsResponseHelper.AppendError(ErrorFields.TIMEOUT, new Dictionary<string, string>());
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, terr, AppDomain.CurrentDomain.FriendlyName);
            }
            catch (Exception ex)
            {
                UpdateProviderEvent(Mode.Error);
                this.CancelPointsResponseHelper.AppendError(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>());
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, ex, AppDomain.CurrentDomain.FriendlyName);
            }
            finally
            {
                brivalin = null;
            }

            return pointBankResponse;
        }

        /// <summary>
        /// Same addAdjustment call as cancel; only the log text and the use of
        /// ReturnPointsResponseHelper differ.
        /// </summary>
        private addAdjustmentWsResponse InvokeBrivalinForReturnPoints(returnAdjustment request)
        {
            addAdjustmentWsResponse pointBankResponse = null;
            ObvifenBankingServiceClient brivalin = null;

            try
            {
                InitializeProviderEvent(this.marsEvent, "addAdjustment");
                EventServiceHelper.MakeLogEntry("Sending change_points request to Brivalin", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, request, Severity.INFORMATION);

                // Set the Brivalin Start Time
                this.providerEvent.StartDateTime = DateTime.Now;
                brivalin = new ObvifenBankingServiceClient();
                pointBankResponse = brivalin.addAdjustment(request);

                UpdateProviderEvent(Mode.Complete);
                EventServiceHelper.MakeLogEntry("Received change_points response from Brivalin", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, pointBankResponse, Severity.INFORMATION);
            }
            catch (TimeoutException terr)
            {
                UpdateProviderEvent(Mode.Error);
                this.ReturnPointsResponseHelper.AppendError(ErrorFields.TIMEOUT, new Dictionary<string, string>());
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, terr, AppDomain.CurrentDomain.FriendlyName);
            }
            catch (Exception ex)
            {
                UpdateProviderEvent(Mode.Error);
                this.ReturnPointsResponseHelper.AppendError(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>());
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, ex, AppDomain.CurrentDomain.FriendlyName);
            }
            finally
            {
                brivalin = null;
            }

            return pointBankResponse;
        }

        /// <summary>
        /// Account info and demographics both call getMemberProfile with the account number. They
        /// differ only in log text and in which helper records failures.
        /// </summary>
        private memberProfileWsResponse InvokeBrivalinForAccountInfo(string accountNumber)
        {
            memberProfileWsResponse pointBankResponse = null;
            ObvifenBankingServiceClient brivalin = null;

            try
            {
                InitializeProviderEvent(this.marsEvent, "getMemberProfile");
                EventServiceHelper.MakeLogEntry("Sending AccountInfo request to Brivalin", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, accountNumber, Severity.INFORMATION);

                // Set the Brivalin Start Time
                this.providerEvent.StartDateTime = DateTime.Now;
                brivalin = new ObvifenBankingServiceClient();
                pointBankResponse = brivalin.getMemberProfile(accountNumber);

                UpdateProviderEvent(Mode.Complete);
                EventServiceHelper.MakeLogEntry("Received AccountInfo response from Brivalin", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, pointBankResponse, Severity.INFORMATION);
            }
            catch (TimeoutException terr)
            {
                UpdateProviderEvent(Mode.Error);
                this.AccountInfoResponseHelper.AppendError(ErrorFields.TIMEOUT, new Dictionary<string, string>());
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, terr, AppDomain.CurrentDomain.FriendlyName);
            }
            catch (Exception ex)
            {
                UpdateProviderEvent(Mode.Error);
                this.AccountInfoResponseHelper.AppendError(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>());
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, ex, AppDomain.CurrentDomain.FriendlyName);
            }
            finally
            {
                brivalin = null;
            }

            return pointBankResponse;
        }

        /// <summary>
        /// Demographics variant of the getMemberProfile call. Failures go to
        /// DemographicsResponseHelper, which ProcessDemographicsResponse checks.
        /// </summary>
        private memberProfileWsResponse InvokeBrivalinForDemographics(string accountNumber)
        {
            memberProfileWsResponse pointBankResponse = null;
            ObvifenBankingServiceClient brivalin = null;

            try
            {
                InitializeProviderEvent(this.marsEvent, "getMemberProfile");
                EventServiceHelper.MakeLogEntry("Sending Demographics request to Brivalin", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, accountNumber, Severity.INFORMATION);

                // Set the Brivalin Start Time
                this.providerEvent.StartDateTime = DateTime.Now;
                brivalin = new ObvifenBankingServiceClient();
                pointBankResponse = brivalin.getMemberProfile(accountNumber);

                UpdateProviderEvent(Mode.Complete);
                EventServiceHelper.MakeLogEntry("Received Demographics response from Brivalin", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, pointBankResponse, Severity.INFORMATION);
            }
            catch (TimeoutException terr)
            {
                UpdateProviderEvent(Mode.Error);
                this.DemographicsResponseHelper.AppendError(ErrorFields.TIMEOUT, new Dictionary<string, string>());
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, terr, AppDomain.CurrentDomain.FriendlyName);
            }
            catch (Exception ex)
            {
                UpdateProviderEvent(Mode.Error);
                this.DemographicsResponseHelper.AppendError(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>());
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, ex, AppDomain.CurrentDomain.FriendlyName);
            }
            finally
            {
                brivalin = null;
            }

            return pointBankResponse;
        }
        #endregion
        #endregion

        #region Private Members

        /// <summary>
        /// Tells whether the object has already been disposed.
        /// </summary>
        private bool disposed = false;

        // The MMSEvent for the current Service Request
        private IEvent marsEvent;

        // The MMSEvent for the current Provider being invoked
        private IEvent providerEvent;
        #endregion

        #region Destructor and Dispose
        /// <summary>
        /// Destructor called by by the garbage collector
        /// </summary>
        ~BrivalinPointBankService()
        {
            // Runs only if Dispose() was not called, because Dispose() suppresses finalization.
            Dispose(false);
        }

        /// <summary>
        /// IDisposable implementation
        /// Calls the Dispose(boolean) method and suppresses the finalizer (if any)
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Called after Dispose(true) so that the finalizer does not run later for an instance
            // that is already disposed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes all the resources used by this object if they are not already disposed.
        /// </summary>
        /// <param name="disposeManagedResources">Tells if the method is called explicitely or by the GC.</param>
        protected virtual void Dispose(bool disposeManagedResources)
        {
            // The only effect is setting disposed. disposeManagedResources is not read, so
            // explicit and finalizer calls behave the same, and a second call finds disposed
            // already true and does nothing.
            if (!disposed)
            {
                disposed = true;
            }
        }
        #endregion
    }
}
