/*
 * Wraps a Fleck WebSocketServer that listens on a wss URL with the given certificate. It hands
 * each incoming text message, together with its connection, to the OnMessage callback. Socket
 * errors are logged and passed on to OnError.
 */
using Fleck;
using System;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace talnoNor
{
    public class PluginSocketServer
    {
        public WebSocketServer Server;
        public X509Certificate2 Certificate;

        public string Url = "wss://127.0.0.1:11001";
        public Action<string, IWebSocketConnection> OnMessage;
        public Action<Exception> OnError;

        public PluginSocketServer(string url, X509Certificate2 cert)
        {
            // debug log disable
            FleckLog.Level = LogLevel.Error;
            Url = url;
            Certificate = cert;
            // The server starts inside the constructor. OnMessage and OnError can still be
            // assigned afterwards, because each handler reads those fields when an event arrives.
            Start();
        }

        void Start()
        {
            Server = new WebSocketServer(Url, true)
            {
                RestartAfterListenError = true,
                EnabledSslProtocols = SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Default,
                Certificate = Certificate,
            };

            Server.Start((socket) =>
            {
                socket.OnError = (e) =>
                {
                    Logger.Log($"Start socket error: {e.StackTrace}");
                    OnError?.Invoke(e);
                };

                socket.OnMessage = (message) =>
                {
                    OnMessage?.Invoke(message, socket);
                };
            });
        }

        public void Stop()
        {
            Server.Dispose();
        }
    }

}
