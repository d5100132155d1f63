// Stand-in for SuperWebSocket, which NuGet does not serve: only the members ObmeTix calls,
// handing the WebSocket work on to WebSocketSharp-netstandard.
using System;
using System.Net;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace SuperWebSocket
{
    public class WebSocketServer
    {
        private ServerConfig config;
        private WebSocketSharp.Server.WebSocketServer server;

        public event SessionHandler<WebSocketSession, string> NewMessageReceived;

        /// <summary>
        /// Here Setup only stores the config and always returns true, and the buffer sizes and
        /// connection limit go unused, whereas SuperWebSocket sets up from them and can return
        /// false.
        /// </summary>
        public bool Setup(ServerConfig config)
        {
            this.config = config;
            return true;
        }

        public bool Start()
        {
            server = new WebSocketSharp.Server.WebSocketServer(IPAddress.Parse(config.Ip), config.Port);
            server.AddWebSocketService<Behavior>("/", behavior => behavior.owner = this);
            try {
                server.Start();
            } catch (Exception) {
                return false;
            }
            return server.IsListening;
        }

        private class Behavior : WebSocketBehavior
        {
            internal WebSocketServer owner;
            private readonly WebSocketSession session;

            public Behavior()
            {
                session = new WebSocketSession(Send);
                // no permessage-deflate: with it, Node.js's WebSocket client read each reply after the first as empty
                IgnoreExtensions = true;
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                if (e.IsText && owner.NewMessageReceived != null) {
                    owner.NewMessageReceived(session, e.Data);
                }
            }
        }
    }

    public class WebSocketSession
    {
        private readonly Action<string> send;

        internal WebSocketSession(Action<string> send)
        {
            this.send = send;
        }

        public void Send(string message)
        {
            send(message);
        }
    }
}
