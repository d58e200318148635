// Stand-in for the CtLib library's TimeControl: three number boxes, hours : minutes : seconds.
using System;
using System.Windows.Controls;

namespace CtLib
{
    public class TimeControl : UserControl
    {
        private TextBox m_textBoxHours = new TextBox();
        private TextBox m_textBoxMinutes = new TextBox();
        private TextBox m_textBoxSeconds = new TextBox();

        public TimeControl()
        {
            StackPanel panel = new StackPanel();
            panel.Orientation = Orientation.Horizontal;
            AddBox(panel, m_textBoxHours, false);
            AddBox(panel, m_textBoxMinutes, true);
            AddBox(panel, m_textBoxSeconds, true);
            Content = panel;
            // A new control shows the time it was created at.
            DateTime dtNow = DateTime.Now;
            Hours = dtNow.Hour;
            Minutes = dtNow.Minute;
            Seconds = dtNow.Second;
        }
        public int Hours
        {
            get { return ReadBox(m_textBoxHours, 23); }
            set { m_textBoxHours.Text = string.Format("{0:00}", value); }
        }
        public int Minutes
        {
            get { return ReadBox(m_textBoxMinutes, 59); }
            set { m_textBoxMinutes.Text = string.Format("{0:00}", value); }
        }
        public int Seconds
        {
            get { return ReadBox(m_textBoxSeconds, 59); }
            set { m_textBoxSeconds.Text = string.Format("{0:00}", value); }
        }
        private static void AddBox(StackPanel panel, TextBox textBox, bool bSeparator)
        {
            if (bSeparator)
            {
                Label label = new Label();
                label.Content = ":";
                panel.Children.Add(label);
            }
            textBox.Width = 24;
            panel.Children.Add(textBox);
        }
        /// <summary>
        /// Text that is not a number reads 0, and a number is kept within 0 to nMax.
        /// </summary>
        private static int ReadBox(TextBox textBox, int nMax)
        {
            int nValue;
            if (!int.TryParse(textBox.Text, out nValue))
            {
                return 0;
            }
            return Math.Max(0, Math.Min(nMax, nValue));
        }
    }
}
