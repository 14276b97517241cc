/*
 * Drives FormUpdate through its window in xunit tests. Each test sets TALDAREN_ICE to the emulator
 * serial to plug in, or to none, then shows the form, clicks its buttons, and reads label texts
 * and message box captions. The tests run one at a time because they share the process-wide
 * environment variable.
 */
using System;
using System.Windows.Forms;
using RALRENOR;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class FormUpdateTests
{
    // Plugs in the stand-in emulator with this serial number (null: none) and shows the form.
    private static FormUpdate Start(string serial)
    {
        Environment.SetEnvironmentVariable("TALDAREN_ICE", serial);
        FormUpdate form = new FormUpdate();
        form.Show();
        // Gives the shown form 300 ms before the test reads its labels.
        FormUpdate.Delay(300);
        return form;
    }

    // Clicks the button and returns the text of the message box that ends the click, closing it.
    private static string Click(Form form, string button)
    {
        string shown = null;
        // A Windows Forms timer ticks on the UI thread, so it fires only while messages are
        // pumped, such as by the modal message box the click opens. Each tick takes the caption of
        // the first open form other than the tested one and closes that form.
        Timer timer = new Timer { Interval = 50 };
        timer.Tick += (sender, e) =>
        {
            foreach (Form box in Application.OpenForms)
            {
                if (box != form)
                {
                    shown = box.Text;
                    box.Close();
                    break;
                }
            }
        };
        timer.Start();
        ((Button)form.Controls[button]).PerformClick();
        // Stops the timer so it can't close forms in later steps.
        timer.Dispose();
        FormUpdate.Delay(300);
        return shown;
    }

    [Fact]
    public void StartShowsTheFirmwareVersion()
    {
        using (FormUpdate form = Start(null))
        {
            Assert.Equal("TALDAREN-ICE8烧写器更新V1.07", form.Text);
            Assert.Equal("V1.05-190101", form.Controls["lbFile51Ver"].Text.Trim());
        }
    }

    [Fact]
    public void StateFollowsTheEmulator()
    {
        using (FormUpdate form = Start(null))
        {
            Assert.Equal("未连接", form.Controls["lbHardwareStatus"].Text);
            Assert.Equal("未连接", form.Controls["lbHardwareID"].Text);
        }
        using (FormUpdate form = Start("4660"))
        {
            Assert.Equal("TALDAREN ICE V8 Boot已连接", form.Controls["lbHardwareStatus"].Text);
            // The serial 4660 is shown padded to five digits.
            Assert.Equal("04660", form.Controls["lbHardwareID"].Text);
            Click(form, "button2");
            Assert.Equal("TALDAREN ICE V8 For 51已连接 V1.05-190101", form.Controls["lbHardwareStatus"].Text);
            Assert.Equal("04660", form.Controls["lbHardwareID"].Text);
        }
    }

    [Fact]
    public void UpdateWritesTheImageFromBootLoaderAnd8051Mode()
    {
        using (FormUpdate form = Start("4661"))
        {
            Assert.Equal("升级完成", Click(form, "button2"));
            Assert.Equal(100, ((ProgressBar)form.Controls["progressBar1"]).Value);
            Assert.Equal("升级完成", Click(form, "button2"));
            // A click on 升级 while the update runs starts no second update.
            Timer again = new Timer { Interval = 1 };
            again.Tick += (sender, e) => { again.Stop(); ((Button)form.Controls["button2"]).PerformClick(); };
            again.Start();
            // Blocks 20 ms so the 1 ms timer is already due, and its tick then clicks again while
            // the next update is running.
            System.Threading.Thread.Sleep(20);
            Assert.Equal("升级完成", Click(form, "button2"));
            again.Dispose();
        }
    }

    [Fact]
    public void UpdateWithoutEmulatorTimesOut()
    {
        using (FormUpdate form = Start(null))
        {
            // With no device attached, Read_Frame returns 1 for every frame, and the update ends
            // with the timeout message.
            Assert.Equal("仿真器超时", Click(form, "button2"));
        }
    }

    [Fact]
    public void GetCRC32IsTheStm32CrcOverPaddedWords()
    {
        using (FormUpdate form = new FormUpdate())
        {
            Assert.Equal(0xDF8A8A2Bu, form.GetCRC32(new byte[] { 0x78, 0x56, 0x34, 0x12 }));
            // Input whose length is not a multiple of 4 is padded with 0xFF, so these 5 bytes give
            // the same CRC as the 8 bytes.
            Assert.Equal(form.GetCRC32(new byte[] { 1, 2, 3, 4, 5, 0xFF, 0xFF, 0xFF }), form.GetCRC32(new byte[] { 1, 2, 3, 4, 5 }));
        }
    }
}
