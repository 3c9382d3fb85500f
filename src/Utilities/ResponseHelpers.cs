using System.Collections.Generic;
using System.Collections.ObjectModel;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.Participant;
using Obvifen.MMS.Entities.PointsBank;

namespace Brivalin.Utilities
{
    /// <summary>
    /// Holds the response of one operation while a request is checked and processed. The adapter
    /// creates each helper once, so Initialize starts every request from an empty response.
    /// </summary>
    public abstract class ResponseHelper<TRequest, TResponse> where TResponse : new()
    {
        #region Properties
        /// <summary>
        /// The response of the current request.
        /// </summary>
        public TResponse Response { get; private set; }

        /// <summary>
        /// The status of Response.
        /// </summary>
        protected abstract ServiceStatus Status { get; set; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Starts a new, empty response, with no status, for the request.
        /// </summary>
        public void Initialize(TRequest request)
        {
            Response = new TResponse();
        }

        /// <summary>
        /// Records an ErrorFields entry on the status. The first error sets the status code and
        /// message; every error adds its detail, with each {Key} replaced by the parameter's value.
        /// </summary>
        public void AppendError(string errorField, Dictionary<string, string> parameters)
        {
            string[] errorData = errorField.Split('|');
            if (Status == null)
            {
                Status = new ServiceStatus();
                Status.StatusCode = long.Parse(errorData[0]);
                Status.StatusMessage = errorData[2];
                Status.DetailedMessage = new Collection<string>();
            }

            string detailedMessage = errorData[1];
            if (parameters != null)
            {
                foreach (KeyValuePair<string, string> parameter in parameters)
                {
                    detailedMessage = detailedMessage.Replace("{" + parameter.Key + "}", parameter.Value);
                }
            }
            Status.DetailedMessage.Add(detailedMessage);
        }
        #endregion
    }

    /// <summary>
    /// The point balance response.
    /// </summary>
    public class PointBalanceResponseHelper : ResponseHelper<ParticipantIdentity, PointBalanceSearchResult>
    {
        protected override ServiceStatus Status { get { return Response.status; } set { Response.status = value; } }
    }

    /// <summary>
    /// The demographics response.
    /// </summary>
    public class DemographicsResponseHelper : ResponseHelper<ParticipantIdentity, DemographicsSearchResult>
    {
        protected override ServiceStatus Status { get { return Response.status; } set { Response.status = value; } }
    }

    /// <summary>
    /// The account info response.
    /// </summary>
    public class AccountInfoResponseHelper : ResponseHelper<ParticipantIdentity, AccountInfoSearchResult>
    {
        protected override ServiceStatus Status { get { return Response.status; } set { Response.status = value; } }
    }

    /// <summary>
    /// The redemption response.
    /// </summary>
    public class RedeemPointsResponseHelper : ResponseHelper<RedeemPointsSearchOptions, RedeemPointsSearchResult>
    {
        protected override ServiceStatus Status { get { return Response.status; } set { Response.status = value; } }
    }

    /// <summary>
    /// The cancel response.
    /// </summary>
    public class CancelPointsResponseHelper : ResponseHelper<CancelPointsSearchOptions, CancelPointsSearchResult>
    {
        protected override ServiceStatus Status { get { return Response.status; } set { Response.status = value; } }
    }

    /// <summary>
    /// The return response.
    /// </summary>
    public class ReturnPointsResponseHelper : ResponseHelper<ReturnPointsSearchOptions, ReturnPointsSearchResult>
    {
        protected override ServiceStatus Status { get { return Response.status; } set { Response.status = value; } }
    }
}
