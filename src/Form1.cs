/*
 * Hosts an ActiveX control and turns its events into rows in an Access database through the Jet
 * OLE DB provider. OnOpen resets a table of four TPressKey slots. OnRead picks a slot, inserts a
 * Tele row and keeps that row's id and wave file name on the slot. OnKeyPress moves the slot
 * through Ring, Talk, Dial and Idel and then updates the same row's k and wav columns. The slots
 * are only created in InitAPK, so lookups depend on the open event having run first.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Data.OleDb;

namespace JDTest
{
	/// <summary>
	/// Form1 的摘要说明。
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
        /// <summary>
        /// Sets the size of aPK and the bound of every slot loop, so a fifth distinct device finds
        /// no free slot.
        /// </summary>
        private const byte DEVCOUNT = 4;
        /// <summary>
        /// The byte value of the status is written into the k column by updateRecord; for example,
        /// Talk writes 2.
        /// </summary>
        public enum JDStatus : byte { Idel=0, Ring=1 , Talk=2, Dial=3 };

		private AxJDCompPort.AxJDComponent axJDComponent1;
        private Button button2;
        private TextBox textBox1;
        private Button button1;
        private Button button3;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// One slot per device; each element stays null until InitAPK fills it.
        /// </summary>
        public TPressKey[] aPK = new TPressKey[DEVCOUNT];
        public string dbFileName;
        public string wavPath;

		public Form1()
		{
			InitializeComponent();

            // connectionString reads dbFileName, and wavPath is the prefix for every
            // recording-file existence check.
            dbFileName = Application.StartupPath + "\\db1.mdb";
            wavPath = Application.StartupPath + "\\Rec\\";

            // A relative name resolves into the Windows directory, and wavPath is only replaced
            // when that file exists; a missing key returns the default passed in.
            IniFile iniFile = new IniFile("JD2000ocx.ini");
            if (iniFile.IniExistFile())
                wavPath = iniFile.IniReadValue("System", "WavFilePath", wavPath);
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.axJDComponent1 = new AxJDCompPort.AxJDComponent();
            this.button2 = new System.Windows.Forms.Button();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.axJDComponent1)).BeginInit();
            this.SuspendLayout();
            // 
            // axJDComponent1
            // 
            this.axJDComponent1.Enabled = true;
            this.axJDComponent1.Location = new System.Drawing.Point(12, 11);
            this.axJDComponent1.Name = "axJDComponent1";
            this.axJDComponent1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axJDComponent1.OcxState")));
            this.axJDComponent1.Size = new System.Drawing.Size(32, 32);
            this.axJDComponent1.TabIndex = 0;
            this.axJDComponent1.OnKeyPress += new AxJDCompPort.IJDComponentEvents_OnKeyPressEventHandler(this.axJDComponent1_OnKeyPress);
            this.axJDComponent1.OnOpen += new System.EventHandler(this.axJDComponent1_OnOpen);
            this.axJDComponent1.OnRead += new AxJDCompPort.IJDComponentEvents_OnReadEventHandler(this.axJDComponent1_OnRead);
            this.axJDComponent1.OnClose += new System.EventHandler(this.axJDComponent1_OnClose);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(154, 20);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(75, 23);
            this.button2.TabIndex = 4;
            this.button2.Text = "打开端口";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(12, 63);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBox1.Size = new System.Drawing.Size(355, 269);
            this.textBox1.TabIndex = 5;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(73, 20);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 6;
            this.button1.Text = "端口设置";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(235, 20);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(75, 23);
            this.button3.TabIndex = 7;
            this.button3.Text = "设置状态";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(379, 344);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.axJDComponent1);
            this.Name = "Form1";
            this.Text = "Form1";
            ((System.ComponentModel.ISupportInitialize)(this.axJDComponent1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
		}
		#endregion

        public class IniFile
        {
            public string Path; //INI文件名   
            [DllImport("kernel32")]
            private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
            [DllImport("kernel32")]
            private static extern int GetPrivateProfileString(string section,string key,string def,StringBuilder retVal,int size,string filePath);
            [DllImport("kernel32")]
            private static extern void GetWindowsDirectory(StringBuilder WinDir, int count);
            public IniFile(string inipath)
            {
                // The name must have at least two characters, or Substring throws; "C:\x.ini" and
                // "\\host\x.ini" are used as given, while "JD2000ocx.ini" becomes the Windows
                // directory plus "\JD2000ocx.ini".
                if ((inipath.Substring(1, 1) == ":") || inipath.StartsWith("\\\\"))
                    Path = inipath;
                else
                    Path = getWindowsDir() + "\\" + inipath; 
            }

            //获得Windows系统目录   
            public string getWindowsDir()
            {
                // The returned directory carries no trailing backslash, which is why the
                // constructor inserts one.
                StringBuilder buffer = new StringBuilder(255);
                GetWindowsDirectory(buffer, 255);
                return buffer.ToString();
            }   
 
            /// <summary>   
            /// 写入INI文件   
            /// </summary>   
            /// <param name="Section">项目名称(如 [TypeName] )</param>   
            /// <param name="Key">键</param>   
            /// <param name="Value">值</param>   
            public void IniWriteValue(string Section, string Key, string Value)
            {
                WritePrivateProfileString(Section, Key, Value, this . Path);
            }
      
            /// <summary>   
            /// 读出INI文件 
            /// </summary>   
            /// <param name="Section">项目名称(如 [TypeName] )</param>   
            /// <param name="Key">键</param>   
            /// <param name="Default">（缺省值）当该字段为空时返回本参数值</param>    
            public string IniReadValue(string Section, string Key,string Default)
            {
                // The API copies at most 254 characters plus the terminator, so longer values come
                // back cut short.
                StringBuilder temp = new StringBuilder(255);
                GetPrivateProfileString(Section, Key, Default, temp, 255, this . Path);
                return temp.ToString();

            }

            /// <summary>
            /// 判断文件是否存在
            /// </summary>
            /// <returns>布尔值</returns>
            public bool IniExistFile()
            {
                return File.Exists(this.Path);
            }
        }

        public class TPressKey
        {
            public string id;
            public string devid;
            public string wavfile;
            public DateTime t;
            public JDStatus status;

            /// <summary>
            /// An empty devid marks the slot as free for FindPKey to claim.
            /// </summary>
            public void initPressKey()
            {
                id = "";
                devid = "";
                wavfile = "";
                t = DateTime.Now;
                status = JDStatus.Idel;
            }

            /// <summary>
            /// Returns the milliseconds since t, which setStatus resets; Ring at 10:00:00.000 and a
            /// call at 10:00:02.500 gives 2500.
            /// </summary>
            public int keyInterval()
            {
                return (int)((DateTime . Now . Ticks - t . Ticks)/TimeSpan.TicksPerMillisecond);
            }

            /// <summary>
            /// Setting the time with the status makes keyInterval measure how long the slot has
            /// been in this status.
            /// </summary>
            public void setStatus( JDStatus status )
            {
                this.status = status;
                t = DateTime.Now;
            }
        }

        public void InitAPK()
        {
            // Existing slot objects are reused and reset, and only missing ones are created.
            for (byte i = 0; i < DEVCOUNT; i++)
            {
                if (aPK[i] == null)
                    aPK[i] = new TPressKey();
                aPK[i].initPressKey();
            }
        }

        /// <summary>
        /// Returns the slot already bound to devid, or else claims the first free slot, or else
        /// falls back to aPK[0]; with four devices bound, a fifth shares slot 0.
        /// </summary>
        public TPressKey FindPKey(string devid)
        {
            byte i;
            for (i = 0; i < DEVCOUNT; i++)
            {
                if (aPK[i].devid == devid)
                    return aPK[i];
            }

            for (i = 0; i < DEVCOUNT; i++)
            {
                if (aPK[i].devid == "")
                {
                    aPK[i].devid = devid;
                    aPK[i].t = DateTime.Now;
                    return aPK[i];
                }
            }

            return aPK[0];
        }

        /// <summary>
        /// Returns the first slot in Dial status, or aPK[0] when none is dialing.
        /// </summary>
        public TPressKey FindDialPK()
        {

            for (byte i = 0; i < DEVCOUNT; i++)
            {
                if (aPK[i].status == JDStatus.Dial)
                    return aPK[i];
            }

            return aPK[0];
        }

        private void button1_Click(object sender, EventArgs e)
        {
            axJDComponent1.SetupPorts();
        }

        private void button2_Click(object sender, EventArgs e)
        {
            axJDComponent1.Open();
        }

        /// <summary>
        /// Replaces the log text, then clears every slot's id, devid and wave file.
        /// </summary>
        private void axJDComponent1_OnOpen(object sender, EventArgs e)
        {
            textBox1.Text = "JD Open\r\n";

            InitAPK();
        }

        private void axJDComponent1_OnClose(object sender, EventArgs e)
        {
            textBox1.Text += "JD Close\r\n";
        }

        private string connectionString()
        {
            // Each insert or update opens its own connection from this string and closes it in a
            // finally block.
            return "Provider=Microsoft.Jet.OLEDB.4.0; User ID=Admin; Password=; Data Source=" + dbFileName;
        }

        /// <summary>
        /// The row id is the current time as yyMMddHHmmssfff, 15 digits (14:05:09.123 ends in
        /// 140509123), not the event time t, so two inserts in the same millisecond get equal ids.
        /// </summary>
        private string appendRecord( string devid, string s, DateTime t )
        {
            /*
             * 年后两位+月日+时分秒+毫秒（3位数字）
             * 15位数字串
             * */
            string id = DateTime.Now.ToString("yyMMddHHmmssfff");

            OleDbConnection myConn = new OleDbConnection(connectionString());
            myConn.Open();
            try
            {
                // OLE DB binds ? markers by position, so parameters must be added in column order;
                // their names are ignored.
                OleDbCommand myCommand = new OleDbCommand("Insert Into Tele (id, devid, s, t) Values(?, ?, ?, ?)", myConn);
                myCommand.Parameters.AddWithValue("@id", id);
                myCommand.Parameters.AddWithValue("@devid", devid ?? "");
                myCommand.Parameters.AddWithValue("@s", s ?? "");
                myCommand.Parameters.Add("@t", OleDbType.Date).Value = t;
                myCommand.ExecuteNonQuery();
            }
            finally
            {
                myConn.Close();
            }

            return id;
        }

        private void updateRecord( TPressKey pk )
        {
            OleDbConnection myConn = new OleDbConnection(connectionString());
            myConn.Open();
            try
            {
                OleDbCommand myCommand = new OleDbCommand();
                myCommand.Connection = myConn;

                // The status is appended as a number, so Talk gives "Update Tele Set k=2".
                string SQL = "Update Tele Set k=";
                SQL += (byte)pk.status;

                // An empty or missing file name fails this check, so wav is left untouched.
                if (File.Exists(wavPath + pk.wavfile))
                {
                    SQL += ", wav=?";
                    myCommand.Parameters.AddWithValue("@wav", pk.wavfile ?? "");
                }

                // The parameter order follows the marker order: wav if it was added, then id, then
                // devid.
                SQL += " Where id=?";
                myCommand.Parameters.AddWithValue("@id", pk.id ?? "");

                // A Talk update, for example, ends as "Update Tele Set k=2, wav=? Where id=? and
                // devid=?".
                if (pk.status == JDStatus.Talk)
                {
                    SQL += " and devid=?";
                    myCommand.Parameters.AddWithValue("@devid", pk.devid ?? "");
                }

                myCommand.CommandText = SQL;
                myCommand.ExecuteNonQuery();
            }
            finally
            {
                myConn.Close();
            }
        }

        private void axJDComponent1_OnRead(object sender, AxJDCompPort.IJDComponentEvents_OnReadEvent e)
        {
            // The control reports time as an OLE Automation date.
            DateTime t = DateTime.FromOADate(e.t);
            TPressKey pk;
            // The device id "D" goes to whichever slot is currently in Dial status instead of
            // being looked up by id.
            if (e.devid == "D")
                pk = FindDialPK();
            else
                pk = FindPKey(e.devid);
            pk.wavfile = e. waveFile;
            // Keeping the new row id lets a later key press update this same row.
            pk.id = appendRecord(e.devid, e.s, t);
            textBox1.AppendText( e.devid + "  " + e.s + "  " + t.ToString( "MM-dd hh:mm:ss") + "\r\n" );
        }

        private void axJDComponent1_OnKeyPress(object sender, AxJDCompPort.IJDComponentEvents_OnKeyPressEvent e)
        {
            textBox1.AppendText( e.devid + "  " + e.key + "\r\n");

            TPressKey pk = FindPKey(e.devid);
            // Keys other than R, T and H are only logged, although FindPKey may already have
            // claimed a slot for the device.
            switch (e.key)
            {
                case "R":
                    pk.setStatus(JDStatus.Ring); 
                break;
                case "T":
                    // A T within 3000 ms of Ring counts as answering and sets Talk; otherwise it
                    // sets Dial, so a T 4000 ms after R gives Dial.
                    if ( ( pk.status == JDStatus.Ring ) && (pk.keyInterval() < 3000 ) )
                    {
                        pk.setStatus(JDStatus.Talk); 
                        // An update is only possible once OnRead has stored a row id.
                        if (pk.id != "")
                        {
                            textBox1.AppendText(e.devid + "  接听来电\r\n");
                            updateRecord(pk);
                        }
                    }
                    else
                    {
                        pk.setStatus(JDStatus.Dial); 
                    }
                break;
                case "H":

                    // The row is updated only when the recording exists; the slot then clears its
                    // id and file but keeps its devid, so it stays bound to the device.
                    if (File.Exists(wavPath + pk.wavfile))
                    {
                        textBox1.AppendText("录音：" + pk .wavfile + "\r\n");
                        updateRecord(pk);
                    }
                    pk.id = "";
                    pk.wavfile = "";
                    pk.setStatus(JDStatus.Idel); 
                break;
            }
        }

        private void button3_Click(object sender, EventArgs e)
        {
            axJDComponent1 . SetSate();
        }
    }
}
