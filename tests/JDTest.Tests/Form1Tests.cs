/*
 * Runs Form1 end to end. The constructor points WINDIR and JD_PORT at a fresh temporary folder.
 * Start then builds the form, creates its database from db1.sql and shows it, and each test feeds
 * lines into the port file that the device control polls. There is no Application.Run, so Send and
 * Answer pump messages themselves: Send waits for the log box to fill, and Answer catches a modal
 * dialog from inside its own loop. Rows reads the Tele table back through SQLite so a test can
 * check what the form stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Mono.Data.Sqlite;
using Xunit;
using JDStatus = JDTest.Form1.JDStatus;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JDTest.Tests
{
    /// <summary>
    /// Each test runs Form1 as Program does, in a folder of its own that is the Windows directory,
    /// the recording folder and the database's place, and drives the box's stand-in through its port file.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// A GUID makes the folder unique for each test. WINDIR and JD_PORT are process-wide, so
        /// the assembly attribute above turns off parallel runs.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "jdtest-" + Guid.NewGuid().ToString("N"));
        private string port;
        private Form1 form;

        public Form1Tests()
        {
            Directory.CreateDirectory(dir);
            port = Path.Combine(dir, "port");
            // Relative ini names resolve under WINDIR, so the ini tests expect their files in this
            // folder.
            Environment.SetEnvironmentVariable("WINDIR", dir);
            // The device control reads JD_PORT in its field initializer, so this must be set
            // before Start builds the form.
            Environment.SetEnvironmentVariable("JD_PORT", port);
        }

        public void Dispose()
        {
            form?.Dispose();
            // The recursive delete removes the port file, the database, any wave files and any ini
            // files together.
            Directory.Delete(dir, true);
        }

        private void Start()
        {
            form = new Form1();
            // Both paths are overwritten after construction, before the form is shown.
            form.dbFileName = Path.Combine(dir, "db1.mdb");
            form.wavPath = dir + "\\";
            // SQLite creates the file when it is opened here. The form's own connection is opened
            // with FailIfMissing, so the file and its tables must exist before the port is opened.
            using (SqliteConnection db = new SqliteConnection("Data Source=" + form.dbFileName))
            {
                db.Open();
                new SqliteCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "db1.sql")), db).ExecuteNonQuery();
            }
            // Show is used instead of Application.Run, so the test thread keeps control.
            form.Show();
        }

        /// <summary>
        /// This looks up a control by its Name among the form's direct children and returns null if
        /// there is none.
        /// </summary>
        private Control Find(string name) => form.Controls[name];

        private void Opened()
        {
            Start();
            ((Button)Find("button2")).PerformClick();
        }

        /// <summary>Appends one message to the port and returns what the log shows for it.</summary>
        private string Send(string message)
        {
            // Clearing the log first means the wait below sees only what this message adds.
            Find("textBox1").Text = "";
            // The control reads only up to the last newline, so a line without one would never be
            // seen.
            File.AppendAllText(port, message + "\n");
            // The control's timer ticks every 100 ms. The loop stops at the first text shown, so a
            // message that logs two lines must write both in one tick. Text is returned empty
            // after 5 s.
            for (DateTime end = DateTime.Now.AddSeconds(5); Find("textBox1").Text == "" && DateTime.Now < end;)
                Application.DoEvents();
            return Find("textBox1").Text;
        }

        /// <summary>Clicks a button and hands the dialog that it opens to answer.</summary>
        private void Answer(string button, Action<Form> answer)
        {
            Form dialog = null;
            // The click blocks inside the dialog's modal loop, and this timer still ticks there.
            // If no dialog opens, the click returns and the timer is disposed before it ticks,
            // leaving dialog null.
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    // Any open form other than the main one is taken as the dialog.
                    dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                    if (dialog == null)
                        return;
                    // The timer stops before answering, so later ticks cannot hand the same dialog
                    // on twice.
                    timer.Stop();
                    answer(dialog);
                };
                timer.Start();
                ((Button)Find(button)).PerformClick();
            }
            Assert.NotNull(dialog);
        }

        private List<object[]> Rows()
        {
            using (SqliteConnection db = new SqliteConnection("Data Source=" + form.dbFileName))
            {
                db.Open();
                List<object[]> rows = new List<object[]>();
                // The column order sets the indexes the tests use: 0 is id, 3 is t, and Skip(4)
                // gives k and wav.
                SqliteDataReader reader = new SqliteCommand("select id, devid, s, t, k, wav from Tele", db).ExecuteReader();
                while (reader.Read())
                {
                    object[] row = new object[6];
                    // Null columns come back as DBNull.Value.
                    reader.GetValues(row);
                    rows.Add(row);
                }
                return rows;
            }
        }

        [Fact]
        public void TheWindowHoldsItsButtonsLogAndDevice()
        {
            Start();
            Assert.Equal(new[] { "端口设置", "打开端口", "设置状态" }, new[] { "button1", "button2", "button3" }.Select(b => Find(b).Text));
            Assert.IsType<TextBox>(Find("textBox1"));
            Assert.IsType<AxJDCompPort.AxJDComponent>(Find("axJDComponent1"));
        }

        [Fact]
        public void OpenShowsJDOpenAndResetsEveryLine()
        {
            Opened();
            // This first message shows the port is open. The log line is devid, two spaces, then
            // the key.
            Assert.Equal("1  R\r\n", Send("KEY 1 R"));
            ((Button)Find("button2")).PerformClick();
            Assert.Equal("JD Open\r\n", Find("textBox1").Text);
            // A second open must clear every slot back to idle.
            Assert.All(form.aPK, pk => Assert.True(pk.devid == "" && pk.id == "" && pk.status == JDStatus.Idel));
        }

        [Fact]
        public void PortSettingsMoveThePort()
        {
            Start();
            string old = port;
            Answer("button1", dialog =>
            {
                TextBox name = dialog.Controls.OfType<TextBox>().Single();
                Assert.Equal(old, name.Text);
                // The port is reassigned, so Send writes to the new file.
                name.Text = port = old + "2";
                dialog.DialogResult = DialogResult.OK;
            });
            ((Button)Find("button2")).PerformClick();
            File.AppendAllText(old, "KEY 1 R\n");
            // The line on the old file is not picked up before the next tick, so an exact "2  R"
            // shows that only the new file is read.
            Assert.Equal("2  R\r\n", Send("KEY 2 R"));
        }

        [Fact]
        public void SetStateShowsTheDevicesState()
        {
            Opened();
            // This passes only if a message box opens, and OK closes it.
            Answer("button3", dialog => dialog.DialogResult = DialogResult.OK);
        }

        [Fact]
        public void RingThenAnswerIsTalkAndAnyOtherAnswerIsDial()
        {
            Opened();
            Send("KEY 1 R");
            Send("KEY 1 T");
            Assert.Equal(JDStatus.Talk, form.aPK[0].status);
            Send("KEY 2 R");
            form.aPK[1].t = DateTime.Now.AddSeconds(-4);
            Send("KEY 2 T");
            Assert.Equal(JDStatus.Dial, form.aPK[1].status);
            Send("KEY 3 T");
            Assert.Equal(JDStatus.Dial, form.aPK[2].status);
        }

        [Fact]
        public void CloseShowsJDClose()
        {
            Opened();
            Assert.Equal("JD Close\r\n", Send("CLOSE"));
        }

        [Fact]
        public void LinesKeepTheirSlotsAndAFifthSharesSlotZero()
        {
            Opened();
            foreach (string line in new[] { "1", "2", "3", "4" })
                Send("KEY " + line + " R");
            Send("KEY 2 H");
            Send("KEY 5 T");
            Assert.Equal(new[] { "1", "2", "3", "4" }, form.aPK.Select(pk => pk.devid));
            Assert.Equal(new[] { JDStatus.Talk, JDStatus.Idel, JDStatus.Ring, JDStatus.Ring }, form.aPK.Select(pk => pk.status).ToArray());
        }

        [Fact]
        public void ACallerNumberAddsARow()
        {
            Opened();
            // One second of slack sits below the lower bound for the stored time.
            DateTime before = DateTime.Now.AddSeconds(-1);
            string log = Send("READ 1 13800138000 a.wav");
            object[] row = Rows().Single();
            Assert.Matches("^[0-9]{15}$", (string)row[0]);
            Assert.Equal(new object[] { "1", "13800138000" }, row.Skip(1).Take(2));
            Assert.InRange((DateTime)row[3], before, DateTime.Now);
            // The time is formatted with hh, the 12-hour clock.
            Assert.Equal("1  13800138000  " + ((DateTime)row[3]).ToString("MM-dd hh:mm:ss") + "\r\n", log);
            Assert.Equal(row[0], form.aPK[0].id);
        }

        [Fact]
        public void AnAnsweredCallIsUpdatedAtAnswerAndAtHangUpWithItsRecording()
        {
            Opened();
            Send("KEY 1 R");
            Send("READ 1 13800138000 a.wav");
            Assert.Equal("1  T\r\n1  接听来电\r\n", Send("KEY 1 T"));
            // Answering sets k to 2, and wav stays null until hang-up.
            Assert.Equal(new object[] { 2L, DBNull.Value }, Rows().Single().Skip(4));
            // Only the file's existence matters, so the contents are a stub.
            File.WriteAllText(Path.Combine(dir, "a.wav"), "RIFF");
            Assert.Equal("1  H\r\n录音：a.wav\r\n", Send("KEY 1 H"));
            Assert.Equal(new object[] { 2L, "a.wav" }, Rows().Single().Skip(4));
        }

        [Fact]
        public void AHangUpWithoutItsRecordingLeavesTheRowAndIdlesTheLine()
        {
            Opened();
            Send("KEY 1 R");
            Send("READ 1 13800138000 a.wav");
            Assert.Equal("1  H\r\n", Send("KEY 1 H"));
            // The call was never answered, so k and wav stay null.
            Assert.Equal(new object[] { DBNull.Value, DBNull.Value }, Rows().Single().Skip(4));
            Assert.True(form.aPK[0].status == JDStatus.Idel && form.aPK[0].id == "" && form.aPK[0].wavfile == "");
        }

        [Fact]
        public void ADialledNumberIsStoredAsDAndUpdatedByItsId()
        {
            Opened();
            Send("KEY 1 R");
            Send("KEY 2 T");
            // A dialled number arrives on devid "D" and must not attach to ringing slot 0.
            Send("READ D 5551234 d.wav");
            Assert.Equal("", form.aPK[0].id);
            File.WriteAllText(Path.Combine(dir, "d.wav"), "RIFF");
            Send("KEY 2 H");
            Assert.Equal(new object[] { "D", "5551234", 3L, "d.wav" }, Rows().Single().Where((value, i) => i != 0 && i != 3));
        }

        [Fact]
        public void TheIniFileCanMoveTheRecordingFolder()
        {
            // Section and key match regardless of case and surrounding spaces, and the same key
            // under another section is ignored.
            File.WriteAllText(Path.Combine(dir, "JD2000ocx.ini"), "[other]\r\nWavFilePath=/wrong/\r\n[system]\r\n wavfilepath = /rec/ \r\n");
            using (Form1 moved = new Form1())
                Assert.Equal("/rec/", moved.wavPath);
            File.WriteAllText(Path.Combine(dir, "JD2000ocx.ini"), "[System]\r\n");
            // With no key, wavPath falls back to Rec under the startup path. The form is assigned
            // so that Dispose frees it.
            Assert.Equal(Application.StartupPath + "\\Rec\\", (form = new Form1()).wavPath);
        }

        [Fact]
        public void AWrittenValueIsReadBack()
        {
            Form1.IniFile ini = new Form1.IniFile("new.ini");
            // A relative name resolves under WINDIR with a backslash.
            Assert.Equal(dir + "\\new.ini", ini.Path);
            ini.IniWriteValue("System", "WavFilePath", "/a/");
            ini.IniWriteValue("Other", "Key", "1");
            ini.IniWriteValue("system", "Mode", "2");
            ini.IniWriteValue("System", "wavfilepath", "/b/");
            // A key written with different casing replaces the old value, and a missing key yields
            // its default.
            Assert.Equal(new[] { "/b/", "2", "1", "none" }, new[] { ini.IniReadValue("System", "WavFilePath", ""),
                ini.IniReadValue("System", "Mode", ""), ini.IniReadValue("Other", "Key", ""), ini.IniReadValue("Other", "Mode", "none") });
            ini.IniWriteValue("System", "Long", new string('x', 300));
            // A 300-character value reads back cut to 254 characters.
            Assert.Equal(254, ini.IniReadValue("System", "Long", "").Length);
        }

        [Fact]
        public void AnAbsolutePathIsKept()
        {
            // Drive-letter and UNC paths are kept unchanged.
            Assert.Equal(@"C:\jd\JD2000ocx.ini", new Form1.IniFile(@"C:\jd\JD2000ocx.ini").Path);
            Assert.Equal(@"\\box\jd\JD2000ocx.ini", new Form1.IniFile(@"\\box\jd\JD2000ocx.ini").Path);
        }
    }
}
