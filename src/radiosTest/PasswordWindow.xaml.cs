/*
 * Runs a modal PIN entry screen that shows a 5×5 grid of random digits. The valid 4-digit codes
 * come from fixed cells in the grid, so they are different each time the grid is drawn. Keys typed
 * on the digit row or numpad fill a masked box. When 4 digits are in, the box flashes red, green
 * or blue at 50 ms ticks. After the flashing, a wrong code redraws the grid and a right one closes
 * the window. GetUserLevel shows the window and maps the result to Guest, Admin or Distrib.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace radiosTeszt
{
    public partial class PasswordWindow : Window
    {
        private string adminPassword = "1234";
        private string distribPassword = "1234";
        private bool? admin = null;
        private System.Windows.Forms.Timer flashTimer = new System.Windows.Forms.Timer();
        private int flashCount = 0;
        private string word = "";
        private Random rnd = new Random();
        /// <summary>
        /// Indexed as [col, row]. Each label is placed 25 units apart from its neighbours, offset
        /// by (22, 15).
        /// </summary>
        private Label[,] grid = new Label[5, 5];

        public PasswordWindow()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            flashTimer.Interval = 50;
            flashTimer.Tick += flashTimer_Tick;

            for (int row = 0; row < 5; row++)
            {
                for (int col = 0; col < 5; col++)
                {
                    Label label = new Label
                    {
                        Content = "",
                        FontSize = 14,
                        Margin = new Thickness(22 + col * 25, 15 + row * 25, 0, 0)
                    };
                    gMain.Children.Add(label);
                    grid[col, row] = label;
                }
            }
            reset();
        }

        /// <summary>
        /// Blocks until the window closes. Escape, or closing without a match, leaves admin null,
        /// which gives Guest.
        /// </summary>
        public static UserLevel GetUserLevel()
        {
            PasswordWindow window = new PasswordWindow();
            window.ShowDialog();
            if (!window.admin.HasValue) return UserLevel.Guest;
            return window.admin.Value ? UserLevel.Admin : UserLevel.Distrib;
        }

        /// <summary>
        /// Stops any flashing and clears the input, then draws new digits and rebuilds both codes
        /// from them. The cell at col 0, row 2 is used by both codes: it is the second admin digit
        /// and the fourth distributor digit.
        /// </summary>
        private void reset()
        {
            flashTimer.Stop();
            flashCount = 0;
            admin = null;
            word = "";
            tbPass.Text = "";

            char[] adminChars = new char[4];
            char[] distribChars = new char[4];
            for (int row = 0; row < 5; row++)
            {
                for (int col = 0; col < 5; col++)
                {
                    int digit = rnd.Next(10);
                    grid[col, row].Content = digit.ToString();
                    char ch = Convert.ToChar(digit + '0');
                    if (col == 1 && row == 1) adminChars[0] = ch;
                    if (col == 0 && row == 2) adminChars[1] = ch;
                    if (col == 2 && row == 1) adminChars[2] = ch;
                    if (col == 1 && row == 0) adminChars[3] = ch;
                    if (col == 0 && row == 4) distribChars[0] = ch;
                    if (col == 0 && row == 0) distribChars[1] = ch;
                    if (col == 4 && row == 1) distribChars[2] = ch;
                    if (col == 0 && row == 2) distribChars[3] = ch;
                }
            }
            adminPassword = new string(adminChars);
            distribPassword = new string(distribChars);
        }

        private void winPasswordMatrix_KeyDown(object sender, KeyEventArgs e)
        {
            // Key presses are ignored while the result is flashing, so a new code cannot be typed
            // before the grid is redrawn.
            if (flashTimer.Enabled) return;

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
                return;
            }

            // Key names look like "D7" or "NumPad7", and both are reduced to "7". Other keys, such
            // as "Down" becoming "own", fail the single-digit check and are dropped.
            string key = e.Key.ToString();
            if (key.StartsWith("NumPad")) key = key.Remove(0, 6);
            if (key.StartsWith("D")) key = key.Remove(0, 1);
            if (key.Length != 1 || key[0] < '0' || key[0] > '9') return;

            word += key;
            while (word.Length > 4) word = word.Remove(word.Length - 1);

            string mask = "";
            for (int i = 0; i < 4; i++)
                mask += i < word.Length ? "*" : " ";
            tbPass.Text = mask;

            // The distributor check runs second. If an entry matches both codes, admin ends up
            // false, which means Distrib.
            if (word.Length == 4)
            {
                if (word == adminPassword) admin = true;
                if (word == distribPassword) admin = false;
                flashTimer.Start();
            }
        }

        /// <summary>
        /// Each tick alternates between setting a colour and clearing it, and each clearing counts
        /// one flash. After the fifth clearing, about ten ticks or 0.5 s, a failed entry redraws
        /// the grid and a match closes the window.
        /// </summary>
        private void flashTimer_Tick(object sender, EventArgs e)
        {
            if (tbPass.Background != null)
            {
                tbPass.Background = null;
                if (++flashCount == 5)
                {
                    if (!admin.HasValue) reset();
                    else Close();
                }
            }
            else if (!admin.HasValue)
                tbPass.Background = new SolidColorBrush(Colors.Red);
            else if (admin.Value)
                tbPass.Background = new SolidColorBrush(Colors.LimeGreen);
            else
                tbPass.Background = new SolidColorBrush(Colors.SkyBlue);
        }
    }
}
