// Plays the Mars host's part: builds the request, calls the adapter, prints the result.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Brivalin;
using MarsFramework;
using MarsFramework.Entities;
using Obvifen.MMS.Entities;
using Obvifen.MMS.Entities.Participant;
using Obvifen.MMS.Entities.Performance;
using Obvifen.MMS.Entities.Performance.Interfaces;
using Obvifen.MMS.Entities.PointsBank;

namespace Example
{
    /// <summary>
    /// dotnet run --project example -- &lt;EntryPoint&gt; &lt;request.json&gt;
    /// </summary>
    public static class Program
    {
        #region Private Members
        /// <summary>
        /// Each entry point with the type of the MethodData the platform hands it.
        /// </summary>
        private static readonly Dictionary<string, (Type Request, Func<IPointsBankImpl, ImplementationDataObject, object> Call)> EntryPoints = new Dictionary<string, (Type, Func<IPointsBankImpl, ImplementationDataObject, object>)>
        {
            { "PointBalance", (typeof(ParticipantIdentity), (bank, data) => bank.PointBalance(data)) },
            { "AccountInfo", (typeof(ParticipantIdentity), (bank, data) => bank.AccountInfo(data)) },
            { "Demographics", (typeof(ParticipantIdentity), (bank, data) => bank.Demographics(data)) },
            { "RedeemPoints", (typeof(RedeemPointsSearchOptions), (bank, data) => bank.RedeemPoints(data)) },
            { "CancelPoints", (typeof(CancelPointsSearchOptions), (bank, data) => bank.CancelPoints(data)) },
            { "ReturnPoints", (typeof(ReturnPointsSearchOptions), (bank, data) => bank.ReturnPoints(data)) },
            { "IssuePoints", (typeof(IssuePointsSearchOptions), (bank, data) => bank.IssuePoints(data)) },
            { "ReversePoints", (typeof(ReversePointsSearchOptions), (bank, data) => bank.ReversePoints(data)) },
            { "TransactionHistory", (typeof(TransactionSearchOptions), (bank, data) => bank.TransactionHistory(data)) },
            { "HoldPoints", (typeof(HoldPointsSearchOptions), (bank, data) => bank.HoldPoints(data)) },
            { "ServiceStatusCheck", (typeof(ServiceStatusCheckSearchOptions), (bank, data) => bank.ServiceStatusCheck(data)) },
        };
        #endregion

        /// <summary>
        /// Returns 1 when the arguments are wrong or the request file cannot be read, and 0 once a
        /// result is printed; args[0] selects both the JSON type the file is read as and the
        /// adapter method called.
        /// </summary>
        public static int Main(string[] args)
        {
            // The key lookup is case-sensitive, so "pointbalance", or "PointBalance" with no file
            // name, prints the usage line listing every key joined by | and returns 1.
            if (args.Length != 2 || !EntryPoints.ContainsKey(args[0]))
            {
                Console.Error.WriteLine("Usage: example <{0}> <request.json>", string.Join("|", EntryPoints.Keys));
                return 1;
            }

            object request;
            try
            {
                // The file is read as the Request type registered for the entry point, so a
                // RedeemPoints file becomes a RedeemPointsSearchOptions; a file holding only the
                // JSON literal null gives a null request, which is passed on as it is.
                request = JsonSerializer.Deserialize(File.ReadAllText(args[1]), EntryPoints[args[0]].Request);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                // Only file-access and JSON errors are reported here; any other exception from
                // reading or deserializing is not caught.
                Console.Error.WriteLine("Cannot read {0}: {1}", args[1], ex.Message);
                return 1;
            }

            // The request becomes MethodData, as the platform would hand it, with an empty
            // ApplicationData and an event whose EventID and TransactionID are new on every run.
            ImplementationDataObject data = new ImplementationDataObject();
            data.MethodData = request;
            data.appData = new ApplicationData();
            data.iEvent = new MMSEvent { EventID = Guid.NewGuid(), TransactionID = Guid.NewGuid(), ClientName = "example", StartDateTime = DateTime.Now, Mode = Mode.Processing };

            using (BrivalinPointBankService bank = new BrivalinPointBankService())
            {
                object result = EntryPoints[args[0]].Call(bank, data);
                // Null properties are left out, so a result whose participant was never set prints
                // only its status.
                Console.WriteLine(JsonSerializer.Serialize(result, result.GetType(), new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull }));
            }
            // The exit code ignores the result's status: a Missing required field status is
            // printed and still returns 0.
            return 0;
        }
    }
}
