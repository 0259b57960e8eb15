/*
 * Runs a WPF test window for an RF hardware driver. The constructor wires the driver events and
 * starts a 100 ms status timer. Each driver event or timer tick is posted through the UI
 * synchronization context captured at construction, so controls are only touched on the UI thread.
 * The status tick rebuilds a device list and a text summary from driver state, and creates
 * DeviceController items once the master and installed devices appear. Button handlers start and
 * stop the driver on a chosen COM port, send LCD drawing commands parsed from text boxes, run a
 * timed line-drawing speed test and show or hide admin panels according to userLevel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using PeTitan.Hardware.Drivers;
using Timer = System.Timers.Timer;

namespace radiosTeszt
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starts at Guest and is raised either by the disk serial check in Window_Loaded or by
        /// btnLogin_Click; SetupVisuals reads it to decide whether the admin panel is reachable.
        /// </summary>
        public static UserLevel userLevel = UserLevel.Guest;
        /// <summary>
        /// Captured in the constructor, which runs on the UI thread; driver and timer callbacks
        /// post their work through it so they never touch controls from a worker thread.
        /// </summary>
        SynchronizationContext Context;
        /// <summary>
        /// A System.Timers.Timer with no synchronizing object raises Elapsed on a thread-pool
        /// thread, which is why statusTimer_Tick only posts a handler.
        /// </summary>
        Timer statusTimer;
        RFDriver drv = new RFDriver();
        /// <summary>
        /// Drives the LCD speed test; its Period is in milliseconds and is derived from the rate
        /// typed into tbInterval.
        /// </summary>
        MultiMediaTimer speedTestTimer = null;
        /// <summary>
        /// Cycles 0..63: values 0..31 draw black lines and values 32..63 redraw the same rows in
        /// white.
        /// </summary>
        byte speedTestY = 0;
        List<string> logLines = new List<string>();
        /// <summary>
        /// Environment.TickCount of the last button update; the status tick resets the shown button
        /// to NotPressed once 500 ms pass without a press.
        /// </summary>
        int buttonsUpdated = 0;
        /// <summary>
        /// Counts status ticks 0..9; slow values such as software versions are refreshed only when
        /// it is 0, which is once per ten 100 ms ticks, roughly once a second.
        /// </summary>
        int fastDataCounter = 0;
        /// <summary>
        /// Standard gravity in m/s², used to turn a calibration load given in kilograms into a
        /// force in NewPedalSetMulti's multiplier formula.
        /// </summary>
        double g = 9.80665;

        public MainWindow()
        {
            InitializeComponent();
            // The Tag holds the running flag that btnStartStop_Click casts to bool, so it must be
            // set before the first click.
            btnStartStop.Tag = false;
            Context = SynchronizationContext.Current;
            drv.TestEvent += drv_TestEvent;
            drv.ButtonPressed += drv_ButtonPressed;
            speedTestTimer = new MultiMediaTimer();
            speedTestTimer.Tick += speedTestTimer_Elapsed;
            statusTimer = new Timer();
            statusTimer.Interval = 100;
            statusTimer.Elapsed += statusTimer_Tick;
            // The timer runs from construction on, so ticks before the driver is enabled simply
            // report that the master is not present.
            statusTimer.Start();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Fills the port combo on a background thread, so the window finishes loading before
            // the list is ready.
            ScanPorts();


            try
            {
                string VolumeSerialNumber = null;
                // Asks WMI for the logical disk that holds the system folder, using its first
                // letter; for example a system path on drive C gives the key deviceid="C:".
                using (System.Management.ManagementObject disk = new System.Management.ManagementObject("win32_logicaldisk.deviceid=\"" + System.Environment.GetFolderPath(Environment.SpecialFolder.System).Substring(0, 1) + ":\""))
                {
                    disk.Get();
                    VolumeSerialNumber = disk["VolumeSerialNumber"].ToString();
                }
                // A missing or blank serial is turned into an exception, which the empty catch
                // swallows; SetupVisuals is then skipped and the XAML defaults stay.
                if (VolumeSerialNumber == null || (VolumeSerialNumber != null && VolumeSerialNumber.Trim() == ""))
                    throw new Exception();
                // Matching either fixed volume serial grants Admin on this machine without a
                // login.
                if (VolumeSerialNumber == "907286B0" || VolumeSerialNumber == "D8A35E2D")
                    userLevel = UserLevel.Admin;
                SetupVisuals();
            }
            catch
            {
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Stops the driver before the window goes away; the close itself is left allowed.
            drv.Disable();
            e.Cancel = false;
        }

        private void log(string message)
        {
            // IsChecked is nullable, so only an explicit false suppresses logging; an
            // indeterminate check box still logs.
            if (cbLogging.IsChecked == false)
                return;
            message = DateTime.Now.ToString("yyyy.MM.dd hh:mm:ss,fff") + ": " + message;
            lsbLog.Items.Add(message);
            // Moving the current item to the last entry and scrolling to it keeps the newest
            // message in view.
            lsbLog.Items.MoveCurrentToLast();
            lsbLog.ScrollIntoView(lsbLog.Items.CurrentItem);
        }

        private void cbSpeedTest_Click(object sender, RoutedEventArgs e)
        {
            if (cbSpeedTest.IsChecked == true)
            {
                drv.LcdClear();
                speedTestY = 0;
                try
                {
                    // tbInterval holds a rate in hertz that is turned into a period in
                    // milliseconds; for example 20 gives 1000/20 = 50 ms.
                    speedTestTimer.Period = Convert.ToInt32(Math.Round(1000.0 / Convert.ToDouble(tbInterval.Text)));
                }
                catch
                {
                    // Non-numeric text falls back to 50 ms; "0" also lands here, because 1000/0 is
                    // infinity and Convert.ToInt32 throws OverflowException on it.
                    speedTestTimer.Period = 50;
                }
                // The clamp caps the rate at 200 Hz; for example "300" gives round(3.33) = 3 ms,
                // which becomes 5.
                if (speedTestTimer.Period < 5)
                    speedTestTimer.Period = 5;
                // Shows the rate actually used; for example a 7 ms period is written back as
                // round(142.86) = 143.
                tbInterval.Text = Math.Round(1000.0 / speedTestTimer.Period).ToString();
                speedTestTimer.Start();
            }
            else
                speedTestTimer.Stop();
        }

        /// <summary>
        /// Each tick draws a horizontal line from x 20 to x 100 at row 2*speedTestY. Ticks 0..31
        /// fill rows 0..62 in black, and ticks 32..63 clear the same rows in white; for example
        /// speedTestY 40 whitens row 16.
        /// </summary>
        private void speedTestTimer_Elapsed(object sender, EventArgs e)
        {
            if (speedTestY < 32)
                drv.LcdLine(20, (byte)(speedTestY * 2), 100, (byte)(speedTestY * 2), RFLcdColor.Black, true);
            else
                drv.LcdLine(20, (byte)((speedTestY - 32) * 2), 100, (byte)((speedTestY - 32) * 2), RFLcdColor.White, true);
            // Wrapping at 64 restarts the black pass, so the pattern repeats for as long as the
            // timer runs.
            if (++speedTestY == 64)
                speedTestY = 0;
        }

        /// <summary>
        /// Driver events can arrive on a non-UI thread; Post queues the log call asynchronously, so
        /// the driver thread is not held while the list box updates.
        /// </summary>
        private void drv_TestEvent(object sender, TestEventArgs e)
        {
            SendOrPostCallback handler = o =>
            {
                log(e.Message);
            };
            Context.Post(handler, e);
        }

        private void drv_ButtonPressed(object sender, ButtonPressedEventArgs e)
        {
            SendOrPostCallback handler = o =>
            {
                // Item 0 is always the master, so item 1 is the first installed device; the button
                // is only shown when that device is a remote controller.
                if (itcDevices.Items.Count > 1 && ((itcDevices.Items[1] as DeviceController).DeviceType == RFDeviceType.RemoteController || (itcDevices.Items[1] as DeviceController).DeviceType == RFDeviceType.RemoteControllerComplete))
                    (itcDevices.Items[1] as DeviceController).SetButton(e.ButtonPressed);
                // Recording the time keeps the status tick from clearing this button state for the
                // next 500 ms.
                buttonsUpdated = Environment.TickCount;
            };
            Context.Post(handler, e);
        }

        private void statusTimer_Tick(object sender, EventArgs e)
        {
            SendOrPostCallback handler = o =>
            {
                // Increments and wraps to 0 at 10, so for example the sequence runs 8, 9, 0, 1.
                fastDataCounter = ++fastDataCounter == 10 ? 0 : fastDataCounter;
                tbDevices.Clear();
                string deviceList = "";
                // Losing the master clears every controller, so the whole list is rebuilt once the
                // master reports again.
                if (!drv.MasterPresent)
                {
                    deviceList += "Master not present!\r\n\r\n";
                    if (itcDevices.Items.Count > 0)
                        itcDevices.Items.Clear();
                }
                else
                {
                    // The master controller is created once and kept at index 0; the button
                    // handlers and the value refresh depend on that position.
                    if (itcDevices.Items.Count == 0)
                    {
                        DeviceController newDev = new DeviceController(RFDeviceType.Master, 0, true, false);
                        newDev.ProgramFlash += NewDev_ProgramFlash;
                        itcDevices.Items.Add(newDev);
                    }
                    // Software versions are only read on every tenth tick, while waiting packets
                    // and frequency are refreshed on each tick.
                    if (fastDataCounter == 0)
                        (itcDevices.Items[0] as DeviceController).SetSlowValues(drv.GetSoftwareVersion(0), 0, 0, 0);
                    (itcDevices.Items[0] as DeviceController).SetFastValues(0, drv.GetWaitingPackets(0), drv.MeasureFrequency);

                    // Device controllers are added only while the list holds just the master, so
                    // devices installed later appear only after the master drops out and the list
                    // is rebuilt.
                    if (itcDevices.Items.Count == 1 && drv.InstalledDevices.Count > 0)
                    {
                        foreach (byte dev in drv.InstalledDevices)
                        {
                            // Each installed byte is split by RFUtil into a device type and an ID;
                            // the third argument is true when the byte is in the owned remote
                            // controller or air pressure meter list.
                            DeviceController newDev = new DeviceController(RFUtil.ByteToDeviceType(dev), RFUtil.ByteToID(dev), drv.RemoteControllers.Contains(dev) || drv.AirPressureMeters.Contains(dev), false);
                            // Only remote controllers and air pressure meters get calibration and
                            // on/off handlers; every device, the master included, gets the flash
                            // handler.
                            switch (newDev.DeviceType)
                            {
                                case RFDeviceType.RemoteController:
                                case RFDeviceType.RemoteControllerComplete:
                                    newDev.PedalOnOff += NewDev_PedalOnOff;
                                    newDev.PedalSetMulti += NewDev_PedalSetMulti;
                                    break;
                                case RFDeviceType.AirPressureMeter:
                                    newDev.PressureOnOff += NewDev_PressureOnOff;
                                    newDev.PressureSetMulti += NewDev_PressureSetMulti;
                                    break;
                            }
                            newDev.ProgramFlash += NewDev_ProgramFlash;
                            itcDevices.Items.Add(newDev);
                        }
                    }

                    // The master item is visited as well but matches no case, so its flags are
                    // left unchanged.
                    if (itcDevices.Items.Count > 1)
                    {
                        foreach (DeviceController dc in itcDevices.Items)
                        {
                            switch (dc.DeviceType)
                            {
                                case RFDeviceType.RemoteController:
                                case RFDeviceType.RemoteControllerComplete:
                                    dc.IsActive = drv.RemoteControllers.Contains(dc.DeviceID);
                                    // The measurer is the device listed first by the driver;
                                    // IndexOf returns -1 for an absent ID, which leaves the flag
                                    // false.
                                    dc.IsMeasurer = drv.RemoteControllers.IndexOf(dc.DeviceID) == 0;
                                    dc.IsMeasuring = dc.IsMeasurer && drv.IsPedalPowerEnabled;
                                    break;
                                case RFDeviceType.AirPressureMeter:
                                    dc.IsActive = drv.AirPressureMeters.Contains(dc.DeviceID);
                                    dc.IsMeasurer = drv.AirPressureMeters.IndexOf(dc.DeviceID) == 0;
                                    dc.IsMeasuring = dc.IsMeasurer && drv.IsAirPressureEnabled;
                                    break;
                            }
                        }
                    }
                    deviceList += "Master connected (sn: 0 - 0x00, ver: " + drv.GetSoftwareVersion(0) + ", packets waiting: " + drv.GetWaitingPackets(0) + ").\r\n\r\n";
                }
                // With no owned devices, the per-device value refresh and the owned-device lines
                // are skipped and only the message is added.
                if (drv.RemoteControllers.Count == 0 && drv.AirPressureMeters.Count == 0 && drv.UnknownDevices.Count == 0)
                    deviceList += "There are no owned devices!\r\n\r\n";
                else
                {
                    foreach (DeviceController dc in itcDevices.Items)
                    {
                        switch (dc.DeviceType)
                        {
                            case RFDeviceType.RemoteController:
                            case RFDeviceType.RemoteControllerComplete:
                                // Every remote controller shows the same driver-wide pedal
                                // reading; only the waiting-packet count is per device.
                                dc.SetFastValues(drv.PedalPower, drv.GetWaitingPackets(dc.DeviceID), drv.MeasureFrequency);
                                if (fastDataCounter == 0)
                                    dc.SetSlowValues(drv.GetSoftwareVersion(dc.DeviceID), drv.PedalPowerRaw, drv.PedalPowerOffset, Math.Round(drv.PedalPowerMultiplier, 2));
                                break;
                            case RFDeviceType.AirPressureMeter:
                                dc.SetFastValues(drv.AirPressure, drv.GetWaitingPackets(dc.DeviceID), drv.MeasureFrequency);
                                if (fastDataCounter == 0)
                                    dc.SetSlowValues(drv.GetSoftwareVersion(dc.DeviceID), drv.AirPressureRaw, drv.AirPressureOffset, Math.Round(drv.AirPressureMultiplier, 2));
                                break;
                        }
                    }
                    deviceList += "Owned devices:\r\n";
                    // BitConverter.ToString on a single byte gives two hex digits, so for example
                    // serial 26 prints as "26 - 0x1A".
                    foreach (byte dev in drv.RemoteControllers)
                        deviceList += "Remote controller (sn: " + dev + " - 0x" + BitConverter.ToString(new byte[] { dev }) + ", ver: " + drv.GetSoftwareVersion(dev) + ", packets waiting: " + drv.GetWaitingPackets(dev) + ").\r\n";
                    foreach (byte dev in drv.AirPressureMeters)
                        deviceList += "Airpressure meter (sn: " + dev + " - 0x" + BitConverter.ToString(new byte[] { dev }) + ", ver: " + drv.GetSoftwareVersion(dev) + ", packets waiting: " + drv.GetWaitingPackets(dev) + ").\r\n";
                    foreach (byte dev in drv.UnknownDevices)
                        deviceList += "Unknown device (sn: " + dev + " - 0x" + BitConverter.ToString(new byte[] { dev }) + ", ver: " + drv.GetSoftwareVersion(dev) + ", packets waiting: " + drv.GetWaitingPackets(dev) + ").\r\n";
                    deviceList += "\r\n";
                }
                deviceList += string.Format("Measure frequency: {0}", drv.MeasureFrequency) + "\r\n";
                // "000" pads to three digits (7 becomes "007"), and F4 shows the multiplier with
                // four decimals.
                deviceList += string.Format("Pedal power value: {0:000}     Raw: {1:0000}     Zero: {2:0000}     Multiplier: {3:F4}", drv.PedalPower, drv.PedalPowerRaw, drv.PedalPowerOffset, drv.PedalPowerMultiplier) + "\r\n";
                deviceList += string.Format("Air pressure value: {0:F2}     Raw: {1:0000}     Zero: {2:0000}     Multiplier: {3:F4}", drv.AirPressure, drv.AirPressureRaw, drv.AirPressureOffset, drv.AirPressureMultiplier);
                tbDevices.Text = deviceList;
                // If no button event arrived in the last 500 ms, the shown button is reset to
                // NotPressed and the clock is restarted.
                if (buttonsUpdated + 500 < Environment.TickCount)
                {
                    if (itcDevices.Items.Count > 1 && ((itcDevices.Items[1] as DeviceController).DeviceType == RFDeviceType.RemoteController || (itcDevices.Items[1] as DeviceController).DeviceType == RFDeviceType.RemoteControllerComplete))
                        (itcDevices.Items[1] as DeviceController).SetButton(RFButton.NotPressed);
                    buttonsUpdated = Environment.TickCount;
                }
            };
            Context.Post(handler, e);
        }

        /// <summary>
        /// A Load containing "x" is taken as the multiplier itself, for example "1.5x" gives 1.5.
        /// Otherwise it is a load in kilograms divided by the raw span; for example "10kg" with raw
        /// 1100 and offset 100 gives 10*9.80665/1000 = 0.0980665.
        /// </summary>
        private void NewDev_PedalSetMulti(object sender, EventArgs e)
        {
            // Any conversion error is swallowed, and the driver multiplier then stays as it was.
            try
            {
                double newValue;
                DeviceController dev = sender as DeviceController;
                if (dev.Load.Contains("x"))
                    newValue = Convert.ToDouble(dev.Load.Replace("x", ""));
                else
                    newValue = Convert.ToDouble(dev.Load.Replace("kg", "")) * g / (drv.PedalPowerRaw - drv.PedalPowerOffset);
                drv.SetPedalPowerMultiplier((float)newValue);
            }
            catch
            {
            }
        }

        /// <summary>
        /// "x" values are used directly; otherwise the bar reading is divided by the raw span
        /// scaled down by 100. For example "2bar" with raw 600 and offset 200 gives 2/(400/100) =
        /// 0.5.
        /// </summary>
        private void NewDev_PressureSetMulti(object sender, EventArgs e)
        {
            try
            {
                double newValue;
                DeviceController dev = sender as DeviceController;
                if (dev.Load.Contains("x"))
                    newValue = Convert.ToDouble(dev.Load.Replace("x", ""));
                else
                    newValue = Convert.ToDouble(dev.Load.Replace("bar", "")) / ((drv.AirPressureRaw - drv.AirPressureOffset) / 100.0);
                // Unlike the pedal multiplier, the air multiplier is set for a specific device ID.
                drv.SetAirPressureMultiplier((float)newValue, dev.DeviceID);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Toggles pedal measurement. Disabling clears IsMeasuring on every non-master item.
        /// Enabling needs at least one remote controller and marks only the item whose type-and-ID
        /// byte equals the first controller in the driver list.
        /// </summary>
        private void NewDev_PedalOnOff(object sender, EventArgs e)
        {
            if (drv.IsPedalPowerEnabled)
            {
                drv.DisablePedalPower();
                foreach (DeviceController dc in itcDevices.Items)
                    if (dc.DeviceType != RFDeviceType.Master)
                        dc.IsMeasuring = false;
            }
            else if (drv.RemoteControllers.Count > 0)
            {
                drv.EnablePedalPower();
                foreach (DeviceController dc in itcDevices.Items)
                    if (drv.RemoteControllers[0] == RFUtil.DeviceTypeAndIDtoByte(dc.DeviceType, dc.DeviceID))
                        dc.IsMeasuring = true;
            }
        }
        /// <summary>
        /// Only toggles the driver; the IsMeasuring flags catch up on the next status tick, which
        /// derives them from IsAirPressureEnabled.
        /// </summary>
        private void NewDev_PressureOnOff(object sender, EventArgs e)
        {
            if (drv.IsAirPressureEnabled)
                drv.DisableAirPressure();
            else
                drv.EnableAirPressure();
        }

        /// <summary>
        /// Uses the Windows Forms file dialog; on OK the whole chosen file is read into memory and
        /// passed to the driver together with the sender's device type and ID.
        /// </summary>
        private void NewDev_ProgramFlash(object sender, EventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
            dialog.DefaultExt = "hex";
            dialog.Filter = "Bináris fájlok (*.hex, *.bin)|*.hex;*.bin|Minden fájl (*.*)|*.*";
            dialog.FilterIndex = 0;

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                DeviceController dev = sender as DeviceController;
                drv.Programming(dev.DeviceType, dev.DeviceID, System.IO.File.ReadAllBytes(dialog.FileName));
            }
        }

        private void btnStartStop_Click(object sender, RoutedEventArgs e)
        {
            // A false Tag means the driver is stopped, so this branch configures the port and
            // starts it.
            if ((bool)btnStartStop.Tag == false)
            {
                // The "Auto" entry clears ManualComPort; any other entry is passed on as the port
                // name.
                if (cmbPorts.SelectedItem as string == "Auto")
                    drv.ManualComPort = null;
                else
                    drv.ManualComPort = cmbPorts.SelectedItem as string;
                btnStartStop.Content = "STOP";
                btnStartStop.Tag = true;
                // The port is set before Enable, so the chosen port applies to this start.
                drv.Enable();
            }
            else
            {
                btnStartStop.Content = "START";
                btnStartStop.Tag = false;
                drv.Disable();
            }
        }

        private void btnRescanPorts_Click(object sender, RoutedEventArgs e)
        {
            ScanPorts();
        }

        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            UserLevel oldUserLevel = userLevel;
            // A Guest result restores the previous level, so a failed or cancelled login does not
            // demote a user who is already logged in.
            userLevel = PasswordWindow.GetUserLevel();
            if (userLevel == UserLevel.Guest)
                userLevel = oldUserLevel;
            // SetupVisuals below disables the button again for any level under Admin, so only
            // Admin ends up with it enabled.
            if (userLevel > UserLevel.Guest)
                btnAdmin.IsEnabled = true;
            
            SetupVisuals();
        }

        /// <summary>
        /// Toggles the admin and log panels together and resizes grdMain between 800x450 and
        /// 1200x675.
        /// </summary>
        private void btnAdmin_Click(object sender, RoutedEventArgs e)
        {
            if (grdAdmin.Visibility == Visibility.Visible)
            {
                grdLog.Visibility = Visibility.Hidden;
                grdAdmin.Visibility = Visibility.Hidden;
                btnAdmin.Content = "Admin";
                grdMain.Width = 800;
                grdMain.Height = 450;
            }
            else
            {
                grdLog.Visibility = Visibility.Visible;
                grdAdmin.Visibility = Visibility.Visible;
                btnAdmin.Content = "Alap";
                grdMain.Width = 1200;
                grdMain.Height = 675;
            }
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            // Empty results and results starting with "PacketID:" are not logged; any other text
            // is logged as the reply.
            string result = drv.TestSend(tbReceiver.Text, tbCommand.Text, tbParams.Text);
            if (result != "" && !result.StartsWith("PacketID:"))
                log(result);
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            logLines.Clear();
            lsbLog.Items.Clear();
        }

        private void btnWriteFlash_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnLcdRefresh_Click(object sender, RoutedEventArgs e)
        {
            drv.LcdRefresh();
        }

        private void btnLcdClear_Click(object sender, RoutedEventArgs e)
        {
            drv.LcdClear();
        }

        private void btnLcdPixel_Click(object sender, RoutedEventArgs e)
        {
            // Unparseable or out-of-range fields become 0 through GetByteFromTextBox, and color
            // byte 0 means white.
            drv.LcdPixel(GetByteFromTextBox(tbX1), GetByteFromTextBox(tbY1), GetColorFromByte(GetByteFromTextBox(tbC1)));
        }

        private void btnLcdLine_Click(object sender, RoutedEventArgs e)
        {
            drv.LcdLine(GetByteFromTextBox(tbX1), GetByteFromTextBox(tbY1), GetByteFromTextBox(tbX2), GetByteFromTextBox(tbY2), GetColorFromByte(GetByteFromTextBox(tbC1)));
        }

        private void btnLcdBar_Click(object sender, RoutedEventArgs e)
        {
            drv.LcdBar(GetByteFromTextBox(tbX1), GetByteFromTextBox(tbY1), GetByteFromTextBox(tbX2), GetByteFromTextBox(tbY2), GetColorFromByte(GetByteFromTextBox(tbC1)), GetColorFromByte(GetByteFromTextBox(tbC2)));
        }

        private void btnLcdRectangle_Click(object sender, RoutedEventArgs e)
        {
            drv.LcdRectangle(GetByteFromTextBox(tbX1), GetByteFromTextBox(tbY1), GetByteFromTextBox(tbX2), GetByteFromTextBox(tbY2), GetColorFromByte(GetByteFromTextBox(tbC1)));
        }

        private void btnLcdText_Click(object sender, RoutedEventArgs e)
        {
            drv.LcdText(GetByteFromTextBox(tbX1), GetByteFromTextBox(tbY1), GetFontFromByte(GetByteFromTextBox(tbFont)), tbText.Text);
        }

        private void btnLcdTextBar_Click(object sender, RoutedEventArgs e)
        {
            // The alignment byte maps 0, 1 and 2 to left, center and right; any other value stays
            // left.
            drv.LcdTextBar(GetByteFromTextBox(tbX1), GetByteFromTextBox(tbY1), GetByteFromTextBox(tbX2), GetFontFromByte(GetByteFromTextBox(tbFont)), GetAlignFromByte(GetByteFromTextBox(tbAlign)), tbText.Text);
        }

        private void rbNoMeasure_Checked(object sender, RoutedEventArgs e)
        {
            // Turns off both measurements, so neither pedal power nor air pressure stays active.
            drv.DisablePedalPower();
            drv.DisableAirPressure();
        }

        private void rbPedal_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // tbMeasureFrequency is in hertz and is stored as a period in milliseconds, for
                // example 50 gives 20. A parse error, zero or a negative value throws here, which
                // keeps the previous setting.
                drv.MeasureFrequencySetting = Convert.ToUInt32(Math.Round(1000.0 / Convert.ToDouble(tbMeasureFrequency.Text)));
            }
            catch
            {
            }
            // Pedal measurement is enabled even when the frequency text could not be used.
            drv.EnablePedalPower();
        }

        private void rbAir_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                drv.MeasureFrequencySetting = Convert.ToUInt32(Math.Round(1000.0 / Convert.ToDouble(tbMeasureFrequency.Text)));
            }
            catch
            {
            }
            drv.EnableAirPressure();
        }

        private void btnSetMultiplier_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Below Admin the button is disabled, and an open admin panel is closed by calling the
        /// toggle handler, which does not use its event arguments.
        /// </summary>
        private void SetupVisuals()
        {
            if (userLevel < UserLevel.Admin)
            {
                btnAdmin.IsEnabled = false;
                if (grdAdmin.Visibility == Visibility.Visible)
                    btnAdmin_Click(this, null);
            }
            else
            {
                btnAdmin.IsEnabled = true;
            }
        }

        private void ScanPorts()
        {
            // The combo and the rescan button stay disabled until the UI part of the scan
            // re-enables them, which blocks overlapping scans from the UI.
            cmbPorts.IsEnabled = btnRescanPorts.IsEnabled = false;
            var selected = cmbPorts.SelectedValue as string;

            new Thread(() =>
            {
                Thread.CurrentThread.IsBackground = true;
                // Sorting uses string order, so for example COM10 comes before COM2.
                List<String> ports = SerialPort.GetPortNames().OrderBy(x => x).ToList();

                for (int i = 0; i < ports.Count; i++)
                {
                    // Removes every character outside "COM0123456789"; j only advances past a kept
                    // character, because removing one shifts the next character into position j.
                    for (int j = 0; j < ports[i].Length; )
                        if (alphaNumCom(ports[i][j]))
                            j++;
                        else
                            ports[i] = ports[i].Remove(j, 1);
                }

                // Invoke blocks the background thread until the combo has been refilled on the UI
                // thread.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    cmbPorts.Items.Clear();
                    cmbPorts.Items.Add("Auto");
                    foreach (string port in ports)
                    {
                        cmbPorts.Items.Add(port);
                    }

                    // The earlier selection is restored if that port still exists; otherwise
                    // "Auto" at index 0 is selected.
                    if (!string.IsNullOrEmpty(selected))
                        if (cmbPorts.Items.Contains(selected))
                            cmbPorts.SelectedValue = selected;
                        else
                            cmbPorts.SelectedIndex = 0;
                    else
                        cmbPorts.SelectedIndex = 0;
                    cmbPorts.IsEnabled = btnRescanPorts.IsEnabled = true;
                }));
            }).Start();
        }

        /// <summary>
        /// The check is case-sensitive, so for example "com3" would be reduced to "3".
        /// </summary>
        private bool alphaNumCom(char c)
        {
            string validChar = "COM0123456789";
            if (validChar.IndexOf(c) >= 0)
                return true;
            return false;
        }

        /// <summary>
        /// Empty, non-numeric or out-of-range text gives 0; for example "300" overflows a byte and
        /// returns 0.
        /// </summary>
        private byte GetByteFromTextBox(TextBox tb)
        {
            byte retVal = 0;
            try
            {
                retVal = Convert.ToByte(tb.Text);
            }
            catch
            {
            }
            return retVal;
        }

        private RFLcdAlign GetAlignFromByte(byte b)
        {
            RFLcdAlign retVal = RFLcdAlign.Left;
            switch (b)
            {
                case 0:
                    retVal = RFLcdAlign.Left;
                    break;
                case 1:
                    retVal = RFLcdAlign.Center;
                    break;
                case 2:
                    retVal = RFLcdAlign.Right;
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Maps 0..6 to the seven fonts; any other byte falls back to the 4x6 font.
        /// </summary>
        private RFLcdFont GetFontFromByte(byte b)
        {
            RFLcdFont retVal = RFLcdFont.Font1_4x6;
            switch (b)
            {
                case 0:
                    retVal = RFLcdFont.Font1_4x6;
                    break;
                case 1:
                    retVal = RFLcdFont.Font2_5x8;
                    break;
                case 2:
                    retVal = RFLcdFont.Font3_8x8;
                    break;
                case 3:
                    retVal = RFLcdFont.Font4_lcd1602;
                    break;
                case 4:
                    retVal = RFLcdFont.Font5_lcd1602_8;
                    break;
                case 5:
                    retVal = RFLcdFont.Font6_lcd1602_10;
                    break;
                case 6:
                    retVal = RFLcdFont.Font7_8x12;
                    break;
                default:
                    retVal = RFLcdFont.Font1_4x6;
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// 0 means white and every other value means black, so for example both 1 and 2 draw in
        /// black.
        /// </summary>
        private RFLcdColor GetColorFromByte(byte b)
        {
            RFLcdColor retVal = RFLcdColor.Black;
            switch (b)
            {
                case 0:
                    retVal = RFLcdColor.White;
                    break;
                case 1:
                    retVal = RFLcdColor.Black;
                    break;
                default:
                    retVal = RFLcdColor.Black;
                    break;
            }
            return retVal;
        }
    }
}
