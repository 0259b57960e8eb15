/*
 * Shows one radio device as a card: its type, ID, status and button state, plus live and
 * calibration readings for remote-controller and air-pressure-meter devices. The host sets the
 * IsActive, IsMeasurer and IsMeasuring flags, and each change redraws the card through SetVisuals.
 * The host also pushes readings in through SetFastValues and SetSlowValues, and reads the
 * operator's reference load back through Load. Button clicks do no work here; they only raise the
 * public events, so the host does the on/off, multiplier and flashing work.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PeTitan.Hardware.Drivers;

namespace radiosTeszt
{
    public partial class DeviceController : UserControl
    {
        private bool _IsActive;
        private bool _IsMeasurer;
        private bool _IsMeasuring;

        /// <summary>
        /// Each of these events is raised with this control as sender and EventArgs.Empty. The
        /// handler must use the sender to find out which device was clicked.
        /// </summary>
        public event EventHandler PedalOnOff;
        public event EventHandler PressureOnOff;
        public event EventHandler PedalSetMulti;
        public event EventHandler PressureSetMulti;
        public event EventHandler ProgramFlash;

        public RFDeviceType DeviceType { get; private set; }

        public byte DeviceID { get; private set; }

        public int Version { get; private set; }

        /// <summary>
        /// Setting the same value again returns early, so the card is redrawn only when the value
        /// really changes.
        /// </summary>
        public bool IsActive
        {
            get { return _IsActive; }
            set
            {
                if (value == IsActive) return;
                _IsActive = value;
                SetVisuals();
            }
        }

        public bool IsMeasurer
        {
            get { return _IsMeasurer; }
            set
            {
                if (value == IsMeasurer) return;
                _IsMeasurer = value;
                SetVisuals();
            }
        }

        public bool IsMeasuring
        {
            get { return _IsMeasuring; }
            set
            {
                if (value == IsMeasuring) return;
                _IsMeasuring = value;
                SetVisuals();
            }
        }

        public double Value { get; set; }

        public double ValueRaw { get; set; }

        public double ValueZero { get; set; }

        public double ValueMultiplier { get; set; }

        /// <summary>
        /// Joins the load text box with its unit label, so "20" and "kg" give "20kg". If the label
        /// has been toggled to "x", the result is "20x". Pressure meters use the pressure box and
        /// the bar label; every other type uses the pedal box and the kg label.
        /// </summary>
        public string Load
        {
            get
            {
                if (DeviceType == RFDeviceType.AirPressureMeter)
                    return tbxPressureLoad.Text + tblBar.Text;
                return tbxPedalLoad.Text + tblKg.Text;
            }
        }

        /// <summary>
        /// SetVisuals is called explicitly at the end because the property setters skip it when the
        /// new value equals the current one. For example, isActive = false matches the default
        /// false, so the card would never be drawn.
        /// </summary>
        public DeviceController(RFDeviceType type, byte id, bool isActive, bool isMeasurer)
        {
            InitializeComponent();
            DataContext = this;
            DeviceType = type;
            DeviceID = id;
            IsActive = isActive;
            IsMeasurer = isMeasurer;
            SetVisuals();
        }

        /// <summary>
        /// Hides all eight button images and then shows only the one for the given button. A value
        /// with no case leaves every image hidden.
        /// </summary>
        public void SetButton(RFButton button)
        {
            imgBtnPower.Visibility = Visibility.Hidden;
            imgBtnEnter.Visibility = Visibility.Hidden;
            imgBtnOK.Visibility = Visibility.Hidden;
            imgBtnCancel.Visibility = Visibility.Hidden;
            imgBtnUp.Visibility = Visibility.Hidden;
            imgBtnDown.Visibility = Visibility.Hidden;
            imgBtnLeft.Visibility = Visibility.Hidden;
            imgBtnRight.Visibility = Visibility.Hidden;

            switch (button)
            {
                case RFButton.Up:
                    imgBtnUp.Visibility = Visibility.Visible;
                    break;
                case RFButton.Down:
                    imgBtnDown.Visibility = Visibility.Visible;
                    break;
                case RFButton.Left:
                    imgBtnLeft.Visibility = Visibility.Visible;
                    break;
                case RFButton.Right:
                    imgBtnRight.Visibility = Visibility.Visible;
                    break;
                case RFButton.OK:
                    imgBtnOK.Visibility = Visibility.Visible;
                    break;
                case RFButton.Cancel:
                    imgBtnCancel.Visibility = Visibility.Visible;
                    break;
                case RFButton.Enter:
                    imgBtnEnter.Visibility = Visibility.Visible;
                    break;
                case RFButton.Power:
                    imgBtnPower.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Called for frequent updates. An inactive device always shows a buffer of 0, whatever was
        /// passed in.
        /// </summary>
        public void SetFastValues(double val, int buffer, uint freq)
        {
            if (!IsActive) buffer = 0;
            tblBuffer.Text = buffer.ToString();
            // The value is written to both the pedal and the pressure text blocks. SetVisuals
            // shows at most one of those panels, so the caller does not need to know the device
            // type.
            tblPedalNewton.Text = tblPressureBar.Text = val.ToString();
            tblFreq.Text = freq.ToString();
        }

        /// <summary>
        /// Called for less frequent updates. The flash-program button is re-enabled or disabled
        /// here on every call, based on the current MainWindow.userLevel, so it follows changes to
        /// the user level.
        /// </summary>
        public void SetSlowValues(int version, double raw, double zero, double multi)
        {
            tblVersion.Text = version.ToString();
            tblPedalRaw.Text = tblPressureRaw.Text = raw.ToString();
            tblPedalZero.Text = tblPressureZero.Text = zero.ToString();
            tblPedalMulti.Text = tblPressureMulti.Text = multi.ToString();
            btnFlashProg.IsEnabled = MainWindow.userLevel == UserLevel.Admin;
        }

        /// <summary>
        /// First resets the card to a baseline: number panel shown, type images hidden, measurement
        /// panels collapsed. Then it applies the active state, then the settings for the device
        /// type. Because the type step runs last, it can override what the active step set.
        /// </summary>
        private void SetVisuals()
        {
            dplNumber.Visibility = Visibility.Visible;
            imgMaster.Visibility = imgRemote.Visibility = imgRemoteDisp.Visibility = imgPressure.Visibility = Visibility.Hidden;
            dplFreq.Visibility = stpPedal.Visibility = stpRemoteController.Visibility = stpPressure.Visibility = stpPressureMeter.Visibility = Visibility.Collapsed;

            if (IsActive)
            {
                dplProgram.Visibility = Visibility.Visible;
                eliStatus.Fill = Brushes.Green;
                stpMain.IsEnabled = true;
                stpMain.Opacity = 1;
            }
            else
            {
                dplProgram.Visibility = Visibility.Collapsed;
                eliStatus.Fill = Brushes.Red;
                stpMain.IsEnabled = false;
                stpMain.Opacity = 0.3;
            }

            // This shows the Version property, which is never set inside this class. Each redraw
            // therefore replaces any version text written by SetSlowValues.
            tblVersion.Text = Version.ToString();

            switch (DeviceType)
            {
                // The receiver unit shows its ID and image but hides the number panel, and it
                // never shows measurement panels.
                case RFDeviceType.Master:
                    tblType.Text = "Vevőegység";
                    tblId.Text = DeviceID.ToString();
                    dplNumber.Visibility = Visibility.Hidden;
                    imgMaster.Visibility = Visibility.Visible;
                    break;
                case RFDeviceType.RemoteController:
                case RFDeviceType.RemoteControllerComplete:
                    if (DeviceType == RFDeviceType.RemoteController)
                    {
                        tblType.Text = "Távirányító";
                        imgRemote.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        tblType.Text = "Távirányító kijelzővel";
                        imgRemoteDisp.Visibility = Visibility.Visible;
                    }
                    tblId.Text = DeviceID.ToString();
                    // IsMeasurer shows the remote's panel. IsMeasuring shows live pedal and
                    // frequency readings and hides the program panel. This line runs after the
                    // active branch, so for this type the program panel is shown whenever the
                    // device is not measuring, even if it is inactive.
                    stpRemoteController.Visibility = IsMeasurer ? Visibility.Visible : Visibility.Collapsed;
                    stpPedal.Visibility = dplFreq.Visibility = IsMeasuring ? Visibility.Visible : Visibility.Collapsed;
                    dplProgram.Visibility = IsMeasuring ? Visibility.Collapsed : Visibility.Visible;
                    break;
                case RFDeviceType.AirPressureMeter:
                    tblType.Text = "Nyomásmérő";
                    tblId.Text = DeviceID.ToString();
                    imgPressure.Visibility = Visibility.Visible;
                    // Same logic as the remote controller, applied to the pressure panels.
                    stpPressureMeter.Visibility = IsMeasurer ? Visibility.Visible : Visibility.Collapsed;
                    stpPressure.Visibility = dplFreq.Visibility = IsMeasuring ? Visibility.Visible : Visibility.Collapsed;
                    dplProgram.Visibility = IsMeasuring ? Visibility.Collapsed : Visibility.Visible;
                    break;
                // Unknown types show the unknown-type label and "---" for the ID, and no image is
                // shown.
                default:
                    tblType.Text = "Ismeretlen";
                    tblId.Text = "---";
                    break;
            }
        }

        private void btnCalcPedalMulti_Click(object sender, RoutedEventArgs e)
        {
            PedalSetMulti?.Invoke(this, EventArgs.Empty);
        }

        private void btnCalcPressureMulti_Click(object sender, RoutedEventArgs e)
        {
            PressureSetMulti?.Invoke(this, EventArgs.Empty);
        }

        private void btnPedalOnOff_Click(object sender, RoutedEventArgs e)
        {
            PedalOnOff?.Invoke(this, EventArgs.Empty);
        }

        private void btnPressureOnOff_Click(object sender, RoutedEventArgs e)
        {
            PressureOnOff?.Invoke(this, EventArgs.Empty);
        }

        private void tblKg_MouseEnter(object sender, MouseEventArgs e)
        {
            tblKg.Background = Brushes.Gray;
        }

        private void tblKg_MouseLeave(object sender, MouseEventArgs e)
        {
            tblKg.Background = Brushes.Transparent;
        }

        /// <summary>
        /// Clicking the unit toggles it between "kg" and "x". The widths change together (30+30 or
        /// 40+20), so the box and label always take 60 in total. The text of the label is what Load
        /// reports as the unit.
        /// </summary>
        private void tblKg_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (tblKg.Text == "x")
            {
                tbxPedalLoad.Width = 30;
                tblKg.Text = "kg";
                tblKg.Width = 30;
            }
            else
            {
                tbxPedalLoad.Width = 40;
                tblKg.Text = "x";
                tblKg.Width = 20;
            }
        }

        private void tblBar_MouseEnter(object sender, MouseEventArgs e)
        {
            tblBar.Background = Brushes.Gray;
        }

        private void tblBar_MouseLeave(object sender, MouseEventArgs e)
        {
            tblBar.Background = Brushes.Transparent;
        }

        /// <summary>
        /// Same toggle as the kg label, here between "bar" and "x", with the same 60 total width.
        /// </summary>
        private void tblBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (tblBar.Text == "x")
            {
                tbxPressureLoad.Width = 30;
                tblBar.Text = "bar";
                tblBar.Width = 30;
            }
            else
            {
                tbxPressureLoad.Width = 40;
                tblBar.Text = "x";
                tblBar.Width = 20;
            }
        }

        private void btnFlashProg_Click(object sender, RoutedEventArgs e)
        {
            ProgramFlash?.Invoke(this, EventArgs.Empty);
        }
    }
}
