// Stand-in for the ActiveX control of the four-line telephone recording box, which needs the
// device and COM. Its port is a text file whose name is the port setting (JD_PORT, else COM1).
// Each line appended to it after Open() is one message from the box:
//   KEY <line> <R|T|H>               ring, answer or dial, hang-up: OnKeyPress
//   READ <line> <number> <wave file>  caller or dialled (line D) number: OnRead, timed now
//   CLOSE                             OnClose, and the port is closed
// The recording itself is not made here: whoever drives the port puts the wave file in place.
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace AxJDCompPort
{
    public delegate void IJDComponentEvents_OnKeyPressEventHandler(object sender, IJDComponentEvents_OnKeyPressEvent e);
    public delegate void IJDComponentEvents_OnReadEventHandler(object sender, IJDComponentEvents_OnReadEvent e);

    public class IJDComponentEvents_OnKeyPressEvent
    {
        public string devid;
        public string key;

        public IJDComponentEvents_OnKeyPressEvent(string devid, string key)
        {
            this.devid = devid;
            this.key = key;
        }
    }

    public class IJDComponentEvents_OnReadEvent
    {
        public string devid;
        public string s;
        public double t;
        public string waveFile;

        public IJDComponentEvents_OnReadEvent(string devid, string s, double t, string waveFile)
        {
            this.devid = devid;
            this.s = s;
            this.t = t;
            this.waveFile = waveFile;
        }
    }

    public class AxJDComponent : Control, ISupportInitialize
    {
        private string port = Environment.GetEnvironmentVariable("JD_PORT") ?? "COM1";
        private readonly Timer timer = new Timer { Interval = 100 };
        private int position;

        public event EventHandler OnOpen;
        public event EventHandler OnClose;
        public new event IJDComponentEvents_OnKeyPressEventHandler OnKeyPress;
        public event IJDComponentEvents_OnReadEventHandler OnRead;

        public AxJDComponent()
        {
            timer.Tick += ReadPort;
        }

        public AxHost.State OcxState { get; set; }

        public void BeginInit() { }

        public void EndInit() { }

        public void SetupPorts()
        {
            using (Form dialog = new Form { Text = "Port", ClientSize = new System.Drawing.Size(240, 48) })
            {
                TextBox name = new TextBox { Text = port, Dock = DockStyle.Top };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                dialog.Controls.Add(name);
                dialog.Controls.Add(ok);
                dialog.AcceptButton = ok;
                if (dialog.ShowDialog() == DialogResult.OK)
                    port = name.Text;
            }
        }

        public void Open()
        {
            position = File.Exists(port) ? (int)new FileInfo(port).Length : 0;
            timer.Start();
            OnOpen?.Invoke(this, EventArgs.Empty);
        }

        public void SetSate()
        {
            MessageBox.Show(port + (timer.Enabled ? " open" : " closed"));
        }

        private void ReadPort(object sender, EventArgs e)
        {
            byte[] data = File.Exists(port) ? File.ReadAllBytes(port) : new byte[0];
            int end = Array.LastIndexOf(data, (byte)'\n') + 1;
            if (end <= position)
                return;
            string text = Encoding.UTF8.GetString(data, position, end - position);
            position = end;
            foreach (string line in text.Split('\n'))
            {
                string[] part = line.Trim().Split(' ');
                if (!timer.Enabled)
                    return;
                switch (part[0])
                {
                    case "KEY":
                        OnKeyPress?.Invoke(this, new IJDComponentEvents_OnKeyPressEvent(part[1], part[2]));
                        break;
                    case "READ":
                        OnRead?.Invoke(this, new IJDComponentEvents_OnReadEvent(part[1], part[2], DateTime.Now.ToOADate(), part.Length > 3 ? part[3] : ""));
                        break;
                    case "CLOSE":
                        timer.Stop();
                        OnClose?.Invoke(this, EventArgs.Empty);
                        break;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
