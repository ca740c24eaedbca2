/*
 * Multi-client TCP server with 64 client slots. Start spawns a listener thread that repeatedly
 * picks the lowest free slot, accepts a connection into it and starts a dedicated thread; that
 * thread raises OnConnection synchronously for the whole session, then closes the client and
 * raises OnDisconnect with the slot index as id. Stop closes all clients, stops the listener and
 * aborts the listen thread. Progress and errors are reported through OnLog when it has
 * subscribers.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using EZBPi.Classes;

namespace EZBPi
{
    public class TCPServer : DisposableBase
    {
        public delegate void OnByteReceivedHandler(byte data, NetworkStream clientStream, int id);
        public delegate void OnCommandReceivedHandler(string command, NetworkStream clientStream, int id);
        public delegate void OnConnectionHandler(TcpClient tcpClient, NetworkStream clientStream, int id);
        public delegate void OnDisconnectHandler(int id);
        public delegate void OnLogHandler(DateTime time, string logTxt);

        TcpListener _tcpListener;
        Thread _listenThread;
        bool _isRunning = false;

        /// <summary>
        /// A client's index here is the id passed to every event and accepted by CloseClientById,
        /// so ids run from 0 to 63 and are reused once a slot's client disconnects.
        /// </summary>
        private TcpClient[] _tcpClientList = new TcpClient[64];

        internal class clientVariables
        {
            public TcpClient TcpClient;
            public int Id;

            public clientVariables(TcpClient tcpClient, int id)
            {
                TcpClient = tcpClient;
                Id = id;
            }
        }

        int _port = 22;

        public TcpClient[] GetClients => _tcpClientList;
        public event OnByteReceivedHandler OnByteReceived;
        public event OnLogHandler OnLog;
        public event OnCommandReceivedHandler OnCommandReceived;
        public event OnConnectionHandler OnConnection;
        public event OnDisconnectHandler OnDisconnect;
        public string TCPPassword
        {
            get;
            set;
        }

        public bool IsRunning
        {
            get { return _isRunning; }
        }
        public int Port
        {
            get { return _port; }
        }

        public TCPServer()
        {
        }

        public void Start(int port)
        {
            // Restarting a running server first stops it, closing existing clients.
            if (_isRunning)
                Stop();

            _port = port;
            _tcpListener = new TcpListener(IPAddress.Any, _port);
            // The listener is started on the new thread, not here, so bind errors surface only
            // through OnLog.
            _listenThread = new Thread(new ThreadStart(listenForClients));
            _listenThread.Name = "TCP Server for port " + port;
            _listenThread.Start();

            if (OnLog != null)
                OnLog(DateTime.Now, string.Format("TCP Started on port {0}", port));

            _isRunning = true;
        }

        protected override void DisposeOverride()
        {
            Stop();
        }

        public void Stop()
        {
            // Clients are closed first, then the listener; stopping the listener makes a pending
            // AcceptTcpClient fail, and the listen thread is aborted as well.
            DisconnectClients();

            if (_tcpListener != null)
                _tcpListener.Stop();
            _tcpListener = null;

            if (_listenThread != null)
                _listenThread.Abort();
            _listenThread = null;

            _isRunning = false;
            if (OnLog != null)
                OnLog(DateTime.Now, "TCP Stopped");

        }

        public TCPServerClient[] GetConnectedClients()
        {
            var clients = new List<TCPServerClient>();
            for (int i = 0; i < _tcpClientList.Length; i++)
            {
                if (_tcpClientList[i] != null && _tcpClientList[i].Connected)
                {
                    clients.Add(new TCPServerClient(((IPEndPoint)_tcpClientList[i].Client.RemoteEndPoint).Address.ToString(), ((IPEndPoint)_tcpClientList[i].Client.RemoteEndPoint).Port, i));
                }
            }

            return clients.ToArray();
        }

        public void CloseClientById(int id)
        {
            // Only null and connection state are checked; an id outside 0 to 63 throws
            // IndexOutOfRangeException.
            if (_tcpClientList[id] != null && _tcpClientList[id].Connected)
            {
                _tcpClientList[id].Close();
            }
        }

        public void DisconnectClients()
        {
            foreach (var client in _tcpClientList)
            {
                if (client != null && client.Connected)
                {
                    client.Close();
                }
            }
        }

        private void listenForClients()
        {
            try
            {
                _tcpListener.Start();

                while (_listenThread.ThreadState == System.Threading.ThreadState.Running)
                {
                    int i = 0;
                    // Linear scan for the first slot that is null or no longer connected; e.g.
                    // with slots 0 and 1 connected and slot 2 disconnected, the next client lands
                    // in slot 2.
                    for (; i < _tcpClientList.Length; i++)
                    {
                        if (_tcpClientList[i] == null || !_tcpClientList[i].Connected)
                            break;
                    }
                    // With all 64 slots connected the loop re-scans without accepting, so further
                    // connections wait in the listener backlog until a slot frees.
                    if (i == _tcpClientList.Length)
                    {
                        continue;
                    }
                    try
                    {
                        _tcpClientList[i] = _tcpListener.AcceptTcpClient();

                        if (OnLog != null)
                            OnLog(DateTime.Now, string.Format("TCP Connection from: {0}", ((IPEndPoint)_tcpClientList[i].Client.RemoteEndPoint).Address));

                        //create a thread to handle communication with connected client
                        Thread clientThread = new Thread(new ParameterizedThreadStart(handleClientScriptCommand));
                        // The id is the slot index; the new thread owns the client from here on.
                        clientThread.Start(new clientVariables(_tcpClientList[i], i));
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode != SocketError.Interrupted)
                    {
                        // One connection failed (e.g. reset before it was served): drop it and keep listening; a stopped listener ends the loop
                        _tcpClientList[i]?.Client.Close();
                        if (OnLog != null)
                            OnLog(DateTime.Now, string.Format("Error {0}", ex.Message));
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Reached when Stop aborts this thread.
                if (OnLog != null)
                    OnLog(DateTime.Now, "TCP Stopped");
            }
            catch (Exception ex)
            {
                if (OnLog != null)
                    OnLog(DateTime.Now, string.Format("Error {0}", ex.Message));
            }
        }

        private void handleClientScriptCommand(object clientObject)
        {
            clientVariables vars = (clientVariables)clientObject;

            using (TcpClient tcpClient = vars.TcpClient)
            {
                using (NetworkStream clientStream = vars.TcpClient.GetStream())
                {
                    try
                    {
                        // OnConnection needs a subscriber before clients arrive, since it is
                        // invoked without a null check; returning from it ends the session and
                        // closes the client.
                        OnConnection(tcpClient, clientStream, vars.Id);

                        tcpClient.Close();
                    }
                    catch (Exception ex)
                    {
                        if (OnLog != null)
                            OnLog(DateTime.Now, string.Format("TCP Server TTY{0}: {1}", vars.Id, ex.Message));
                    }
                    finally
                    {
                        // Raised on every exit, after a normal return or a logged exception.
                        if (OnDisconnect != null)
                            OnDisconnect(vars.Id);
                    }
                }
            }
        }
    }
}
