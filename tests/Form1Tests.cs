using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Tornetec;
using Xunit;

// Every test binds port 14675, so all of them stay in this one class, which xunit runs one test at a time.
public class Form1Tests
{
    class TypingForm : Form1
    {
        public void Type(string letters)
        {
            foreach (char letter in letters)
            {
                OnKeyUp(new KeyEventArgs((Keys)letter));
                Pump(50);
            }
        }
    }

    static void Pump(int milliseconds)
    {
        DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
        while (DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    // Sends one announcement once a scan that was just started has bound its socket, and lets the form list it.
    static void Send(string from, params string[] fields)
    {
        Pump(200);
        using (UdpClient device = new UdpClient(new IPEndPoint(IPAddress.Parse(from), 0)))
        {
            byte[] data = Encoding.ASCII.GetBytes(string.Join("\u0002", fields));
            device.Send(data, data.Length, "127.0.0.1", 14675);
        }
        Pump(300);
    }

    // Shows the form as Program does, on a thread of its own, so that its scan starts, and closes it
    // after the test. A closed form's scan timer stays with that thread, which ends with the test.
    static void WithForm(Action<TypingForm> test)
    {
        Exception failure = null;
        Thread thread = new Thread(() =>
        {
            TypingForm form = new TypingForm();
            form.Show();
            Pump(500);
            try { test(form); }
            catch (Exception e) { failure = e; }
            finally { if (!form.IsDisposed) form.Close(); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    // Whether a socket is bound to UDP port 14675 (3953 in hex); Mono lets a second socket bind it anyway.
    static bool PortBound()
    {
        return File.ReadAllText("/proc/net/udp").Contains(":3953 ");
    }

    static Button FindButton(Form form, string text)
    {
        return form.Controls.OfType<Button>().Single(b => b.Text == text);
    }

    static DataGridView Grid(Form form)
    {
        return form.Controls.OfType<DataGridView>().Single();
    }

    static string[] Row(DataGridView grid, int index)
    {
        return grid.Rows[index].Cells.Cast<DataGridViewCell>().Select(c => (string)c.Value).ToArray();
    }

    // Runs the action while a timer closes every message box that opens; returns how many opened (a set, as a
    // closed box stays in OpenForms for a tick or two).
    static int BoxesDuring(Form form, Action action)
    {
        HashSet<Form> boxes = new HashSet<Form>();
        System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 };
        closer.Tick += (sender, e) =>
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
            {
                box.Close();
                boxes.Add(box);
            }
        };
        closer.Start();
        action();
        closer.Stop();
        return boxes.Count;
    }

    [Fact]
    public void StartShowsTheWindowAndScans()
    {
        WithForm(form =>
        {
            Assert.Equal(new[] { "IP Address", "Name", "Group Name", "Version" },
                Grid(form).Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
            Assert.Equal(new[] { "Stop", "Admin", "Close" }, form.Controls.OfType<Button>().Select(b => b.Text));
            Assert.Equal(0, form.Icon.ToBitmap().GetPixel(8, 8).A); // the blank placeholder, not Mono's own icon
            Assert.Contains("    ver " + Application.ProductVersion, form.Text);
            Assert.True(PortBound());
        });
    }

    [Fact]
    public void ScanListsEachDeviceOnceAndEndsAfterFifteenSeconds()
    {
        WithForm(form =>
        {
            // discovery() accepts the usage tag that the title begins with.
            string tag = form.Text.Split(' ')[0];
            DataGridView grid = Grid(form);
            Thread addedOn = null;
            grid.RowsAdded += (sender, e) => addedOn = Thread.CurrentThread;
            Send("127.0.0.2", tag, "nas-one", "office", "1.0");
            Assert.Same(Thread.CurrentThread, addedOn); // rows are added on the form's own thread
            Send("127.0.0.3", tag, "nas-two", "lab", "2.1", "extra");
            Send("127.0.0.2", tag, "nas-one again", "office", "1.0");
            Send("127.0.0.4", "OTHER", "printer", "office", "3.0");
            Send("127.0.0.5", "hello");

            Assert.Equal(2, grid.Rows.Count);
            Assert.Equal(new[] { "127.0.0.2", "nas-one", "office", "1.0" }, Row(grid, 0));
            Assert.Equal(new[] { "127.0.0.3", "nas-two", "lab", "2.1" }, Row(grid, 1));

            Button scan = FindButton(form, "Stop");
            Assert.Equal(1, BoxesDuring(form, () =>
            {
                for (int i = 0; i < 200 && scan.Text == "Stop"; i++) Pump(100);
            }));
            Assert.Equal("Scan", scan.Text);

            scan.PerformClick();
            Assert.Equal(0, grid.Rows.Count);
            Send("127.0.0.2", tag, "nas-one", "office", "1.0");
            Assert.Equal(1, grid.Rows.Count);
        });
    }

    [Fact]
    public void StopEndsTheScan()
    {
        WithForm(form =>
        {
            Button scan = FindButton(form, "Stop");
            scan.PerformClick();
            Assert.Equal("Scan", scan.Text);
            Send("127.0.0.2", form.Text.Split(' ')[0], "nas-one", "office", "1.0");
            Assert.Equal(0, Grid(form).Rows.Count);

            // A scan whose port another program holds ends and shows the error.
            using (Socket holder = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                holder.ExclusiveAddressUse = true;
                holder.Bind(new IPEndPoint(IPAddress.Any, 14675));
                Assert.Equal(1, BoxesDuring(form, () => { scan.PerformClick(); Pump(500); }));
            }
            Assert.Equal("Scan", scan.Text);
        });
    }

    [Fact]
    public void AdminWithNoDeviceAsksForOne()
    {
        WithForm(form =>
        {
            Assert.Equal(1, BoxesDuring(form, FindButton(form, "Admin").PerformClick));
        });
    }

    [Fact]
    public void TypingThePasswordTogglesDebugMode()
    {
        WithForm(form =>
        {
            DataGridView grid = Grid(form);
            form.Type("TORN");
            Pump(1100);
            form.Type("ETEC");
            Assert.Equal(4, grid.Columns.Count);

            Pump(1100);
            form.Type("TORNETEC");
            Assert.Equal("Model Name", grid.Columns[4].HeaderText);
            Assert.Equal("Stop", FindButton(form, "Stop").Text);
            Send("127.0.0.4", "hello");
            Assert.Equal(new[] { "127.0.0.4", "hello", "", "", "" }, Row(grid, 0));
        });
    }

    [Fact]
    public void CloseStopsTheScan()
    {
        WithForm(form =>
        {
            FindButton(form, "Close").PerformClick();
            Pump(100);
            Assert.True(form.IsDisposed);
            Assert.False(PortBound());
        });
    }
}
