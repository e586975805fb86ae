using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuavoLin.QuickSupport
{
    /// <summary>
    /// The small window at the top centre of the primary screen while a session runs: its text
    /// (a click raises the main window), End, and a button that collapses it to that button alone.
    /// </summary>
    internal class Indicator : Form
    {
        private readonly Label text = new Label { AutoSize = true, Cursor = Cursors.Hand, Margin = new Padding(6) };
        private readonly Button end = new Button { AutoSize = true, ForeColor = Color.Black, BackColor = Color.White };
        private readonly Button collapse = new Button { AutoSize = true, ForeColor = Color.Black, BackColor = Color.White };
        private string collapseLabel = "", expandLabel = "";
        private bool collapsed;

        public Indicator(Action onEnd, Action onOpen)
        {
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Color.FromArgb(11, 18, 32);
            ForeColor = Color.White;
            var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
            row.Controls.AddRange(new Control[] { text, end, collapse });
            Controls.Add(row);
            text.Click += (s, e) => onOpen();
            end.Click += (s, e) => onEnd();
            collapse.Click += (s, e) =>
            {
                collapsed = !collapsed;
                text.Visible = end.Visible = !collapsed;
                collapse.Text = collapsed ? expandLabel : collapseLabel;
            };
            SizeChanged += (s, e) => Place();
            Shown += (s, e) => Place();
        }

        // Shown without taking the focus from what the user is doing.
        protected override bool ShowWithoutActivation => true;

        public void SetText(string text, string endLabel, string collapseLabel, string expandLabel)
        {
            this.collapseLabel = collapseLabel ?? "";
            this.expandLabel = expandLabel ?? "";
            this.text.Text = text ?? "";
            end.Text = endLabel ?? "";
            collapse.Text = collapsed ? this.expandLabel : this.collapseLabel;
        }

        private void Place()
        {
            var area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Top);
        }
    }
}
