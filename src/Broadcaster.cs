/*
 * Advertises this server on the local network: every three seconds a timer tick sends two UDP
 * broadcast datagrams per local IPv4 address, one naming the EZ-B TCP port and one the camera TCP
 * port. Start and Stop create and dispose the timer, and the _isSending and _stopRequested flags
 * coordinate them with the tick running on a pool thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Timers;

namespace EZBPi
{
    public class Broadcaster
    {
        private int _portCamera;
        private int _portEZB;
        private IPAddress _broadcastAddress;
        /// <summary>
        /// Lets an overlapping tick return at once instead of sending a second batch.
        /// </summary>
        private bool _isSending;
        /// <summary>
        /// Checked between addresses so a tick already running when Stop is called ends early.
        /// </summary>
        private bool _stopRequested;
        private Timer _timer;

        public bool IsRunning => _timer != null;

        public Broadcaster(int portEZB, int portCamera, IPAddress broadcastAddress)
        {
            _broadcastAddress = broadcastAddress;
            _portCamera = portCamera;
            _portEZB = portEZB;
        }

        public void Start()
        {
            if (_timer != null)
                throw new Exception("Already running");

            _stopRequested = false;
            _timer = new Timer();
            _timer.Interval = 3000;
            _timer.Elapsed += _timer_Elapsed;
            _timer.Start();
        }

        public void Stop()
        {
            if (_timer is null)
                return;

            _stopRequested = true;
            _timer.Stop();
            _timer.Dispose();
            _timer = null;
        }

        private string[] GetIPAddressesLocal()
        {
            var addrs = new System.Collections.Generic.List<string>();
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    addrs.Add(ip.ToString());
                }
            }

            return addrs.ToArray();
        }

        private void doSendUDP(string str)
        {
            // Fixed UDP port 4242; a new UdpClient is used for each ASCII datagram.
            var ip = new IPEndPoint(_broadcastAddress, 4242);
            using (UdpClient client = new UdpClient())
            {
                var data = ASCIIEncoding.ASCII.GetBytes(str);
                client.Send(data, data.Length, ip);
                client.Close();
            }
        }

        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_isSending)
                return;

            _isSending = true;
            try
            {
                if (_stopRequested)
                    return;

                foreach (var address in GetIPAddressesLocal())
                {
                    if (_stopRequested)
                        return;

                    // Fields are joined by '||': kind, display name, local address, TCP port.
                    doSendUDP($"EZ-B||EZBPi Server||{address}||{_portEZB}");
                    doSendUDP($"Camera||Pi Camera||{address}||{_portCamera}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Broadcast error. The broadcast service has stopped. Here is why: {ex}");
            }
            finally
            {
                // Cleared on every exit, including early returns and errors, so later ticks are
                // never blocked.
                _isSending = false;
            }
        }
    }

}
