// Runs one sale or refund through AtosWorldLineManager, as a point-of-sale program would.
// Usage: [--debug] PORT sale|refund AMOUNT REFERENCE [DISCRETIONARY_DATA]
// PORT is a network port number, or else a serial port name.
using System;
using System.Globalization;
using CybeRo;

public static class Program
{
    public static int Main(string[] args)
    {
        // The flag is recognised only as the first argument and is stripped, so PORT, action,
        // AMOUNT and REFERENCE sit at indices 0 to 3.
        bool debug = args.Length > 0 && args[0] == "--debug";
        if (debug)
            args = args[1..];
        if (args.Length < 4)
        {
            Console.Error.WriteLine("usage: [--debug] PORT sale|refund AMOUNT REFERENCE [DISCRETIONARY_DATA]");
            // Exit code 2 marks a usage error; 1 marks no terminal or a failed transaction, and 0
            // success.
            return 2;
        }
        int networkPort;
        // A PORT that parses as an integer, such as 9000, selects the network constructor; any
        // other text, such as COM3, is taken as a serial port name.
        AtosWorldLineManager manager = int.TryParse(args[0], out networkPort)
            ? new AtosWorldLineManager(networkPort, debug)
            : new AtosWorldLineManager(args[0], 30, 9600, debug);
        manager.StartService();
        if (!manager.Connect())
        {
            Console.WriteLine("No terminal connected.");
            manager.StopService();
            return 1;
        }
        // Parsed with the invariant culture, so "12.5" means twelve and a half whatever the
        // machine's locale.
        double amount = double.Parse(args[2], CultureInfo.InvariantCulture);
        string discretionaryData = args.Length > 4 ? args[4] : null;
        // Any action other than "refund", including a misspelling, runs a sale.
        TransactionResult result = args[1] == "refund"
            ? manager.ExecuteRefundTransaction(amount, args[3], discretionaryData)
            : manager.ExecuteSaleTransaction(amount, args[3], discretionaryData);
        if (result.success)
            Console.WriteLine("Success. Client ticket:\n" + result.client_ticket);
        else
            Console.WriteLine("Error " + result.error_code + ": " + result.error_message);
        Console.WriteLine("Last terminal event: " + manager.getTerminalEvent());
        Console.WriteLine("Last transaction successful: " + manager.isLastTransactionSuccessful());
        manager.StopService();
        return result.success ? 0 : 1;
    }
}
