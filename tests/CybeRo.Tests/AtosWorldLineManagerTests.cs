/*
 * xUnit tests that run AtosWorldLineManager against the stub library's in-process terminal, which
 * approves each sale from a background thread after six notification events. Each test starts and
 * connects a manager through Started, then checks the returned TransactionResult, the log in
 * atos_log.txt, the translated terminal event, the last-transaction status or console output, and
 * stops the service. The log file is only appended to, so lines from earlier runs stay in it, and
 * one test swaps the process-wide Console.Out.
 */
using System;
using System.IO;
using CTEPDotNetLib;
using CTEPDotNetLib.Transactions;
using CTEPDotNetLib.Transactions.Retail;
using CybeRo;
using Xunit;

// One class, so that the tests run one at a time (one of them redirects the console).
public class AtosWorldLineManagerTests
{
    /// <summary>
    /// Fails the test if Connect reports no terminal; the stub's terminal joins from a background
    /// thread after startService.
    /// </summary>
    private static AtosWorldLineManager Started(AtosWorldLineManager manager)
    {
        manager.StartService();
        Assert.True(manager.Connect());
        return manager;
    }

    [Fact]
    public void NetworkPortServiceConnectsAndStops()
    {
        AtosWorldLineManager manager = Started(new AtosWorldLineManager(9000));
        Assert.True(manager.IsTerminalConnected());
        manager.StopService();
        Assert.False(manager.IsTerminalConnected());
    }

    [Fact]
    public void SerialPortServiceConnects()
    {
        Started(new AtosWorldLineManager("/dev/ttyS0", 30, 9600)).StopService();
    }

    [Fact]
    public void SaleIsApprovedAndLoggedWithAndWithoutDiscretionaryData()
    {
        AtosWorldLineManager manager = Started(new AtosWorldLineManager(9000));
        // A unique reference makes the log assertions match this run's lines, not older ones left
        // in the file.
        string reference = "SALE-" + Guid.NewGuid();
        TransactionResult result = manager.ExecuteSaleTransaction(12.5, reference, null);
        Assert.True(result.success);
        Assert.Contains("PURCHASE", result.client_ticket);
        // The stub writes the amount with two decimals plus the service's currency code, so this
        // passes only if the manager set EUR.
        Assert.Contains("12.50 EUR", result.client_ticket);
        Assert.Contains(reference, result.client_ticket);
        string log = File.ReadAllText("atos_log.txt");
        // Empty discretionary data decodes to nothing, so the line ends right after the label;
        // carriage returns are removed because log lines end with Environment.NewLine.
        Assert.Contains("PURCHASE 12.50 EUR, merchant text: " + reference + ", card brands: BRAND_2, discretionary data: \n", log.Replace("\r", ""));
        Assert.Contains("approved, ticket: PURCHASE | 12.50 EUR | " + reference, log);

        result = manager.ExecuteSaleTransaction(3, reference + "-DATA", "DATA");
        Assert.True(result.success);
        // With discretionary data, the card brands sent change from BRAND_2 alone to CBC,
        // BANKCARD_141 and VISA_18.
        Assert.Contains("merchant text: " + reference + "-DATA, card brands: CBC,BANKCARD_141,VISA_18, discretionary data: DATA", File.ReadAllText("atos_log.txt"));
        manager.StopService();
    }

    [Fact]
    public void RefundTicketSaysRefund()
    {
        AtosWorldLineManager manager = Started(new AtosWorldLineManager(9000));
        TransactionResult result = manager.ExecuteRefundTransaction(5, "REF-2", null);
        Assert.True(result.success);
        Assert.StartsWith("REFUND\n5.00 EUR\nREF-2", result.client_ticket);
        manager.StopService();
    }

    [Fact]
    public void InvalidAmountOrNoTerminalIsRejectedBeforeSending()
    {
        AtosWorldLineManager manager = new AtosWorldLineManager(9000);
        Assert.Equal("4893", manager.ExecuteSaleTransaction(0, "REF", null).error_code);
        Assert.Equal("4893", manager.ExecuteRefundTransaction(-1, "REF", null).error_code);
        TransactionResult result = manager.ExecuteSaleTransaction(5, "REF", null);
        Assert.False(result.success);
        // The stub's own reply for a missing terminal carries incident code 1001; this path must
        // give 0000.
        Assert.Equal("0000", result.error_code);
    }

    private static readonly SaleResult Declined = new SaleResult(new TransactionError(CTEPDotNetLib.Transactions.TransactionResult.ErrorCode.NO_TRANSACTION, "2042", "Carte refusée"), null);

    // Declines the sale at the terminal's first event, and holds the simulated approval back until the sale has returned.
    private class DecliningManager : AtosWorldLineManager, IServiceNotificationsListener
    {
        /// <summary>
        /// Set by the test after the sale returns; until then the stub's sale thread waits in
        /// OnTerminalEvent, for up to 5000 ms.
        /// </summary>
        public readonly System.Threading.ManualResetEventSlim Returned = new System.Threading.ManualResetEventSlim();

        public DecliningManager() : base(9000) { }

        /// <summary>
        /// Listing the interface again re-implements it, so notifications run this method, not the
        /// manager's own handler. The declined reply is fed at TransactionStarted, and the wait
        /// holds back the stub's approval until the sale has returned with it.
        /// </summary>
        void IServiceNotificationsListener.OnTerminalEvent(TerminalEvent terminalEvent)
        {
            if (terminalEvent.eventsString() != "TransactionStarted")
                return;
            OnSaleResult(Declined);
            Returned.Wait(5000);
        }
    }

    [Fact]
    public void ErrorSaleResultGivesIncidentCodeAndDescription()
    {
        DecliningManager manager = new DecliningManager();
        Started(manager);
        TransactionResult result = manager.ExecuteSaleTransaction(5, "REF", null);
        manager.Returned.Set();
        Assert.False(result.success);
        Assert.Equal("2042", result.error_code);
        Assert.Equal("Carte refusée", result.error_message);
        manager.StopService();
    }

    [Fact]
    public void ReplyLeftFromAnEarlierSaleIsNotReturnedByTheNext()
    {
        AtosWorldLineManager manager = Started(new AtosWorldLineManager(9000));
        // A reply arriving while no sale is running must not become the next sale's result.
        manager.OnSaleResult(Declined);
        Assert.True(manager.ExecuteSaleTransaction(5, "REF", null).success);
        manager.StopService();
    }

    [Fact]
    public void TerminalEventsAreTranslatedToFrench()
    {
        AtosWorldLineManager manager = Started(new AtosWorldLineManager(9000));
        Assert.True(manager.ExecuteSaleTransaction(5, "REF", null).success);
        // CardRemoved, the stub's last event, comes before its approval, so it is the latest event
        // when the sale returns.
        Assert.Equal("Carte retirée", manager.getTerminalEvent());
        ((IServiceNotificationsListener)manager).OnTerminalEvent(new TerminalEvent("9000", "SomethingNew"));
        Assert.Equal("SomethingNew", manager.getTerminalEvent());
        manager.StopService();
    }

    [Fact]
    public void LastTransactionIsSuccessfulOnlyAfterASale()
    {
        AtosWorldLineManager manager = Started(new AtosWorldLineManager(9000));
        // With no sale yet, the stub answers NO_TRANSACTION; it stores each sale before calling
        // back, so the status is true as soon as the sale returns.
        Assert.False(manager.isLastTransactionSuccessful());
        Assert.True(manager.ExecuteSaleTransaction(5, "REF", null).success);
        Assert.True(manager.isLastTransactionSuccessful());
        manager.StopService();
    }

    [Fact]
    public void DebugModeLogsToTheConsole()
    {
        // The finally block puts the console back even when an assertion fails.
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            AtosWorldLineManager manager = Started(new AtosWorldLineManager(9000, true));
            TransactionResult result = manager.ExecuteSaleTransaction(7, "DEBUG-REF", null);
            manager.StopService();
            Assert.Contains("Service started", output.ToString());
            Assert.Contains(result.client_ticket, output.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }
}
