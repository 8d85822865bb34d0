/*
 * Holds two small modal settings dialogs, each of which publishes its result through read-only
 * properties only when the user confirms with OK. LineWeightForm offers a fixed list of line
 * widths for a named print style and returns the chosen width in millimetres. NamingForm edits a
 * prefix, a zero-padded number length and a suffix, and redraws a live sample name whenever any of
 * the three inputs changes. In both dialogs the Cancel button closes the form through its
 * DialogResult without running any code, so the result properties keep their default values.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace FramePlot.UI
{
    /// <summary>
    /// Offers a fixed list of line widths; LineWidthMm is set only when OK is clicked and otherwise
    /// stays 0.
    /// </summary>
    public class LineWeightForm : Form
    {
        private readonly ComboBox _widths;
        /// <summary>
        /// Print-style name shown in the header and in the style row; a null value is replaced by a
        /// fixed default name in both places.
        /// </summary>
        private readonly string _style;
        public double LineWidthMm { get; private set; }

        public LineWeightForm(string style, double currentMm)
        {
            _style = style;
            Text = "选择打印线宽";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 255);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = Color.FromArgb(247, 247, 244);

            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 58;
            header.BackColor = Color.FromArgb(126, 158, 174);
            Controls.Add(header);

            Label title = new Label();
            title.Text = "修改<" + (style ?? "黑白.ctb") + ">的打印线宽";
            title.ForeColor = Color.White;
            title.Font = new Font(Font.FontFamily, 13f, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(18, 17);
            header.Controls.Add(title);

            Label hint = new Label();
            hint.Text = "选择后，所有颜色、所有线都按这个宽度打印。";
            hint.ForeColor = Color.FromArgb(90, 100, 104);
            hint.AutoSize = true;
            hint.Location = new Point(18, 78);
            Controls.Add(hint);

            Label widthLabel = new Label();
            widthLabel.Text = "线宽";
            widthLabel.AutoSize = true;
            widthLabel.Location = new Point(24, 121);
            Controls.Add(widthLabel);

            _widths = new ComboBox();
            _widths.DropDownStyle = ComboBoxStyle.DropDownList;
            _widths.Width = 170;
            _widths.Location = new Point(74, 117);
            double[] values = new double[] { .05, .10, .15, .20, .25, .30, .35, .40, .45, .50 };
            // Default selection is index 5 (0.30 mm), used when currentMm matches none of the
            // listed values.
            int selected = 5;
            for (int i = 0; i < values.Length; i++)
            {
                _widths.Items.Add(values[i].ToString("0.00", CultureInfo.InvariantCulture) + " mm");
                // Matches within 0.001 to absorb floating-point error. Example: currentMm 0.25
                // selects index 4; 0.27 matches nothing and leaves the default index 5.
                if (Math.Abs(values[i] - currentMm) < .001) selected = i;
            }
            // The clamp keeps the index inside the list even though the loop only produces values
            // from 0 to 9.
            _widths.SelectedIndex = Math.Max(0, Math.Min(values.Length - 1, selected));
            Controls.Add(_widths);
            Label unit = new Label();
            unit.Text = "mm";
            unit.AutoSize = true;
            unit.Location = new Point(252, 121);
            unit.ForeColor = Color.DimGray;
            Controls.Add(unit);

            Label styleLabel = new Label();
            styleLabel.Text = "打印样式";
            styleLabel.AutoSize = true;
            styleLabel.Location = new Point(24, 168);
            Controls.Add(styleLabel);
            Label styleValue = new Label();
            styleValue.Text = _style ?? "黑白.ctb";
            styleValue.AutoSize = true;
            styleValue.ForeColor = Color.FromArgb(18, 70, 104);
            styleValue.Font = new Font(Font, FontStyle.Bold);
            styleValue.Location = new Point(96, 168);
            Controls.Add(styleValue);

            Button cancel = new Button();
            cancel.Text = "取消";
            cancel.Size = new Size(82, 30);
            cancel.Location = new Point(222, 210);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);
            Button ok = new Button();
            ok.Text = "确定";
            ok.Size = new Size(82, 30);
            ok.Location = new Point(316, 210);
            // The OK button has no DialogResult of its own; OkClick sets the result after it has
            // stored the width.
            ok.Click += OkClick;
            Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void OkClick(object sender, EventArgs e)
        {
            // Recovers the number from the displayed item text. Example: "0.35 mm" becomes "0.35"
            // after the three-character suffix is removed.
            string text = Convert.ToString(_widths.SelectedItem);
            if (text != null && text.EndsWith(" mm", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(0, text.Length - 3).Trim();
            double value;
            // Items are written with the invariant culture, so the first parse normally succeeds.
            // The current-culture parse and the 0.30 fallback only apply if the text is not in
            // that form.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                !double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                value = .30;
            LineWidthMm = value;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>
    /// Edits the parts of a generated name: prefix, digit count and suffix. The result properties
    /// are filled only by OkClick.
    /// </summary>
    public class NamingForm : Form
    {
        private TextBox _prefixBox;
        private NumericUpDown _lengthBox;
        private TextBox _suffixBox;
        private Label _exampleLabel;

        public string Prefix { get; private set; }
        public int NumberLength { get; private set; }
        public string Suffix { get; private set; }

        public NamingForm(string prefix, int numberLength, string suffix)
        {
            Text = "命名规则";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 310);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            Font = new Font("Microsoft YaHei UI", 9f);
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Padding = new Padding(18, 16, 18, 12);
            root.ColumnCount = 3;
            root.RowCount = 6;
            // Three columns: a fixed label column, a stretching input column, and a fixed column
            // for the digit hint. The prefix, suffix and sample rows span the last two columns.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            // The note row takes all height left over after the four fixed rows and the 42-pixel
            // button row.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            Controls.Add(root);

            root.Controls.Add(MakeLabel("前缀"), 0, 0);
            _prefixBox = new TextBox();
            _prefixBox.Dock = DockStyle.Fill;
            _prefixBox.Text = prefix ?? string.Empty;
            // Subscribed only after the initial text is set, so no handler runs before
            // _exampleLabel exists. The same order is used for the length and suffix controls.
            _prefixBox.TextChanged += UpdateExample;
            root.Controls.Add(_prefixBox, 1, 0);
            root.SetColumnSpan(_prefixBox, 2);

            root.Controls.Add(MakeLabel("编号位数"), 0, 1);
            _lengthBox = new NumericUpDown();
            _lengthBox.Minimum = 1;
            _lengthBox.Maximum = 10;
            // The value is clamped to the control's own 1–10 range before assignment, so an
            // out-of-range stored setting does not throw. Example: 0 becomes 1, and 15 becomes 10.
            _lengthBox.Value = Math.Max(1, Math.Min(10, numberLength));
            _lengthBox.Width = 80;
            _lengthBox.ValueChanged += UpdateExample;
            root.Controls.Add(_lengthBox, 1, 1);
            Label lengthHint = new Label();
            lengthHint.Text = "1~10 位";
            lengthHint.ForeColor = Color.DimGray;
            lengthHint.AutoSize = true;
            lengthHint.TextAlign = ContentAlignment.MiddleLeft;
            root.Controls.Add(lengthHint, 2, 1);

            root.Controls.Add(MakeLabel("后缀"), 0, 2);
            _suffixBox = new TextBox();
            _suffixBox.Dock = DockStyle.Fill;
            _suffixBox.Text = suffix ?? string.Empty;
            _suffixBox.TextChanged += UpdateExample;
            root.Controls.Add(_suffixBox, 1, 2);
            root.SetColumnSpan(_suffixBox, 2);

            Label exampleTitle = new Label();
            exampleTitle.Text = "示例";
            exampleTitle.Font = new Font(Font, FontStyle.Bold);
            exampleTitle.TextAlign = ContentAlignment.MiddleLeft;
            exampleTitle.Dock = DockStyle.Fill;
            root.Controls.Add(exampleTitle, 0, 3);
            _exampleLabel = new Label();
            _exampleLabel.Dock = DockStyle.Fill;
            _exampleLabel.TextAlign = ContentAlignment.MiddleLeft;
            _exampleLabel.Font = new Font("Consolas", 11f);
            _exampleLabel.ForeColor = Color.FromArgb(0, 90, 160);
            root.Controls.Add(_exampleLabel, 1, 3);
            root.SetColumnSpan(_exampleLabel, 2);

            Label note = new Label();
            note.Text = "编号按当前排序顺序从 1 开始；前缀和后缀可以是中文、字母、数字、下划线等。\r\n修改排序方式后，编号会按新顺序重新生成。";
            note.ForeColor = Color.DimGray;
            note.Dock = DockStyle.Fill;
            note.TextAlign = ContentAlignment.TopLeft;
            root.Controls.Add(note, 0, 4);
            root.SetColumnSpan(note, 3);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            // With right-to-left flow, the first control added (Cancel) sits at the far right and
            // OK appears to its left.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.WrapContents = false;
            root.Controls.Add(buttons, 0, 5);
            root.SetColumnSpan(buttons, 3);
            Button cancel = new Button();
            cancel.Text = "取消";
            cancel.Width = 84;
            cancel.Height = 30;
            cancel.DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(cancel);
            Button ok = new Button();
            ok.Text = "确定";
            ok.Width = 84;
            ok.Height = 30;
            ok.Click += OkClick;
            buttons.Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = cancel;
            // Fills the sample once after every control exists, because none of the change
            // handlers fired during setup.
            UpdateExample(null, EventArgs.Empty);
        }

        private static Label MakeLabel(string text)
        {
            return new Label { Text = text, TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill };
        }

        /// <summary>
        /// Builds the sample for item number 1, zero-padded to the chosen width. Example: prefix
        /// "A", length 3, suffix "_B" gives "A001_B". The sample shows the text untrimmed, while
        /// OkClick trims it.
        /// </summary>
        private void UpdateExample(object sender, EventArgs e)
        {
            int len = (int)_lengthBox.Value;
            string number = "1".PadLeft(len, '0');
            _exampleLabel.Text = (_prefixBox.Text ?? string.Empty) + number + (_suffixBox.Text ?? string.Empty);
        }

        private void OkClick(object sender, EventArgs e)
        {
            // Leading and trailing spaces are trimmed from the prefix and suffix here, so the
            // stored value can differ from the sample shown.
            Prefix = _prefixBox.Text.Trim();
            NumberLength = (int)_lengthBox.Value;
            Suffix = _suffixBox.Text.Trim();
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
