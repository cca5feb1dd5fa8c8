// Stand-in for the C-TEP .NET library and the payment terminal behind it: sale and last-transaction
// status requests, answered by the simulated terminal, which approves every sale it is sent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace CTEPDotNetLib.Transactions
{
    public abstract class TransactionResult
    {
        public enum ErrorCode { NO_ERROR, TERMINAL_NOT_CONNECTED, NO_TRANSACTION }

        private readonly TransactionError _error;
        private readonly string _clientTicket;

        protected TransactionResult(TransactionError error, string clientTicket)
        {
            _error = error;
            _clientTicket = clientTicket;
        }

        public TransactionError error() { return _error; }

        public string clientTicket() { return _clientTicket; }
    }

    public class TransactionError
    {
        private readonly TransactionResult.ErrorCode _code;
        private readonly string _incidentCode;
        private readonly string _description;

        public TransactionError(TransactionResult.ErrorCode code, string incidentCode, string description)
        {
            _code = code;
            _incidentCode = incidentCode;
            _description = description;
        }

        public TransactionResult.ErrorCode code() { return _code; }

        public string incidentCode() { return _incidentCode; }

        public string description() { return _description; }
    }
}

namespace CTEPDotNetLib.Transactions.Retail
{
    public enum SaleAction { PURCHASE, REFUND }

    public enum CardBrandIdentifier { CBC = 1, BRAND_2 = 2, VISA_18 = 18, BANKCARD_141 = 141 }

    public class SaleResult : TransactionResult
    {
        public SaleResult(TransactionError error, string clientTicket) : base(error, clientTicket) { }
    }

    public class LastTransactionResult : TransactionResult
    {
        public LastTransactionResult(TransactionError error, string clientTicket) : base(error, clientTicket) { }
    }

    public class SaleTransaction
    {
        private static readonly string[] Events = { "TransactionStarted", "InsertCard", "CardInserted", "PINEntry", "RemoveCard", "CardRemoved" };

        private string _merchantText = "";
        private Action<SaleResult> _callback;
        private List<byte> _discretionaryData = new List<byte>();
        private readonly List<CardBrandIdentifier> _cardBrands = new List<CardBrandIdentifier>();

        public SaleTransaction setMerchantText(string text) { _merchantText = text; return this; }

        public SaleTransaction set(Action<SaleResult> callback) { _callback = callback; return this; }

        public SaleTransaction setDiscretionaryData(List<byte> data) { _discretionaryData = data; return this; }

        public SaleTransaction add(CardBrandIdentifier brand) { _cardBrands.Add(brand); return this; }

        public void send(Terminal terminal, SaleAction action, double amount)
        {
            if (terminal == null)
            {
                _callback(new SaleResult(new TransactionError(TransactionResult.ErrorCode.TERMINAL_NOT_CONNECTED, "1001", "Terminal not connected"), null));
                return;
            }
            Service service = terminal._service;
            string amountText = (amount.ToString("0.00", CultureInfo.InvariantCulture) + " " + service._currencyCode).Trim();
            service.Log("request " + terminal.identifier() + ": " + action + " " + amountText + ", merchant text: " + _merchantText
                + ", card brands: " + string.Join(",", _cardBrands) + ", discretionary data: " + Encoding.ASCII.GetString(_discretionaryData.ToArray()));
            Thread running = new Thread(() =>
            {
                // The card holder takes a moment at each step.
                foreach (string eventName in Events)
                {
                    Thread.Sleep(20);
                    terminal.Notify(eventName);
                }
                string ticket = action + "\n" + amountText + "\n" + _merchantText;
                terminal._lastSale = new SaleResult(null, ticket);
                service.Log("reply " + terminal.identifier() + ": approved, ticket: " + ticket.Replace("\n", " | "));
                _callback(terminal._lastSale);
            });
            running.IsBackground = true;
            running.Start();
        }
    }

    public static class LastTransactionStatusTransaction
    {
        // Answers before returning, as the status of the terminal's last sale.
        public static void send(Terminal terminal, Action<LastTransactionResult> callback)
        {
            SaleResult last = terminal == null ? null : terminal._lastSale;
            LastTransactionResult result = last == null
                ? new LastTransactionResult(new TransactionError(TransactionResult.ErrorCode.NO_TRANSACTION, "1002", "No transaction"), null)
                : new LastTransactionResult(last.error(), last.clientTicket());
            if (terminal != null)
                terminal._service.Log("request " + terminal.identifier() + ": last transaction status, reply: " + (result.error() == null ? "approved" : result.error().description()));
            callback(result);
        }
    }
}
