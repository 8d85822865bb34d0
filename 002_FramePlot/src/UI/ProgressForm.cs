/*
 * Shows a modal-less progress dialog for a batch print loop that runs on the UI thread. The caller
 * constructs it with the expected count, calls Report after each item, and polls CancelRequested
 * between items, because the Cancel button only raises a flag. Both Report and the Cancel handler
 * call Application.DoEvents, so clicks and repaints are processed while the caller's loop keeps
 * the thread busy. With ControlBox off there is no close button, so closing the form is left to
 * the caller.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FramePlot.UI
{
    public class ProgressForm : Form
    {
        private readonly Label _label;
        private readonly ProgressBar _bar;
        private readonly Button _cancel;
        /// <summary>
        /// Set only by CancelClick and never reset, so one click stays in effect for the rest of
        /// the run.
        /// </summary>
        private bool _cancelled;

        public bool CancelRequested { get { return _cancelled; } }

        public ProgressForm(int total)
        {
            Text = "正在批量打印";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(460, 146);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // Hides the title-bar close box so the user can stop the run only through the Cancel
            // button.
            ControlBox = false;
            ShowIcon = false;
            TopMost = true;
            Font = new Font("Microsoft YaHei UI", 9f);
            _label = new Label();
            _label.Text = "准备打印…";
            _label.AutoSize = false;
            _label.Location = new Point(16, 14);
            _label.Size = new Size(428, 22);
            Controls.Add(_label);
            _bar = new ProgressBar();
            _bar.Location = new Point(16, 40);
            _bar.Size = new Size(428, 24);
            _bar.Minimum = 0;
            // Keeps the range non-empty: a total of 0 still gives Maximum 1.
            _bar.Maximum = Math.Max(1, total);
            _bar.Value = 0;
            Controls.Add(_bar);
            _cancel = new Button();
            _cancel.Text = "取消";
            _cancel.Location = new Point(358, 82);
            _cancel.Size = new Size(86, 30);
            _cancel.Click += CancelClick;
            Controls.Add(_cancel);
            Label tip = new Label();
            tip.Text = "PDF 生成过程中请勿关闭 AutoCAD。";
            tip.ForeColor = Color.DimGray;
            tip.AutoSize = true;
            tip.Location = new Point(16, 88);
            Controls.Add(tip);
        }

        public void Report(PlotProgressInfo info)
        {
            // Returns quietly when there is nothing to show or the form has already been disposed
            // by the caller.
            if (info == null || IsDisposed) return;
            try
            {
                _label.Text = info.Message;
                // Maximum is updated before Value is clamped and assigned, so Value always lies
                // inside the current range. Example: Total 3 with Current 5 gives max 3 and value
                // 3; Total 0 gives max 1 and value 0.
                int max = Math.Max(1, info.Total);
                if (_bar.Maximum != max) _bar.Maximum = max;
                int value = Math.Max(0, Math.Min(max, info.Current));
                if (_bar.Value != value) _bar.Value = value;
                // Pumps pending window messages so the bar repaints and a Cancel click is handled
                // before the caller's next item.
                Application.DoEvents();
            }
            catch { }
        }

        private void CancelClick(object sender, EventArgs e)
        {
            _cancelled = true;
            // Disabling the button prevents repeat clicks while the current item finishes.
            _cancel.Enabled = false;
            _label.Text = "正在取消，等待当前图框打印结束…";
            Application.DoEvents();
        }
    }
}
