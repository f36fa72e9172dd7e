/*
 * Stand-in for the Fleck library (not served by NuGet here): only the members that talnoNor calls.
 * The WebSocket protocol and TLS are handed on to the WebSocketSharp-netstandard package.
 */
using System;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }

    public static class FleckLog
    {
        public static LogLevel Level = LogLevel.Info;
    }

    public interface IWebSocketConnection
    {
        Action<string> OnMessage { get; set; }
        Action<Exception> OnError { get; set; }
        Action OnClose { get; set; }
        bool IsAvailable { get; }
        void Send(string message);
    }

    public class WebSocketServer : IDisposable
    {
        private readonly Uri _location;
        private WebSocketSharp.Server.WebSocketServer _server;

        /// <summary>
        /// Never read in this stub, so a listen error is not followed by a restart as in Fleck,
        /// which listens again when this is set.
        /// </summary>
        public bool RestartAfterListenError { get; set; }
        public SslProtocols EnabledSslProtocols { get; set; }
        public X509Certificate2 Certificate { get; set; }

        // Only IPv4 is served, so supportDualStack has no effect.
        public WebSocketServer(string location, bool supportDualStack)
        {
            _location = new Uri(location);
        }

        // Throws when the port is taken.
        public void Start(Action<IWebSocketConnection> config)
        {
            bool secure = _location.Scheme == "wss";
            _server = new WebSocketSharp.Server.WebSocketServer(IPAddress.Parse(_location.Host), _location.Port, secure);
            _server.Log.Level = (WebSocketSharp.LogLevel)Enum.Parse(typeof(WebSocketSharp.LogLevel), FleckLog.Level.ToString());
            if (secure)
            {
                _server.SslConfiguration.ServerCertificate = Certificate;
                _server.SslConfiguration.EnabledSslProtocols = EnabledSslProtocols;
            }
            _server.AddWebSocketService<Session>(_location.AbsolutePath, session => session.Config = config);
            _server.Start();
        }

        public void Dispose()
        {
            _server?.Stop();
        }

        // One object per client; its handlers are read when the events happen, so they may be set late.
        private class Connection : IWebSocketConnection
        {
            private readonly Session _session;

            public Action<string> OnMessage { get; set; }
            public Action<Exception> OnError { get; set; }
            public Action OnClose { get; set; }
            public bool IsAvailable => _session.State == WebSocketState.Open;

            public Connection(Session session)
            {
                _session = session;
            }

            public void Send(string message)
            {
                _session.SendText(message);
            }
        }

        private class Session : WebSocketBehavior
        {
            private readonly Connection _connection;

            public Action<IWebSocketConnection> Config;

            public Session()
            {
                _connection = new Connection(this);
            }

            public void SendText(string message)
            {
                Send(message);
            }

            protected override void OnOpen()
            {
                Config(_connection);
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                _connection.OnMessage?.Invoke(e.Data);
            }

            protected override void OnError(ErrorEventArgs e)
            {
                _connection.OnError?.Invoke(e.Exception);
            }

            protected override void OnClose(CloseEventArgs e)
            {
                _connection.OnClose?.Invoke();
            }
        }
    }
}
