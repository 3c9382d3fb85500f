// Replaces the partner's banking web service: keeps balances and redemptions in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Brivalin.obvifenBankingService;

namespace BrivalinBankingService
{
    /// <summary>
    /// The banking service. Accounts come from accounts.json; balances and redemptions live in
    /// memory, so a restart starts again from the file. Response codes: 0 success, 3 unknown
    /// account, 4 too few points, 5 a rejected amount or redemption.
    /// </summary>
    public class BankingService : ObvifenBankingService
    {
        #region Private Members
        private readonly object sync = new object();
        private readonly Dictionary<string, Account> accounts;
        private readonly List<Redemption> redemptions = new List<Redemption>();
        private long lastRedemptionId;
        #endregion

        public BankingService()
        {
            string json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json"));
            accounts = JsonSerializer.Deserialize<List<Account>>(json).ToDictionary(a => a.accountNumber);
        }

        #region ObvifenBankingService
        public accountBalanceWsResponse getAccountBalance(string accountNumber)
        {
            lock (sync)
            {
                Account account = Find(accountNumber);
                if (account == null)
                {
                    return new accountBalanceWsResponse { responseCode = 3, message = UnknownAccount(accountNumber) };
                }
                return new accountBalanceWsResponse { balance = account.pointBalance };
            }
        }

        public memberProfileWsResponse getMemberProfile(string accountNumber)
        {
            lock (sync)
            {
                Account account = Find(accountNumber);
                if (account == null)
                {
                    return new memberProfileWsResponse { responseCode = 3, message = UnknownAccount(accountNumber) };
                }
                return new memberProfileWsResponse { accountNumber = account.accountNumber, memberLevel = account.memberLevel, pointBalance = account.pointBalance, memberProfile = account.memberProfile };
            }
        }

        public submitOrderWsResponse submitOrder(obvifenOrder order)
        {
            lock (sync)
            {
                Account account = Find(order.participant?.accountNumber);
                if (account == null)
                {
                    return new submitOrderWsResponse { responseCode = 3, message = UnknownAccount(order.participant?.accountNumber) };
                }
                if (order.orderAmount <= 0)
                {
                    return new submitOrderWsResponse { responseCode = 5, message = "The order amount must be positive" };
                }
                if (order.orderAmount > account.pointBalance)
                {
                    return new submitOrderWsResponse { responseCode = 4, message = string.Format("The balance of {0} points does not cover {1}", account.pointBalance, order.orderAmount) };
                }

                account.pointBalance -= order.orderAmount;
                Redemption redemption = new Redemption { redemptionId = ++lastRedemptionId, accountNumber = account.accountNumber, openAmount = order.orderAmount, order = order };
                redemptions.Add(redemption);
                return new submitOrderWsResponse { redemptionId = redemption.redemptionId.ToString() };
            }
        }

        public addAdjustmentWsResponse addAdjustment(returnAdjustment adjustment)
        {
            lock (sync)
            {
                Account account = Find(adjustment.participant?.accountNumber);
                if (account == null)
                {
                    return new addAdjustmentWsResponse { responseCode = 3, message = UnknownAccount(adjustment.participant?.accountNumber) };
                }

                Redemption redemption = redemptions.FirstOrDefault(r => r.accountNumber == account.accountNumber
                    && (adjustment.redemptionId != 0 ? r.redemptionId == adjustment.redemptionId : r.order.orderNumber == adjustment.orderNumber));
                if (redemption == null)
                {
                    return new addAdjustmentWsResponse { responseCode = 5, message = "No such redemption on this account" };
                }
                if (adjustment.orderAmount <= 0 || adjustment.orderAmount > redemption.openAmount)
                {
                    return new addAdjustmentWsResponse { responseCode = 5, message = string.Format("The adjustment must be between 1 and the {0} points still open", redemption.openAmount) };
                }

                account.pointBalance += adjustment.orderAmount;
                redemption.openAmount -= adjustment.orderAmount;
                return new addAdjustmentWsResponse { redemptionId = (++lastRedemptionId).ToString() };
            }
        }
        #endregion

        /// <summary>
        /// The order a redemption came from, as it was received, or null.
        /// </summary>
        public obvifenOrder GetOrder(string redemptionId)
        {
            lock (sync)
            {
                return redemptions.FirstOrDefault(r => r.redemptionId.ToString() == redemptionId)?.order;
            }
        }

        #region Private Methods
        private Account Find(string accountNumber)
        {
            Account account;
            return accountNumber != null && accounts.TryGetValue(accountNumber, out account) ? account : null;
        }

        private static string UnknownAccount(string accountNumber)
        {
            return string.Format("Account {0} is unknown", accountNumber);
        }
        #endregion

        #region Types
        /// <summary>
        /// An account as accounts.json holds it.
        /// </summary>
        private class Account
        {
            public string accountNumber { get; set; }
            public long pointBalance { get; set; }
            public string memberLevel { get; set; }
            public memberProfile memberProfile { get; set; }
        }

        private class Redemption
        {
            public long redemptionId { get; set; }
            public string accountNumber { get; set; }
            public long openAmount { get; set; }
            public obvifenOrder order { get; set; }
        }
        #endregion
    }
}
