// Stand-in for the C-TEP .NET library and the payment terminal behind it: the service, its listeners
// and a terminal simulated in this process, which connects and answers with no serial or TCP wire.
using System;
using System.IO;
using System.Threading;

namespace CTEPDotNetLib
{
    public interface IServiceListener
    {
        void OnServiceStart();
        void OnServiceStop();
        void OnTerminalConnect(Terminal terminal);
        void OnTerminalDisconnect(Terminal terminal);
    }

    public interface IServiceNotificationsListener
    {
        void OnTerminalEvent(TerminalEvent terminalEvent);
    }

    public class TerminalEvent
    {
        private readonly string _terminalIdentifier;
        private readonly string _eventsString;

        public TerminalEvent(string terminalIdentifier, string eventsString)
        {
            _terminalIdentifier = terminalIdentifier;
            _eventsString = eventsString;
        }

        public string terminalIdentifier() { return _terminalIdentifier; }

        public string eventsString() { return _eventsString; }
    }

    public class Service
    {
        private readonly string _port;
        private readonly IServiceListener _listener;
        internal readonly IServiceNotificationsListener _notificationsListener;
        internal int _baudRate, _heartBeatInterval, _cardRecognitionTimeout, _cardInfoTrailingRequestTimeout;
        internal string _currencyCode = "";
        private string _certificationLog;
        private Thread _connecting;
        private Terminal _terminal;

        public Service(int port, IServiceListener listener, IServiceNotificationsListener notificationsListener)
            : this(port.ToString(), 0, listener, notificationsListener) { }

        public Service(string port, int baudRate, IServiceListener listener, IServiceNotificationsListener notificationsListener)
        {
            _port = port;
            _baudRate = baudRate;
            _listener = listener;
            _notificationsListener = notificationsListener;
        }

        public void setSerialHeartBeatInterval(int interval) { _heartBeatInterval = interval; }

        public void setCardRecognitionTimeout(int seconds) { _cardRecognitionTimeout = seconds; }

        public void setCardInfoTrailingRequestTimeout(int seconds) { _cardInfoTrailingRequestTimeout = seconds; }

        public void setCurrencyCode(string code) { _currencyCode = code; }

        public void enableCertificationMode(string folder, string file) { _certificationLog = Path.Combine(folder, file); }

        public void startService()
        {
            _listener.OnServiceStart();
            // The simulated terminal on the port connects a moment later, from another thread.
            _connecting = new Thread(() =>
            {
                _terminal = new Terminal(this, _port);
                _listener.OnTerminalConnect(_terminal);
            });
            _connecting.IsBackground = true;
            _connecting.Start();
        }

        public void stopService()
        {
            if (_connecting != null)
                _connecting.Join();
            if (_terminal != null)
            {
                Terminal terminal = _terminal;
                _terminal = null;
                _listener.OnTerminalDisconnect(terminal);
            }
            _listener.OnServiceStop();
        }

        public Terminal getTerminal(string id)
        {
            Terminal terminal = _terminal;
            return terminal != null && terminal.identifier() == id ? terminal : null;
        }

        internal void Log(string line)
        {
            if (_certificationLog != null)
                lock (this)
                    File.AppendAllText(_certificationLog, DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
        }
    }

    public class Terminal
    {
        private readonly string _identifier;
        private bool _notifications;
        internal readonly Service _service;
        internal Transactions.Retail.SaleResult _lastSale;

        internal Terminal(Service service, string identifier)
        {
            _service = service;
            _identifier = identifier;
        }

        public string identifier() { return _identifier; }

        public void enableNotifications(bool enable) { _notifications = enable; }

        internal void Notify(string eventName)
        {
            if (_notifications)
                _service._notificationsListener.OnTerminalEvent(new TerminalEvent(_identifier, eventName));
        }
    }
}
