/*
 * Hosts one peer in a Windows Forms window and logs what it does. The window offers buttons to
 * contact the bootstrap server, connect to a port, send a query, and connect to a listed peer. The
 * constructor stores both ports, builds the controls, fills the port box and then starts the peer.
 * The nested testPeer subclass answers queries and writes to the form's log. AddLog moves calls
 * that come from non-UI threads onto the UI thread.
 */
#region

using System;
using System.ComponentModel;
using System.Windows.Forms;
using Sharp2p.Core;
using Sharp2p.Core.ControlMessage;
using Sharp2p.Core.DataMessage;

#endregion

namespace testApp
{
    public class peerForm : Form
    {
        private Button button1;
        private Button button2;
        private Button button3;
        private Button button4;
        private Button button5;
        private IContainer components;
        private NumericUpDown numericUpDown1;
        private TextBox textBoxLog;
        private int port1;
        private int port2;
        public Peer peer;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            button1 = new Button();
            button2 = new Button();
            numericUpDown1 = new NumericUpDown();
            textBoxLog = new TextBox();
            button3 = new Button();
            button4 = new Button();
            button5 = new Button();
            ((System.ComponentModel.ISupportInitialize) (numericUpDown1)).BeginInit();
            SuspendLayout();
            button1.Location = new System.Drawing.Point(12, 61);
            button1.Name = "button1";
            button1.Size = new System.Drawing.Size(75, 23);
            button1.TabIndex = 0;
            button1.Text = "bootstrap";
            button1.UseVisualStyleBackColor = true;
            button1.Click += new EventHandler(button1_Click);
            button2.Location = new System.Drawing.Point(12, 90);
            button2.Name = "button2";
            button2.Size = new System.Drawing.Size(75, 23);
            button2.TabIndex = 1;
            button2.Text = "connect to";
            button2.UseVisualStyleBackColor = true;
            button2.Click += new EventHandler(button2_Click);
            numericUpDown1.Location = new System.Drawing.Point(93, 94);
            numericUpDown1.Maximum = new decimal(new int[]
            {
                16000,
                0,
                0,
                0
            });
            numericUpDown1.Minimum = new decimal(new int[]
            {
                1,
                0,
                0,
                0
            });
            numericUpDown1.Name = "numericUpDown1";
            numericUpDown1.Size = new System.Drawing.Size(70, 20);
            numericUpDown1.TabIndex = 2;
            numericUpDown1.Value = new decimal(new int[]
            {
                1,
                0,
                0,
                0
            });
            textBoxLog.Location = new System.Drawing.Point(12, 120);
            textBoxLog.Multiline = true;
            textBoxLog.Name = "textBoxLog";
            textBoxLog.ScrollBars = ScrollBars.Both;
            textBoxLog.Size = new System.Drawing.Size(411, 134);
            textBoxLog.TabIndex = 3;
            button3.Location = new System.Drawing.Point(44, 260);
            button3.Name = "button3";
            button3.Size = new System.Drawing.Size(75, 23);
            button3.TabIndex = 4;
            button3.Text = "req msg";
            button3.UseVisualStyleBackColor = true;
            button3.Click += new EventHandler(button3_Click);
            button4.Location = new System.Drawing.Point(126, 260);
            button4.Name = "button4";
            button4.Size = new System.Drawing.Size(75, 23);
            button4.TabIndex = 5;
            button4.Text = "query";
            button4.UseVisualStyleBackColor = true;
            button4.Click += new EventHandler(button4_Click);
            button5.Location = new System.Drawing.Point(245, 90);
            button5.Name = "button5";
            button5.Size = new System.Drawing.Size(178, 23);
            button5.TabIndex = 6;
            button5.Text = "connect bootstrap list";
            button5.UseVisualStyleBackColor = true;
            button5.Click += new EventHandler(button5_Click);
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(435, 298);
            Controls.Add(button5);
            Controls.Add(button4);
            Controls.Add(button3);
            Controls.Add(textBoxLog);
            Controls.Add(numericUpDown1);
            Controls.Add(button2);
            Controls.Add(button1);
            Name = "peerForm";
            Text = "peer";
            ((System.ComponentModel.ISupportInitialize) (numericUpDown1)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        public peerForm(int port1, int port2)
        {
            this.port1 = port1;
            this.port2 = port2;
            InitializeComponent();
            // The box accepts only 1 to 16000, so this throws when port1 is below 3 or above
            // 16002. For example, port1 9002 shows 9000.
            numericUpDown1.Value = port1 - 2;
            // Runs after InitializeComponent because testPeer keeps this form and logs through
            // textBoxLog.
            StartPeer();
        }

        public void StartPeer()
        {
            // Handlers are attached before StartListeners, so they are in place when listening
            // begins.
            peer = new testPeer("localhost", port1, port2, this);
            peer.Connect += peer_Connect;
            peer.ConnectOk += peer_ConnectOk;
            peer.ConnectError += peer_ConnectError;
            peer.StartListeners();
        }

        private void peer_ConnectError(Connection connection, P2PMessage message)
        {
            var msg = message as ConnectError;
            AddLog("my connection request was rejected by " + connection + " because " + msg.ErrorDescription);
        }

        private void peer_ConnectOk(Connection connection, P2PMessage message)
        {
            AddLog("my connection request was accepted by " + connection);
        }

        private void peer_Connect(Connection connection, P2PMessage message)
        {
            AddLog("a new connection request was received from " + connection);
        }

        private void button1_Click(object sender, EventArgs e)
        {
            peer.ConnectToBootstrapServer("localhost", 10000);
        }

        private void button2_Click(object sender, EventArgs e)
        {
            // Value stays an integer from 1 to 16000, so the int cast cannot overflow.
            peer.ConnectToPeer("localhost", (int) numericUpDown1.Value);
        }

        public void AddLog(string mex)
        {
            // Invoke runs AddLog again on the UI thread and blocks the caller until it finishes.
            // That second call then takes the else branch.
            if (textBoxLog.InvokeRequired)
            {
                var addlog = new log(AddLog);
                textBoxLog.Invoke(addlog, new object[] {mex});
            }
            else
            {
                // The CRLF goes before each entry, so every message gets its own line and the
                // first line of the box stays empty.
                textBoxLog.Text += "\r\n" + mex;
                textBoxLog.Refresh();
            }
        }

        private void button3_Click(object sender, EventArgs e)
        {
        }

        private delegate void log(string mex);

        private void button4_Click(object sender, EventArgs e)
        {
            // The query carries this peer's own guid.
            var q = new Query(peer.guid);
            peer.SendQuery(q);
        }

        private void button5_Click(object sender, EventArgs e)
        {
            try
            {
                // Connects to the first listed peer whose guid differs from this peer's own, then
                // stops. If no such peer exists, nothing is sent. The empty catch hides any
                // exception from this loop.
                for (int id = 0; id < peer.peers.peers.Count; id++)
                {
                    if (peer.peers.peers[id].guid != peer.guid)
                    {
                        peer.ConnectToPeer(peer.peers.peers[id]);
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Passes fixed values false, null and 10 to the Peer base constructor, along with the host
        /// and both ports.
        /// </summary>
        public class testPeer : Peer
        {
            private peerForm form;

            public testPeer(string host, int port1, int port2, peerForm form)
                : base(host, port1, port2, false, null, 10)
            {
                this.form = form;
            }

            public override bool CustomServerValidation(
                object sender,
                System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                System.Security.Cryptography.X509Certificates.X509Chain chain,
                System.Net.Security.SslPolicyErrors sslPolicyErrors)
            {
                // Accepts a server certificate only when SSL validation reported no policy errors.
                return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
            }

            public override void OnQuery(Connection connection, P2PMessage message)
            {
                form.AddLog("received a Query Message");
                var query = message as Query;
                // Builds the reply from the incoming query and stamps it with this peer's guid. It
                // is sent back on the connection the query arrived on.
                var response = query.CreateResponse(guid);
                response.PeerGuid = guid;
                connection.SendMessage(response);
            }

            public override void OnQueryResponse(Connection connection, P2PMessage message)
            {
                // Only logs the response; nothing else is done with its contents.
                form.AddLog("received a QueryResponse Message");
            }

            /// <summary>
            /// This handler and the three data callbacks after it are empty, so data requests,
            /// packages, acknowledgements and errors produce no reaction.
            /// </summary>
            public override void OnDataRequest(Connection connection, DataRequest message)
            {
            }

            public override void OnDataPackageReceived(Connection connection, DataPackage message)
            {
            }

            public override void OnDataPackageAckReceived(Connection connection, DataPackageReceived message)
            {
            }

            public override void OnDataPackageError(Connection connection, DataPackageError message)
            {
            }
        }
    }
}
