/*
 * Drives a card payment terminal through CTEPDotNetLib's Service, which calls back into this class
 * as both of its listeners. The constructors set up a serial or numeric-port service and apply
 * fixed settings. The connect and disconnect callbacks publish or clear the terminal identifier
 * that Connect polls and that every transaction uses to look up the terminal. Sales and refunds
 * send a SaleTransaction and spin until OnSaleResult fills a shared result field. On timeout they
 * fall back to a last-transaction status query, which is awaited the same way through its own
 * field. Outcomes are returned as TransactionResult, with a ticket on success or an error code and
 * a French message on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using CTEPDotNetLib;
using CTEPDotNetLib.Transactions.Retail;

/// <summary>
/// Result carrier returned to callers. When success is true only client_ticket is set, and when it
/// is false only error_code and error_message are set, so the other fields stay null.
/// </summary>
public class TransactionResult
{
    public bool success;
    public string client_ticket;
    public string error_code;
    public string error_message;
}

namespace CybeRo
{
    public class AtosWorldLineManager : CTEPDotNetLib.IServiceListener, CTEPDotNetLib.IServiceNotificationsListener
    {
        /// <summary>
        /// Gives the process a console so LogTxt output is visible. It is called on every log line,
        /// and once a console exists a further call returns false, which is ignored.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "AllocConsole")]
        static extern bool AllocConsole();

        /// <summary>
        /// When true, callbacks and transaction steps are written to the console through LogTxt.
        /// </summary>
        private bool _debug = false;


        /// <summary>
        /// Set by OnTerminalConnect and cleared on disconnect, StartService and StopService, so
        /// null means no terminal. It is volatile so the polling loop in Connect sees writes made
        /// from library callbacks.
        /// </summary>
        private volatile string connected_terminal_id = null;
        private string last_terminal_event = "";
        private Service _service = null;
        /// <summary>
        /// Hand-off slot between OnSaleResult and ExecuteTransaction, where null means no reply has
        /// arrived yet.
        /// </summary>
        private volatile TransactionResult _result = null;
        /// <summary>
        /// Hand-off slot filled by OnLastTransactionStatusResult and read by
        /// isLastTransactionSuccessful and, after a timeout, by ExecuteTransaction.
        /// </summary>
        private volatile LastTransactionResult _lastTransactionResult = null;

        /// <summary>
        /// Serial variant: port and baudRate go to the Service, and the heartbeat interval is set
        /// after the shared settings.
        /// </summary>
        public AtosWorldLineManager(string port, int beatInterval, int baudRate, bool debug = false)
        {
            _debug = debug;
            _service = new Service(port, baudRate, this, this);
            setSettings();
            _service.setSerialHeartBeatInterval(beatInterval);
        }

        /// <summary>
        /// Numeric-port variant, which sets no heartbeat interval.
        /// </summary>
        public AtosWorldLineManager(int port, bool debug = false)
        {
            _debug = debug;
            _service = new Service(port, this, this);
            setSettings();
        }

        //Service Methods
        public void StartService()
        {
            // Clearing the identifier first keeps IsTerminalConnected false until a terminal is
            // reported again after the restart.
            connected_terminal_id = null;
            if (_service != null)
                _service.startService();
        }

        public void StopService()
        {
            connected_terminal_id = null;
            if (_service != null)
                _service.stopService();
        }

        //Service Listener
        public void OnServiceStart()
        {
            if (this._debug)
                LogTxt("\r\n-> Service started...");
        }

        public void OnServiceStop()
        {
            if (this._debug)
                LogTxt("\r\n-> Service stopped...");
        }

        void IServiceListener.OnTerminalConnect(Terminal terminal)
        {
            if (_debug)
                LogTxt("-> Terminal connected: {identifier: " + terminal.identifier() + "");
            // Notifications are enabled before the identifier is published, so the terminal is
            // already set up when Connect or a transaction sees it as connected.
            terminal.enableNotifications(true);
            connected_terminal_id = terminal.identifier();
        }

        void IServiceListener.OnTerminalDisconnect(Terminal terminal)
        {
            if (_debug)
                LogTxt("-> Terminal disconnected.\r\n");
            connected_terminal_id = null;
        }

        //Service Notifications Listener
        void IServiceNotificationsListener.OnTerminalEvent(TerminalEvent terminalEvent)
        {
            if (_debug)
                LogTxt("Terminal {" + terminalEvent.terminalIdentifier() + "} event received: " + terminalEvent.eventsString() + "\r\n");
            // Only the latest event is kept, so each event overwrites the previous one.
            last_terminal_event = TranslatedTerminalEvent(terminalEvent.eventsString());
        }

        // connect to the terminal
        public bool Connect()
        {
            // Returns true at once when a terminal is already known. Otherwise it busy-polls the
            // identifier with no sleep, returning false once more than 20000 ms have passed. It
            // does not call StartService itself.
            if (!IsTerminalConnected())
            {
                Stopwatch sw = Stopwatch.StartNew();
                while (connected_terminal_id == null)
                {
                    if (sw.ElapsedMilliseconds > 20000)
                    {
                        sw.Stop();
                        return false;
                    }
                };
                sw.Stop();
                return true;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Runs in both constructors before anything else: card recognition timeout 45, trailing
        /// request timeout 20, currency EUR, and certification mode with "." and "atos_log.txt".
        /// </summary>
        private void setSettings()
        {
            _service.enableCertificationMode(".", "atos_log.txt");
            _service.setCardRecognitionTimeout(45);
            _service.setCardInfoTrailingRequestTimeout(20);
            _service.setCurrencyCode("EUR");
        }

        public bool IsTerminalConnected()
        {
            return connected_terminal_id != null;
        }

        public string getTerminalEvent()
        {
            return this.last_terminal_event;
        }

        /// <summary>
        /// Shared by sale and refund. It validates the input, builds the transaction, sends it and
        /// waits for the callback or the timeout fallback.
        /// </summary>
        private TransactionResult ExecuteTransaction(SaleAction type, double amount, string reference, string discretionaryData)
        {
            if (_debug)
                LogTxt("Executing Transaction... for " + connected_terminal_id);
            // The amount is checked before the terminal, so 0 or -5 yields "4893" even with no
            // terminal connected.
            if (amount <= 0)
            {
                return new TransactionResult { success = false, error_code = "4893", error_message = "Le montant de la transaction est invalide" };
            }
            if (getSelectedTerminal() == null)
            {
                return new TransactionResult { success = false, error_code = "0000", error_message = "Terminal pas connecté" };
            }
            // The reference becomes the merchant text and is later matched against the ticket
            // after a timeout. OnSaleResult is registered as the callback that fills _result.
            SaleTransaction transaction = new SaleTransaction().setMerchantText(reference).set(OnSaleResult);
            // With discretionary data, its ASCII bytes are attached (non-ASCII characters become
            // '?') and three brands are added. Without it, only brand value 2 is added.
            if (!String.IsNullOrEmpty(discretionaryData))
            {
                transaction.setDiscretionaryData(new List<byte>(Encoding.ASCII.GetBytes(discretionaryData)));   // master / visa / CB
                transaction = transaction.add(CardBrandIdentifier.CBC);             // CB (not one of default card brands)
                transaction = transaction.add(CardBrandIdentifier.BANKCARD_141);    // MAESTRO
                transaction = transaction.add(CardBrandIdentifier.VISA_18);         // VISA ELECTRON
            }
            else
            {
                transaction = transaction.add((CardBrandIdentifier)2);
            }

            // The terminal is looked up again here instead of reusing the one checked above, so a
            // disconnect in between reaches send. _result is cleared first, so a reply that came in
            // after an earlier transaction's timeout is not taken for this one's.
            _result = null;
            transaction.send(getSelectedTerminal(), type, amount);

            // Worst case: no reply within 50000 ms, then a status query waiting up to 20000 ms
            // more, so about 70 s before returning.
            Stopwatch sw = Stopwatch.StartNew();
            // Spins until OnSaleResult stores a result, for at most 50000 ms.
            while (_result == null)
            {
                // waiting until the response from the transaction
                if (sw.ElapsedMilliseconds > 50000)
                {
                    sw.Stop();
                    // If the terminal has vanished, "1803" is returned without a status query. For
                    // reference "A12", an error-free status whose ticket contains "A12" counts as
                    // success. A null reference becomes "", which any ticket contains.
                    if (getSelectedTerminal() != null)
                    {
                        // After the timeout, the terminal is asked for its last transaction's
                        // status. The sale is reported as successful when that status has no
                        // error and its ticket carries this sale's reference (the merchant text),
                        // and the ticket then comes from the status reply instead of OnSaleResult.
                        if (this.isLastTransactionSuccessful() == true && (_lastTransactionResult.clientTicket() ?? "").Contains(reference ?? ""))
                        {
                            return new TransactionResult { success = true, client_ticket = _lastTransactionResult.clientTicket() };
                        }
                        else
                        {
                            return new TransactionResult { success = false, error_code = "1803", error_message = "Délai d'expiration atteint" };
                        }
                    }
                    else
                    {
                        return new TransactionResult { success = false, error_code = "1803", error_message = "Délai d'expiration atteint" };
                    }
                }
            };

            // Emptying the slot after reading hands a stored result out only once.
            TransactionResult res = _result;
            _result = null;
            return res;
        }
        /// <summary>
        /// Sends a PURCHASE with the same validation and waiting as a refund.
        /// </summary>
        public TransactionResult ExecuteSaleTransaction(double amount, string reference, string discretionaryData)
        {
            return ExecuteTransaction(SaleAction.PURCHASE, amount, reference, discretionaryData);
        }

        /// <summary>
        /// Sends a REFUND. The amount must still be positive, because the same check applies.
        /// </summary>
        public TransactionResult ExecuteRefundTransaction(double amount, string reference, string discretionaryData)
        {
            return ExecuteTransaction(SaleAction.REFUND, amount, reference, discretionaryData);
        }

        /// <summary>
        /// A null result is ignored, leaving ExecuteTransaction to wait until its timeout. An error
        /// whose code is not NO_ERROR becomes a failure carrying incidentCode and description. A
        /// null error or NO_ERROR becomes success with the client ticket.
        /// </summary>
        public void OnSaleResult(CTEPDotNetLib.Transactions.Retail.SaleResult result)
        {
            if (result != null)
            {
                if (result.error() != null && result.error().code() != CTEPDotNetLib.Transactions.TransactionResult.ErrorCode.NO_ERROR)
                {
                    if (_debug)
                    {
                        LogTxt(result.error().description());
                    }
                    _result = new TransactionResult { success = false, error_code = result.error().incidentCode(), error_message = result.error().description() };
                }
                else
                {
                    if (_debug)
                    {
                        LogTxt(result.clientTicket());
                    }
                    _result = new TransactionResult { success = true, client_ticket = result.clientTicket() };
                }
            }
        }

        /// <summary>
        /// Clears the slot, sends a status query and busy-polls for up to 20000 ms, returning false
        /// on timeout. Success means error() returned null. The reply stays in
        /// _lastTransactionResult so ExecuteTransaction can read its ticket afterwards.
        /// </summary>
        public bool isLastTransactionSuccessful()
        {
            _lastTransactionResult = null;
            CTEPDotNetLib.Transactions.Retail.LastTransactionStatusTransaction.send(getSelectedTerminal(), this.OnLastTransactionStatusResult);

            Stopwatch sw = Stopwatch.StartNew();
            // If the status callback does not arrive within 20000 ms, the last transaction does
            // not count as successful.
            while (_lastTransactionResult == null)
            {
                // waiting until the response from the transaction
                if (sw.ElapsedMilliseconds > 20000)
                {
                    sw.Stop();
                    return false;
                }
            };
            if (_debug && _lastTransactionResult.error() != null)
                LogTxt(_lastTransactionResult.error().description());

            return _lastTransactionResult.error() == null;
        }
        
        /// <summary>
        /// Stores every reply, including ones that carry an error, and leaves judging it to
        /// isLastTransactionSuccessful.
        /// </summary>
        public void OnLastTransactionStatusResult(LastTransactionResult result)
        {
            _lastTransactionResult = result;
        }

        /// <summary>
        /// Service errors change neither the connection state nor a pending wait.
        /// </summary>
        public void OnServiceError() { }

        /// <summary>
        /// Looked up on each call from the current identifier, so it reflects connects and
        /// disconnects that happened in between.
        /// </summary>
        private Terminal getSelectedTerminal()
        {
            return _service.getTerminal(connected_terminal_id);
        }

        /// <summary>
        /// Allocates the console before every write so that the first log line can appear.
        /// </summary>
        private void LogTxt(String text)
        {
            AllocConsole();
            Console.WriteLine(text);
        }

        /// <summary>
        /// Maps exact event names to French labels, for example "CardInserted" to "Carte insérée".
        /// "SlaveCard", "KeyPressed" and any string that matches no case are returned unchanged.
        /// </summary>
        private String TranslatedTerminalEvent(String terminal_event)
        {
            switch (terminal_event)
            {
                case "TerminalIdle":
                    return "Terminal inactif";
                case "TerminalMaintenance":
                    return "Terminal en maintenance";
                case "TerminalOutOfOrder":
                    return "Terminal hors service";
                case "TerminalBusy":
                    return "Terminal occupé";
                case "CardReaderIdle":
                    return "Lecteur de carte inactif";
                case "CardReaderOutOfOrder":
                    return "Lecteur de carte hors service";
                case "PINEntry":
                    return "Lecture du code PIN";
                case "AdditionalDataEntry":
                    return "Saisie de données supplémentaires";
                case "InsertCard":
                    return "Inserez la carte";
                case "SwipeCard":
                    return "Lecture de carte magnétique";
                case "RemoveCard":
                    return "Retirez la carte";
                case "AwaitingNextCard":
                    return "Attente de la prochaine carte";
                case "SlaveCard":
                    return "SlaveCard";
                case "CardInserted":
                    return "Carte insérée";
                case "CardRemoved":
                    return "Carte retirée";
                case "BadReading":
                    return "Erreur lors de la lecture de la carte";
                case "AmountConfirmation":
                    return "Confirmation du montant";
                case "ConfigurationChanged":
                    return "Changement de configuration";
                case "TransactionStarted":
                    return "Début de la transaction";
                case "CurrencySelection":
                    return "Sélection de la devise";
                case "KeyPressed":
                    return "KeyPressed";
                default:
                    return terminal_event;
            }
        }

    }

   

}
