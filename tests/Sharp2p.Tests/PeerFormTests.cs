/*
 * UI tests drive peerForm windows on localhost. They click buttons by control name and poll the
 * form's log text box for expected lines. Each test uses its own port pairs because listeners keep
 * running after a test ends.
 */
#region

using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using testApp;
using Xunit;

#endregion

namespace Sharp2p.Tests
{
    public class PeerFormTests
    {
        /// <summary>
        /// The form listens on port1 and port1 + 1, so 9110 takes 9110 and 9111, and the second
        /// form starts at 9112.
        /// </summary>
        private static peerForm Start(int port1)
        {
            var form = new peerForm(port1, port1 + 1);
            form.Show();
            return form;
        }

        private static void Click(peerForm form, string button)
        {
            ((Button) form.Controls[button]).PerformClick();
        }

        private static void WaitFor(peerForm form, string line)
        {
            var log = form.Controls["textBoxLog"];
            // Polls for up to 500 × 20 ms, about 10 seconds. DoEvents lets the form process
            // pending updates between checks. The assert then fails with the log text when the
            // line never showed up.
            for (var i = 0; i < 500 && !log.Text.Contains(line); i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.Contains(line, log.Text);
        }

        [Fact]
        public void StartListensOnBothPorts()
        {
            var form = Start(9100);
            Assert.Equal("peer", form.Text);
            new TcpClient("localhost", 9100).Close();
            new TcpClient("localhost", 9101).Close();
        }

        [Fact]
        public void ConnectToLogsOnBothSides()
        {
            var first = Start(9110);
            var second = Start(9112);
            Click(second, "button2");
            WaitFor(first, "a new connection request was received from");
            WaitFor(second, "my connection request was accepted by");
        }

        [Fact]
        public void ConnectionOverMaxConnectionsIsRejectedWithReason()
        {
            var first = Start(9120);
            var second = Start(9122);
            // The eleventh Connect finds the first form already holding 10 links. The expected
            // text ties this test to a limit of 10 in peerForm.
            for (var i = 0; i < 11; i++)
            {
                Click(second, "button2");
            }
            WaitFor(second, "because it already holds 10 connections");
        }

        [Fact]
        public void QueryIsAnsweredByLinkedPeer()
        {
            var first = Start(9130);
            var second = Start(9132);
            Click(second, "button2");
            WaitFor(second, "my connection request was accepted by");
            Click(second, "button4");
            WaitFor(first, "received a Query Message");
            WaitFor(second, "received a QueryResponse Message");
        }

        [Fact]
        public void BootstrapListLinksToRegisteredPeer()
        {
            // Runs the bootstrap server's Main, found by reflection on its assembly's entry point,
            // on a background thread.
            var server = typeof(BootstrapServer.Program).Assembly.EntryPoint;
            new Thread(() => server.Invoke(null, null)) {IsBackground = true}.Start();
            var first = Start(9140);
            var second = Start(9142);
            // Retries registration, every 50 ms for up to 100 tries, while the server's listener
            // isn't up yet and connecting throws SocketException.
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    Click(first, "button1");
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }
            Click(second, "button1");
            // The server replies with the whole list in registration order, so the second form
            // sees the first guid and then its own.
            Assert.Equal(new[] {first.peer.guid, second.peer.guid},
                second.peer.peers.peers.ConvertAll(entry => entry.guid));
            Click(second, "button5");
            WaitFor(first, "a new connection request was received from");
        }
    }
}
