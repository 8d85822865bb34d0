/*
 * Shows a modal dialog that lists the detected drawing frames in a grid. In it the user can untick
 * frames, override paper and scale per row through pop-up menus, rename and re-sort the frames,
 * and choose plot style, margin, merging and output folder. The constructor builds the controls,
 * loads saved settings, applies the naming rule and fills the grid, in that order. Each grid row
 * keeps its FrameItem in Tag, and the _loading flag mutes change events while the form writes
 * cells itself. Print checks the rows, makes file names unique, builds Options and saves settings
 * before closing with OK, while Retry asks the caller to select frames again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FramePlot.UI
{
    /// <summary>
    /// After the dialog closes, the caller reads Frames, Options and SelectionOrderRequested. An OK
    /// result means Options has been filled. A Retry result comes from either the reselect button
    /// or the selection-order sort mode, and SelectionOrderRequested tells the two apart.
    /// </summary>
    public class BatchPlotForm : Form
    {
        private readonly Document _doc;
        /// <summary>
        /// Holds the list passed in, or an empty list when null was passed, and sorting and
        /// renaming change it in place. PrintClick replaces it with the list it builds from the
        /// grid rows.
        /// </summary>
        private List<FrameItem> _items;
        private readonly AppSettings _settings;
        /// <summary>
        /// May be null. When present, Update is called with the whole item list after every change
        /// to names, order, paper or scale.
        /// </summary>
        private readonly FrameHighlightSession _highlight;
        private DataGridView _grid;
        private ComboBox _styleCombo;
        private Button _styleEditButton;
        private Image _styleIcon;
        private ComboBox _outputModeCombo;
        private ComboBox _formatCombo;
        private NumericUpDown _marginBox;
        private CheckBox _mergeCheck;
        private CheckBox _keepCheck;
        private TextBox _pathBox;
        private Button _browseButton;
        private Button _printButton;
        private Button _cancelButton;
        private Button _reselectButton;
        private Button _nameButton;
        private Button _sortButton;
        private CheckBox _openPdfCheck;
        private Button _toggleButton;
        private Label _statusLabel;
        /// <summary>
        /// True while the form writes cells itself, so that GridCellValueChanged ignores those
        /// writes and does not write them back into the items.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// The naming and sort state starts from the saved settings, is changed by NamingClick and
        /// SortClick, and is written back and saved in PrintClick.
        /// </summary>
        private string _namePrefix;
        private string _nameSuffix;
        private int _numberLength;
        private string _sortMode;
        /// <summary>
        /// The thumbnail bitmaps shown in the Preview column belong to this form. They are disposed
        /// each time the grid is refilled and when the form is disposed.
        /// </summary>
        private readonly List<Image> _thumbs = new List<Image>();
        /// <summary>
        /// The most recent paper or scale pop-up menu, kept so that it can be disposed when the
        /// next one opens or when the form closes.
        /// </summary>
        private ContextMenuStrip _cellMenu;

        /// <summary>
        /// After OK this holds one entry per grid row, unticked rows included, so callers must
        /// check each item's Selected flag.
        /// </summary>
        public List<FrameItem> Frames { get { return _items; } }
        /// <summary>
        /// Stays null until PrintClick succeeds. Cancel and Retry leave it unset.
        /// </summary>
        public PlotOptions Options { get; private set; }
        /// <summary>
        /// Set only when the sort dialog returns the selection-order mode. The form then closes
        /// with Retry so that the caller can collect frames in the order the user picks them.
        /// </summary>
        public bool SelectionOrderRequested { get; private set; }

        /// <summary>
        /// Chains to the main constructor with no highlight session, so every highlight update is
        /// skipped.
        /// </summary>
        public BatchPlotForm(Document doc, List<FrameItem> items)
            : this(doc, items, null)
        {
        }

        public BatchPlotForm(Document doc, List<FrameItem> items, FrameHighlightSession highlight)
        {
            _doc = doc;
            _highlight = highlight;
            // A null list becomes an empty one, so the count label and every loop over _items
            // still work.
            _items = items ?? new List<FrameItem>();
            _settings = AppSettings.Load();
            // Any failure while loading the embedded icon is swallowed, so the form still opens
            // without it.
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ChemToolbox.Logo.ico"))
                    if (stream != null) Icon = new Icon(stream);
            }
            catch { }
            _namePrefix = _settings.NamePrefix;
            // When no prefix is saved, the drawing's file name is used. For example, a document
            // named Plant.dwg gives the prefix Plant_, and an empty base name falls back to a
            // fixed default prefix.
            if (string.IsNullOrWhiteSpace(_namePrefix))
            {
                string baseName = Path.GetFileNameWithoutExtension(doc.Name);
                _namePrefix = string.IsNullOrWhiteSpace(baseName) ? "图框_" : baseName + "_";
            }
            _nameSuffix = _settings.NameSuffix;
            // The saved digit count is clamped to the range 1 to 10, so 0 becomes 1 and 15 becomes
            // 10.
            _numberLength = Math.Max(1, Math.Min(10, _settings.NumberLength));
            _sortMode = string.IsNullOrEmpty(_settings.SortMode) ? "从左到右，从上到下" : _settings.SortMode;
            // BuildUi must run first because LoadSettings fills the controls it creates.
            // ApplyNameAndSort(false) renames the items without reordering them, and PopulateGrid
            // then shows the renamed items.
            BuildUi();
            LoadSettings();
            ApplyNameAndSort(false);
            PopulateGrid();
        }

        /// <summary>
        /// Creates every control in code. The layout has a header row, the frame grid, a two-line
        /// output settings group, and a bottom bar holding the status text and the action buttons.
        /// </summary>
        private void BuildUi()
        {
            Text = "化工工具箱  ·  批量打印至文件";
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            // 窗口 1160x710（DPI 96）
            ClientSize = new Size(1160, 710);
            MinimumSize = new Size(1040, 640);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = SystemColors.Control;
            ShowIcon = false;
            MaximizeBox = false;
            MinimizeBox = false;

            // Four rows: a 38-pixel header, the grid taking all remaining height, a 112-pixel
            // settings group and a 52-pixel button bar. Only the grid grows when the window is
            // resized.
            var root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 4;
            // 整体边距很小、间距紧凑，保证各行都能显示
            root.Padding = new Padding(10, 8, 10, 8);
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));   // 表头：识别数 + 全选
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));    // 项目表
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));   // 输出区
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));    // 提示 + 按钮
            Controls.Add(root);

            // 顶部：识别数 + 全选按钮
            var header = new Panel();
            header.Dock = DockStyle.Fill;
            var count = new Label();
            count.AutoSize = true;
            // The count is fixed when the form is built and is not refreshed when rows are added
            // or removed later.
            count.Text = "已识别 " + _items.Count + " 个图框";
            count.Font = new Font(Font.FontFamily, 10.5F, FontStyle.Bold);
            count.Location = new Point(2, 8);
            header.Controls.Add(count);

            var hint = new Label();
            hint.AutoSize = true;
            hint.ForeColor = Color.DimGray;
            hint.Text = "取消勾选可跳过；单击预览列看打印效果；纸张/比例显示的是自动识别结果。";
            hint.Location = new Point(160, 10);
            header.Controls.Add(hint);

            _toggleButton = new Button();
            _toggleButton.Text = "全选 / 全不选";
            _toggleButton.Size = new Size(110, 28);
            _toggleButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // At this point the header has not yet been docked, so its width is a default value.
            // The Resize handler below moves the button so that it stays 2 pixels from the right
            // edge once layout runs.
            _toggleButton.Location = new Point(header.Width - 112, 3);
            _toggleButton.Click += ToggleAllClick;
            header.Resize += delegate { _toggleButton.Left = header.Width - _toggleButton.Width - 2; };
            header.Controls.Add(_toggleButton);
            root.Controls.Add(header, 0, 0);

            // 项目清单：文件名列根据面板宽度自动拉伸
            _grid = new DataGridView();
            _grid.Dock = DockStyle.Fill;
            _grid.BackgroundColor = Color.White;
            _grid.BorderStyle = BorderStyle.FixedSingle;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.RowHeadersVisible = false;
            _grid.MultiSelect = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // With EditOnEnter, a click on a check box starts an edit at once, and
            // GridDirtyStateChanged then commits it so the value change is raised immediately.
            _grid.EditMode = DataGridViewEditMode.EditOnEnter;
            _grid.AutoGenerateColumns = false;
            _grid.ColumnHeadersHeight = 38;
            _grid.RowTemplate.Height = 46;
            _grid.GridColor = Color.Gainsboro;
            _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            _grid.EnableHeadersVisualStyles = false;
            _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(246, 246, 246);
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font(Font, FontStyle.Bold);
            _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(204, 228, 247);
            _grid.DefaultCellStyle.SelectionForeColor = Color.Black;
            _grid.DefaultCellStyle.Padding = new Padding(2, 0, 2, 0);
            _grid.CellValueChanged += GridCellValueChanged;
            _grid.CurrentCellDirtyStateChanged += GridDirtyStateChanged;
            _grid.CellClick += GridCellClick;
            _grid.ShowCellToolTips = true;
            // The empty handler stops the grid from showing its default error dialog when a cell
            // value cannot be shown or parsed.
            _grid.DataError += delegate { };
            root.Controls.Add(_grid, 0, 1);

            // The columns are added after the grid exists. Their Name values are used as string
            // keys throughout the form.
            BuildGridColumns();

            // 输出设置区：分两行，避免与图框项目太近
            var group = new GroupBox();
            group.Text = "输出设置";
            group.Dock = DockStyle.Fill;
            group.Padding = new Padding(8, 6, 8, 6);
            root.Controls.Add(group, 0, 2);

            var outer = new TableLayoutPanel();
            outer.Dock = DockStyle.Fill;
            outer.ColumnCount = 1;
            outer.RowCount = 2;
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            group.Controls.Add(outer);

            // The first settings line flows left to right without wrapping, so controls past the
            // right edge are clipped rather than moved to a new line.
            var firstLine = new FlowLayoutPanel();
            firstLine.Dock = DockStyle.Fill;
            firstLine.WrapContents = false;
            firstLine.AutoScroll = false;
            outer.Controls.Add(firstLine, 0, 0);
            AddLabel(firstLine, "打印样式");
            _styleCombo = new ComboBox();
            _styleCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            _styleCombo.Width = 146;
            firstLine.Controls.Add(_styleCombo);
            _styleEditButton = new Button();
            _styleIcon = MakePencilIcon();
            _styleEditButton.Image = _styleIcon;
            _styleEditButton.ImageAlign = ContentAlignment.MiddleCenter;
            _styleEditButton.Width = 30;
            _styleEditButton.Height = 25;
            _styleEditButton.Margin = new Padding(2, 3, 3, 0);
            _styleEditButton.Click += StyleEditClick;
            ToolTip styleTip = new ToolTip();
            styleTip.SetToolTip(_styleEditButton, "编辑打印样式表（CTB）");
            firstLine.Controls.Add(_styleEditButton);
            AddSpacer(firstLine, 8);
            AddLabel(firstLine, "周边留白");
            _marginBox = new NumericUpDown();
            _marginBox.Minimum = 0;
            _marginBox.Maximum = 50;
            _marginBox.DecimalPlaces = 0;
            // This starting value is replaced by the saved margin in LoadSettings.
            _marginBox.Value = 3;
            _marginBox.Width = 52;
            firstLine.Controls.Add(_marginBox);
            AddLabel(firstLine, "mm");
            AddSpacer(firstLine, 12);
            AddLabel(firstLine, "输出格式");
            _formatCombo = new ComboBox();
            _formatCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            _formatCombo.Items.Add("PDF");
            _formatCombo.SelectedIndex = 0;
            _formatCombo.Width = 64;
            firstLine.Controls.Add(_formatCombo);
            AddSpacer(firstLine, 12);
            _mergeCheck = new CheckBox();
            _mergeCheck.Text = "合并为一个 PDF";
            _mergeCheck.AutoSize = true;
            // The keep-single-pages box can only be used while merging is ticked, and MergeChanged
            // keeps the two in step.
            _mergeCheck.Checked = true;
            _mergeCheck.CheckedChanged += MergeChanged;
            firstLine.Controls.Add(_mergeCheck);
            _keepCheck = new CheckBox();
            _keepCheck.Text = "保留单页";
            _keepCheck.AutoSize = true;
            _keepCheck.Enabled = false;
            firstLine.Controls.Add(_keepCheck);
            _openPdfCheck = new CheckBox();
            _openPdfCheck.Text = "完成后自动打开 PDF";
            _openPdfCheck.AutoSize = true;
            _openPdfCheck.Checked = true;
            firstLine.Controls.Add(_openPdfCheck);

            // The second line uses fixed columns for the label, the mode combo and the browse
            // button, and gives all remaining width to the path text box.
            var secondLine = new TableLayoutPanel();
            secondLine.Dock = DockStyle.Fill;
            secondLine.ColumnCount = 4;
            secondLine.RowCount = 1;
            secondLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
            secondLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            secondLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            secondLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
            outer.Controls.Add(secondLine, 0, 1);
            var pathLabel = new Label();
            pathLabel.Text = "存储路径";
            pathLabel.TextAlign = ContentAlignment.MiddleLeft;
            pathLabel.Dock = DockStyle.Fill;
            secondLine.Controls.Add(pathLabel, 0, 0);
            _outputModeCombo = new ComboBox();
            _outputModeCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            // The index order matters: 0 is the source folder, 1 is a PDF subfolder of it, and 2
            // is a custom folder. UpdatePathState, PrintClick and the saved OutputMode all rely on
            // these indices.
            _outputModeCombo.Items.Add("源文件路径");
            _outputModeCombo.Items.Add("源文件路径/PDF");
            _outputModeCombo.Items.Add("自定义路径");
            _outputModeCombo.SelectedIndex = 0;
            _outputModeCombo.Dock = DockStyle.Fill;
            _outputModeCombo.SelectedIndexChanged += OutputModeChanged;
            secondLine.Controls.Add(_outputModeCombo, 1, 0);
            _pathBox = new TextBox();
            _pathBox.Dock = DockStyle.Fill;
            _pathBox.Margin = new Padding(3, 4, 3, 4);
            secondLine.Controls.Add(_pathBox, 2, 0);
            _browseButton = new Button();
            _browseButton.Text = "浏览…";
            _browseButton.Dock = DockStyle.Fill;
            _browseButton.Click += BrowseClick;
            secondLine.Controls.Add(_browseButton, 3, 0);

            // 底部左侧：操作提示
            var bottom = new Panel();
            bottom.Dock = DockStyle.Fill;
            root.Controls.Add(bottom, 0, 3);
            _statusLabel = new Label();
            _statusLabel.AutoSize = false;
            _statusLabel.Dock = DockStyle.Left;
            _statusLabel.Width = 290;
            _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            _statusLabel.ForeColor = Color.DimGray;
            _statusLabel.Text = "提示：图框可以是闭合矩形多段线，也可以是带属性的图框块。";
            bottom.Controls.Add(_statusLabel);

            // 底部右侧：打印 / 取消 / 操作按钮
            var rightBottom = new FlowLayoutPanel();
            rightBottom.Dock = DockStyle.Right;
            // With RightToLeft flow, the first button added appears rightmost. The buttons read,
            // from the right: Cancel, Print, Sort, Naming, Reselect.
            rightBottom.FlowDirection = FlowDirection.RightToLeft;
            rightBottom.WrapContents = false;
            rightBottom.Width = 760;
            bottom.Controls.Add(rightBottom);

            _cancelButton = MakeButton("取消", 78);
            // Closes with Cancel and leaves Options null.
            _cancelButton.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            rightBottom.Controls.Add(_cancelButton);

            _printButton = MakeButton("打印", 96);
            _printButton.Font = new Font(Font, FontStyle.Bold);
            _printButton.Click += PrintClick;
            rightBottom.Controls.Add(_printButton);

            _sortButton = MakeButton("排序方式", 104);
            _sortButton.Click += SortClick;
            rightBottom.Controls.Add(_sortButton);

            _nameButton = MakeButton("命名规则", 104);
            _nameButton.Click += NamingClick;
            rightBottom.Controls.Add(_nameButton);

            _reselectButton = MakeButton("重新框选", 120);
            // Closes with Retry while SelectionOrderRequested stays false, which marks a plain
            // request to select frames again.
            _reselectButton.Click += delegate { DialogResult = DialogResult.Retry; Close(); };
            rightBottom.Controls.Add(_reselectButton);

            // Enter runs PrintClick and Esc acts as the cancel button.
            AcceptButton = _printButton;
            CancelButton = _cancelButton;
        }

        /// <summary>
        /// Builds the nine columns. Their Name values (No, Preview, FileName, Delete, Paper, Scale,
        /// PaperSize, DrawingSize, Note) are the keys used when reading and writing cells.
        /// </summary>
        private void BuildGridColumns()
        {
            // 序号等列居中；文件名列填充剩余宽度，保证“文件名 / 纸张 / 比例”不重叠
            var num = new DataGridViewTextBoxColumn();
            num.HeaderText = "序号";
            num.Name = "No";
            num.Width = 58;
            num.MinimumWidth = 58;
            num.ReadOnly = true;
            num.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            num.HeaderCell.Style.WrapMode = DataGridViewTriState.False;
            _grid.Columns.Add(num);

            var preview = new DataGridViewImageColumn();
            preview.HeaderText = "预览";
            preview.Name = "Preview";
            preview.Width = 64;
            preview.ReadOnly = true;
            preview.ImageLayout = DataGridViewImageCellLayout.Zoom;
            _grid.Columns.Add(preview);

            var name = new DataGridViewTextBoxColumn();
            name.HeaderText = "文件名";
            name.Name = "FileName";
            name.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // FileName and Note are the only Fill columns. Leftover width is shared between them
            // in the ratio 34 to 30, and neither drops below 180 pixels.
            name.FillWeight = 34;
            name.MinimumWidth = 180;
            _grid.Columns.Add(name);

            // A checked Delete cell means the frame is skipped. It is always the inverse of
            // FrameItem.Selected.
            var del = new DataGridViewCheckBoxColumn();
            del.HeaderText = "删除";
            del.Name = "Delete";
            del.Width = 48;
            del.FalseValue = false;
            del.TrueValue = true;
            _grid.Columns.Add(del);

            var paper = new DataGridViewTextBoxColumn();
            paper.HeaderText = "纸张";
            paper.Name = "Paper";
            paper.Width = 82;
            // 点击具体单元格才出现下拉菜单，因此不能开启整格可编辑。
            paper.ReadOnly = true;
            paper.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            // The left padding shifts the centred text right, leaving room on the left of the
            // cell.
            paper.DefaultCellStyle.Padding = new Padding(28, 0, 0, 0);
            paper.CellTemplate.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            paper.CellTemplate.Style.Padding = new Padding(28, 0, 0, 0);
            _grid.Columns.Add(paper);

            var scale = new DataGridViewTextBoxColumn();
            scale.HeaderText = "比例";
            scale.Name = "Scale";
            scale.Width = 100;
            scale.ReadOnly = true;
            scale.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            scale.DefaultCellStyle.Padding = new Padding(36, 0, 0, 0);
            scale.CellTemplate.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            scale.CellTemplate.Style.Padding = new Padding(36, 0, 0, 0);
            _grid.Columns.Add(scale);

            var paperSize = new DataGridViewTextBoxColumn();
            paperSize.HeaderText = "纸张尺寸";
            paperSize.Name = "PaperSize";
            paperSize.Width = 112;
            paperSize.ReadOnly = true;
            paperSize.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _grid.Columns.Add(paperSize);

            var drawing = new DataGridViewTextBoxColumn();
            drawing.HeaderText = "图面尺寸";
            drawing.Name = "DrawingSize";
            drawing.Width = 112;
            drawing.ReadOnly = true;
            drawing.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _grid.Columns.Add(drawing);

            var note = new DataGridViewTextBoxColumn();
            note.HeaderText = "备注";
            note.Name = "Note";
            note.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            note.FillWeight = 30;
            note.MinimumWidth = 180;
            note.ReadOnly = true;
            _grid.Columns.Add(note);
        }

        private static Button MakeButton(string text, int width)
        {
            // Every action button has a height of 34, so the buttons line up inside the 52-pixel
            // bottom row.
            return new Button { Text = text, Width = width, Height = 34, Margin = new Padding(4, 4, 3, 4) };
        }

        private static void AddLabel(Control parent, string text)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            // The 8-pixel top margin lowers the label so its text lines up with the combo boxes
            // beside it in the flow panel.
            label.Margin = new Padding(3, 8, 3, 0);
            parent.Controls.Add(label);
        }

        private static void AddSpacer(Control parent, int width)
        {
            // A 1-pixel-high empty panel used only as a horizontal gap of the given width in a
            // flow panel.
            Panel spacer = new Panel();
            spacer.Width = width;
            spacer.Height = 1;
            parent.Controls.Add(spacer);
        }

        /// <summary>
        /// Copies the saved settings into the controls. The style list comes from the plot settings
        /// validator, and if the list is empty or the lookup throws, fixed fallback style names are
        /// used instead.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                StringCollectionFallback styles = GetStyleNames();
                foreach (string name in styles.Names)
                    _styleCombo.Items.Add(name);
                // An empty list gives three fallback names. An exception anywhere in this block
                // gives just one, in the catch below.
                if (styles.Names.Count == 0)
                {
                    _styleCombo.Items.Add("monochrome.ctb");
                    _styleCombo.Items.Add("acad.ctb");
                    _styleCombo.Items.Add("grayscale.ctb");
                }
                // The saved style is matched without regard to case, and the first entry is used
                // when nothing matches.
                SelectComboText(_styleCombo, _settings.StyleSheet);
                if (_styleCombo.SelectedIndex < 0 && _styleCombo.Items.Count > 0) _styleCombo.SelectedIndex = 0;
            }
            catch
            {
                _styleCombo.Items.Add("monochrome.ctb");
                _styleCombo.SelectedIndex = 0;
            }
            // The saved margin is clamped to the box's range, so a saved value of 80 shows as 50
            // and a negative value shows as 0.
            _marginBox.Value = Clamp((decimal)_settings.MarginMm, _marginBox.Minimum, _marginBox.Maximum);
            _mergeCheck.Checked = _settings.MergePdf;
            _keepCheck.Checked = _settings.KeepSinglePages;
            _openPdfCheck.Checked = _settings.OpenPdf;
            // A saved mode outside 0 to 2 is clamped, so a corrupt value of 7 selects the
            // custom-path mode.
            _outputModeCombo.SelectedIndex = Math.Max(0, Math.Min(2, _settings.OutputMode));
            // A blank custom folder defaults to the desktop. This changes only the in-memory
            // settings object until Save is called.
            _settings.CustomOutputDir = string.IsNullOrWhiteSpace(_settings.CustomOutputDir)
                ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                : _settings.CustomOutputDir;
            // Both handlers are called directly because setting Checked or SelectedIndex to its
            // current value raises no event. Without these calls the dependent controls could stay
            // out of step with the loaded values.
            MergeChanged(null, EventArgs.Empty);
            UpdatePathState();
        }

        /// <summary>
        /// Rebuilds every row from _items, numbering them from 1 in list order. The old rows are
        /// cleared before their thumbnails are disposed, so the grid never paints a disposed image.
        /// </summary>
        private void PopulateGrid()
        {
            _loading = true;
            try
            {
                _grid.Rows.Clear();
                ClearThumbs();
                for (int i = 0; i < _items.Count; i++)
                {
                    FrameItem item = _items[i];
                    Image thumb = MakeThumb(item);
                    _thumbs.Add(thumb);
                    int idx = _grid.Rows.Add();
                    DataGridViewRow row = _grid.Rows[idx];
                    row.Tag = item;
                    row.Cells["No"].Value = i + 1;
                    row.Cells["Preview"].Value = thumb;
                    row.Cells["FileName"].Value = item.FileName;
                    // The Delete check mirrors the item's selection inversely.
                    row.Cells["Delete"].Value = !item.Selected;
                    // A fixed paper name is shown when one is known. Otherwise the mode is shown,
                    // so a detected A3 appears as A3 and an unknown paper shows the current mode.
                    string paper = string.IsNullOrEmpty(item.PaperName) || item.PaperName == "自动" ? item.PaperMode : item.PaperName;
                    row.Cells["Paper"].Value = paper;
                    row.Cells["Scale"].Value = string.IsNullOrEmpty(item.ScaleText) ? item.ScaleMode : item.ScaleText;
                    row.Cells["Paper"].Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    row.Cells["Scale"].Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    row.Cells["PaperSize"].Value = PaperSizeText(item);
                    row.Cells["DrawingSize"].Value = item.DrawingSizeText;
                    row.Cells["Note"].Value = item.Note;
                    row.Cells["Paper"].ToolTipText = "自动识别纸张；可改为固定 A0~A4";
                    row.Cells["Scale"].ToolTipText = "自动识别比例；可改为固定比例或“适合图纸”";
                    row.Cells["Preview"].ToolTipText = "点击查看该图框的打印预览";
                }
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Returns the automatic marker when no paper is known. Otherwise it combines name and
        /// size, so A3 at 420 by 297 mm gives A3 420×297.
        /// </summary>
        private static string PaperSizeText(FrameItem item)
        {
            if (string.IsNullOrEmpty(item.PaperName) || item.PaperName == "自动")
                return "自动";
            return item.PaperName + " " + Format(item.PaperWidthMm) + "×" + Format(item.PaperHeightMm);
        }

        private static string Format(double value)
        {
            // Values within 0.001 of a whole number print without decimals, so 210.0004 gives 210.
            // Other values keep one decimal place, so 210.4 gives 210.4.
            if (Math.Abs(value - Math.Round(value)) < 0.001) return Math.Round(value).ToString("0");
            return value.ToString("0.#");
        }

        /// <summary>
        /// Commits check box and combo box edits as soon as the cell becomes dirty. This makes
        /// CellValueChanged fire on the click itself rather than when the user leaves the cell.
        /// </summary>
        private void GridDirtyStateChanged(object sender, EventArgs e)
        {
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell != null)
                if (_grid.CurrentCell is DataGridViewCheckBoxCell || _grid.CurrentCell is DataGridViewComboBoxCell)
                    _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }

        /// <summary>
        /// Only the Delete column writes back into the item. Writes made by the form itself and
        /// header-row events are ignored, and conversion failures are swallowed so that a bad cell
        /// value leaves the item unchanged.
        /// </summary>
        private void GridCellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (_loading || e.RowIndex < 0) return;
            DataGridViewRow row = _grid.Rows[e.RowIndex];
            FrameItem item = row.Tag as FrameItem;
            if (item == null) return;
            try
            {
                if (e.ColumnIndex == _grid.Columns["Delete"].Index)
                {
                    item.Selected = !Convert.ToBoolean(row.Cells["Delete"].Value ?? false);
                    return;
                }
                // 纸张与比例由下拉菜单设置，不使用单元格内文字编辑。
            }
            catch { }
        }

        /// <summary>
        /// Recomputes the item's paper, scale and sizes from its current modes using the drawing's
        /// millimetres per unit. It then refreshes the five derived cells under _loading, so those
        /// writes are not handled as user edits.
        /// </summary>
        private void Recalculate(FrameItem item, DataGridViewRow row)
        {
            FrameCalculator.Apply(item, UnitsHelper.MillimetersPerUnit(_doc.Database));
            _loading = true;
            try
            {
                string paper = string.IsNullOrEmpty(item.PaperName) || item.PaperName == "自动" ? item.PaperMode : item.PaperName;
                row.Cells["Paper"].Value = paper;
                row.Cells["Scale"].Value = string.IsNullOrEmpty(item.ScaleText) ? item.ScaleMode : item.ScaleText;
                row.Cells["PaperSize"].Value = PaperSizeText(item);
                row.Cells["DrawingSize"].Value = item.DrawingSizeText;
                row.Cells["Note"].Value = item.Note;
            }
            finally
            {
                _loading = false;
            }
        }

        private void MergeChanged(object sender, EventArgs e)
        {
            // Unticking merge also clears keep-single-pages, so that option is never left on while
            // disabled.
            _keepCheck.Enabled = _mergeCheck.Checked;
            if (!_mergeCheck.Checked) _keepCheck.Checked = false;
        }

        private void OutputModeChanged(object sender, EventArgs e)
        {
            UpdatePathState();
        }

        /// <summary>
        /// The two source modes show the computed default folder in a read-only box, with a PDF
        /// subfolder added for mode 1. Custom mode restores the saved custom folder only when
        /// coming from read-only or when the box is blank, so text the user has typed is kept.
        /// </summary>
        private void UpdatePathState()
        {
            bool useSource = _outputModeCombo.SelectedIndex == 0 || _outputModeCombo.SelectedIndex == 1;
            if (useSource)
            {
                _pathBox.ReadOnly = true;
                _pathBox.BackColor = SystemColors.Control;
                string defaultPath = PlotService.GetDefaultOutputDir(_doc);
                if (_outputModeCombo.SelectedIndex == 1)
                    defaultPath = Path.Combine(defaultPath, "PDF");
                _pathBox.Text = defaultPath;
            }
            else
            {
                if (_pathBox.ReadOnly || string.IsNullOrWhiteSpace(_pathBox.Text))
                    _pathBox.Text = _settings.CustomOutputDir;
                _pathBox.ReadOnly = false;
                _pathBox.BackColor = Color.White;
            }
            _browseButton.Enabled = !useSource;
        }

        /// <summary>
        /// Choosing a folder switches to custom mode. The mode is set before the text because the
        /// index change runs UpdatePathState, which would otherwise overwrite the chosen path with
        /// the saved custom folder.
        /// </summary>
        private void BrowseClick(object sender, EventArgs e)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "选择批量打印 PDF 的输出文件夹";
                if (Directory.Exists(_pathBox.Text)) dlg.SelectedPath = _pathBox.Text;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _outputModeCombo.SelectedIndex = 2;
                    _pathBox.Text = dlg.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Opens the line weight editor for the selected style, or a default style name when none
        /// is selected. Unlike the other options, an accepted line weight is saved at once instead
        /// of waiting for Print.
        /// </summary>
        private void StyleEditClick(object sender, EventArgs e)
        {
            string style = Convert.ToString(_styleCombo.SelectedItem);
            if (string.IsNullOrWhiteSpace(style)) style = "黑白.ctb";
            using (var form = new LineWeightForm(style, _settings.LineWeightMm))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                _settings.LineWeightMm = form.LineWidthMm;
                _settings.Save();
            }
        }

        private void ToggleAllClick(object sender, EventArgs e)
        {
            // If any row is still kept, every row is marked for deletion. Only when all rows are
            // already marked are they all kept again, so with 3 rows of which 1 is kept, one click
            // marks all 3.
            bool select = false;
            foreach (DataGridViewRow row in _grid.Rows)
                if (!Convert.ToBoolean(row.Cells["Delete"].Value ?? false)) { select = true; break; }
            // Both the cells and the items are set here directly, so _loading stops
            // GridCellValueChanged from repeating the work for each row.
            _loading = true;
            try
            {
                foreach (DataGridViewRow row in _grid.Rows)
                {
                    row.Cells["Delete"].Value = select;
                    FrameItem item = row.Tag as FrameItem;
                    if (item != null) item.Selected = !select;
                }
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Sorting is optional, but renaming always runs afterwards, so the numbers in the names
        /// follow the current list order.
        /// </summary>
        private void ApplyNameAndSort(bool applySort)
        {
            if (applySort) FrameSorter.SortByMode(_items, _sortMode);
            FrameSorter.ApplyNameRule(_items, _namePrefix, _numberLength, _nameSuffix);
        }

        /// <summary>
        /// Applies a new prefix, digit count and suffix to every item without reordering. The
        /// settings object is updated in memory only and is saved later by PrintClick.
        /// </summary>
        private void NamingClick(object sender, EventArgs e)
        {
            using (var form = new NamingForm(_namePrefix, _numberLength, _nameSuffix))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                _namePrefix = form.Prefix;
                _numberLength = form.NumberLength;
                _nameSuffix = form.Suffix;
                ApplyNameAndSort(false);
                _settings.NamePrefix = _namePrefix;
                _settings.NumberLength = _numberLength;
                _settings.NameSuffix = _nameSuffix;
                if (_highlight != null) _highlight.Update(_items);
                // The grid is rebuilt because every file name may have changed.
                PopulateGrid();
            }
        }

        /// <summary>
        /// A normal mode re-sorts and renames the items and refills the grid. The selection-order
        /// mode instead closes the form with Retry and leaves _sortMode unchanged.
        /// </summary>
        private void SortClick(object sender, EventArgs e)
        {
            using (var form = new SortForm(_sortMode))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                if (string.Equals(form.SelectedMode, "按选择的顺序", StringComparison.Ordinal))
                {
                    SelectionOrderRequested = true;
                    DialogResult = DialogResult.Retry;
                    Close();
                    return;
                }
                _sortMode = form.SelectedMode;
                _settings.SortMode = _sortMode;
                ApplyNameAndSort(true);
                if (_highlight != null) _highlight.Update(_items);
                PopulateGrid();
            }
        }

        private void GridCellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Clicks on headers or outside cells come with a negative index and are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string col = _grid.Columns[e.ColumnIndex].Name;
            if (col == "Preview")
                PreviewRow(e.RowIndex);
            else if (col == "Paper")
                ShowPaperMenu(e.RowIndex, e.ColumnIndex);
            else if (col == "Scale")
                ShowScaleMenu(e.RowIndex, e.ColumnIndex);
        }

        /// <summary>
        /// Lists each paper mode, ticking the item's current one. Choosing a mode stores it,
        /// recalculates that row and refreshes the highlight. Each handler captures its own item,
        /// row and mode.
        /// </summary>
        private void ShowPaperMenu(int rowIndex, int columnIndex)
        {
            DataGridViewRow row = _grid.Rows[rowIndex];
            FrameItem item = row.Tag as FrameItem;
            if (item == null) return;
            var menu = new ContextMenuStrip();
            foreach (string mode in PaperCatalog.PaperModes)
            {
                var menuItem = new ToolStripMenuItem(mode);
                menuItem.Checked = string.Equals(mode, item.PaperMode, StringComparison.OrdinalIgnoreCase);
                menuItem.Click += delegate
                {
                    item.PaperMode = mode;
                    Recalculate(item, row);
                    if (_highlight != null) _highlight.Update(_items);
                };
                menu.Items.Add(menuItem);
            }
            ShowCellMenu(menu, rowIndex, columnIndex);
        }

        private void ShowScaleMenu(int rowIndex, int columnIndex)
        {
            DataGridViewRow row = _grid.Rows[rowIndex];
            FrameItem item = row.Tag as FrameItem;
            if (item == null) return;
            var menu = new ContextMenuStrip();
            // The catalog list is copied so that adding the detected scale does not change the
            // shared list. A detected scale that is not in the catalog is appended, so it can be
            // picked again after a fixed scale was chosen.
            var modes = new List<string>(PaperCatalog.ScaleModes);
            if (!string.IsNullOrEmpty(item.ScaleText) && !modes.Contains(item.ScaleText))
                modes.Add(item.ScaleText);
            foreach (string mode in modes)
            {
                var menuItem = new ToolStripMenuItem(mode);
                // An entry is ticked when it equals the item's mode. In automatic mode, the entry
                // equal to the detected scale text is ticked too.
                menuItem.Checked = string.Equals(mode, item.ScaleMode, StringComparison.OrdinalIgnoreCase)
                    || (item.ScaleMode == "自动" && string.Equals(mode, item.ScaleText, StringComparison.OrdinalIgnoreCase));
                menuItem.Click += delegate
                {
                    item.ScaleMode = mode;
                    Recalculate(item, row);
                    if (_highlight != null) _highlight.Update(_items);
                };
                menu.Items.Add(menuItem);
            }
            ShowCellMenu(menu, rowIndex, columnIndex);
        }

        /// <summary>
        /// Opens the menu just below the cell's bottom-left corner. The previous menu is disposed
        /// because each click builds a new one.
        /// </summary>
        private void ShowCellMenu(ContextMenuStrip menu, int rowIndex, int columnIndex)
        {
            Rectangle rc = _grid.GetCellDisplayRectangle(columnIndex, rowIndex, true);
            Point p = new Point(rc.Left, rc.Bottom);
            // Only the menu on show is kept; the one before it has closed and is disposed.
            if (_cellMenu != null) _cellMenu.Dispose();
            _cellMenu = menu;
            menu.Show(_grid, p);
        }

        private FrameItem GetCurrentItem()
        {
            // Returns null when the grid has no current row or the row carries no FrameItem.
            if (_grid.CurrentRow == null) return null;
            return _grid.CurrentRow.Tag as FrameItem;
        }

        /// <summary>
        /// Collects the style, line weight, margin and merge choices shown in the form. It never
        /// opens a folder or PDF by itself; PreviewRow overrides the output fields.
        /// </summary>
        private PlotOptions BuildPreviewOptions()
        {
            return new PlotOptions
            {
                StyleSheet = Convert.ToString(_styleCombo.SelectedItem),
                LineWeightMm = _settings.LineWeightMm,
                MarginMm = (double)_marginBox.Value,
                MergePdf = _mergeCheck.Checked,
                KeepSinglePages = _keepCheck.Checked,
                OpenFolderWhenDone = false,
                OpenPdfWhenDone = false
            };
        }

        /// <summary>
        /// Plots one frame into a new temporary folder named with a GUID, so previews never
        /// collide, and opens the first PDF through the shell. Any failure, including an empty
        /// result, is shown as a warning and the form stays open.
        /// </summary>
        private void PreviewRow(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _grid.Rows.Count) return;
            DataGridViewRow row = _grid.Rows[rowIndex];
            FrameItem item = row.Tag as FrameItem;
            if (item == null) return;
            try
            {
                // Ends any open cell edit before the item is used.
                _grid.EndEdit();
                FrameCalculator.Apply(item, UnitsHelper.MillimetersPerUnit(_doc.Database));
                Cursor = Cursors.WaitCursor;

                PlotOptions options = BuildPreviewOptions();
                options.OutputDir = Path.Combine(Path.GetTempPath(), "ChemToolboxPreview", Guid.NewGuid().ToString("N"));
                options.MergePdf = false;
                options.KeepSinglePages = true;
                options.OpenFolderWhenDone = false;
                options.OpenPdfWhenDone = false;

                // The item is forced to Selected so the plot includes it even when its row is
                // marked for deletion. PrintClick later reads Selected back from the Delete cell.
                item.Selected = true;
                PlotResult result = PlotService.Plot(_doc, new List<FrameItem> { item }, options, null, null);
                if (result.PdfFiles == null || result.PdfFiles.Count == 0)
                    throw new InvalidOperationException("未能生成预览 PDF。");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = result.PdfFiles[0],
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "无法打开打印预览：\r\n" + ex.Message, "化工工具箱",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Copies each row's Delete, Paper, Scale and FileName cells back into its item, makes the
        /// names unique and recalculates each frame. It then checks that at least one frame is
        /// ticked and that there is an output folder, builds Options, saves all settings and closes
        /// with OK. Any exception is shown and the dialog stays open.
        /// </summary>
        private void PrintClick(object sender, EventArgs e)
        {
            try
            {
                _grid.EndEdit();
                List<FrameItem> finalItems = new List<FrameItem>();
                HashSet<string> usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int selectedCount = 0;
                foreach (DataGridViewRow row in _grid.Rows)
                {
                    FrameItem item = row.Tag as FrameItem;
                    if (item == null) continue;
                    item.Selected = !Convert.ToBoolean(row.Cells["Delete"].Value ?? false);
                    string paper = Convert.ToString(row.Cells["Paper"].Value);
                    string scale = Convert.ToString(row.Cells["Scale"].Value);
                    if (string.IsNullOrEmpty(paper)) paper = "自动";
                    if (string.IsNullOrEmpty(scale)) scale = "自动";
                    // “自动”只表示恢复识别结果，不能保存为固定纸张/比例。
                    if (paper == "自动") item.PaperMode = "自动";
                    else if (paper != item.PaperName || item.PaperMode != "自动") item.PaperMode = paper;
                    // A cell matching the detected value while the mode is automatic stays
                    // automatic. Otherwise the shown value becomes a fixed mode, so a detected A3
                    // left alone stays automatic while a chosen A1 becomes fixed.
                    if (scale == "自动") item.ScaleMode = "自动";
                    else if (scale != item.ScaleText || item.ScaleMode != "自动") item.ScaleMode = scale;
                    // A blank name falls back to BaseName. Then any extension is stripped and the
                    // name is sanitised before the uniqueness check.
                    string name = Convert.ToString(row.Cells["FileName"].Value);
                    if (string.IsNullOrWhiteSpace(name)) name = item.BaseName;
                    name = Path.GetFileNameWithoutExtension(name.Trim());
                    name = NameHelper.SanitizeFileName(name, item.BaseName);
                    string unique = name;
                    int n = 2;
                    // Duplicates are compared without regard to case. Rows named Plan, Plan and
                    // plan become Plan, Plan_2 and plan_3.
                    while (usedNames.Contains(unique)) { unique = name + "_" + n; n++; }
                    usedNames.Add(unique);
                    item.FileName = unique + ".pdf";
                    item.BaseName = unique;
                    // Each item is recalculated so its sizes match the modes just stored.
                    FrameCalculator.Apply(item, UnitsHelper.MillimetersPerUnit(_doc.Database));
                    // Unticked rows are kept in the list too, but only ticked ones count towards
                    // selectedCount.
                    finalItems.Add(item);
                    if (item.Selected) selectedCount++;
                }
                // With nothing ticked the form stays open, although the items have already been
                // renamed and updated above.
                if (selectedCount == 0)
                {
                    MessageBox.Show(this, "请至少勾选一个图框。", "化工工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The folder is worked out again from the mode instead of being read from the
                // read-only text box, matching what UpdatePathState shows.
                int mode = _outputModeCombo.SelectedIndex;
                bool useSource = mode == 0 || mode == 1;
                string outDir;
                if (mode == 0)
                    outDir = PlotService.GetDefaultOutputDir(_doc);
                else if (mode == 1)
                    outDir = Path.Combine(PlotService.GetDefaultOutputDir(_doc), "PDF");
                else
                    outDir = _pathBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(outDir))
                {
                    MessageBox.Show(this, "请选择存储路径。", "化工工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Creating the folder here means a bad path is reported by the catch below before
                // the dialog closes.
                Directory.CreateDirectory(outDir);

                // Frames now returns the list built from the grid rows.
                _items = finalItems;
                Options = new PlotOptions();
                Options.StyleSheet = Convert.ToString(_styleCombo.SelectedItem);
                Options.LineWeightMm = _settings.LineWeightMm;
                Options.MarginMm = (double)_marginBox.Value;
                Options.MergePdf = _mergeCheck.Checked;
                Options.KeepSinglePages = _keepCheck.Checked;
                Options.OpenFolderWhenDone = false;
                Options.OpenPdfWhenDone = _openPdfCheck.Checked;
                Options.UseSourcePath = useSource;
                Options.OutputDir = outDir;
                Options.FileNamePrefix = _namePrefix;
                Options.UseDrawingNumberForName = false;

                _settings.StyleSheet = Options.StyleSheet;
                _settings.MarginMm = Options.MarginMm;
                _settings.MergePdf = Options.MergePdf;
                _settings.KeepSinglePages = Options.KeepSinglePages;
                _settings.OpenFolder = false;
                _settings.OpenPdf = Options.OpenPdfWhenDone;
                _settings.UseSourcePath = useSource;
                _settings.OutputMode = mode;
                // The custom folder is overwritten only when custom mode is used, so the last
                // custom folder survives a print to the source folder.
                _settings.CustomOutputDir = useSource ? _settings.CustomOutputDir : outDir;
                _settings.NamePrefix = _namePrefix;
                _settings.NameSuffix = _nameSuffix;
                _settings.NumberLength = _numberLength;
                _settings.SortMode = _sortMode;
                // Settings are saved before closing, so the next dialog starts with these choices
                // even if the plot itself fails.
                _settings.Save();
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "无法开始打印：\r\n" + ex.Message, "化工工具箱",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Asks the plot settings validator for style sheet names, dropping blanks and exact
        /// duplicates. Any exception is swallowed and yields an empty list, which LoadSettings then
        /// replaces with fallback names.
        /// </summary>
        private StringCollectionFallback GetStyleNames()
        {
            StringCollectionFallback styles = new StringCollectionFallback();
            try
            {
                System.Collections.Specialized.StringCollection names = PlotSettingsValidator.Current.GetPlotStyleSheetList();
                if (names != null)
                    foreach (string name in names)
                        if (!string.IsNullOrWhiteSpace(name) && !styles.Names.Contains(name))
                            styles.Names.Add(name);
            }
            catch { }
            return styles;
        }

        /// <summary>
        /// Selects the first entry equal to the text without regard to case. Null or empty text, or
        /// no match, leaves the selection unchanged.
        /// </summary>
        private static void SelectComboText(ComboBox combo, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            for (int i = 0; i < combo.Items.Count; i++)
                if (string.Equals(Convert.ToString(combo.Items[i]), text, StringComparison.OrdinalIgnoreCase))
                { combo.SelectedIndex = i; return; }
        }

        /// <summary>
        /// Limits value to the range min to max, returning the nearer bound when it lies outside.
        /// </summary>
        private static decimal Clamp(decimal value, decimal min, decimal max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Draws an 18 by 18 pencil on a transparent bitmap. The caller owns the image, and the
        /// form keeps it in _styleIcon so it can be disposed with the form.
        /// </summary>
        private Image MakePencilIcon()
        {
            Bitmap bmp = new Bitmap(18, 18);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // 绘制一支倾斜的蓝色铅笔作为编辑图标。
                using (var barrel = new Pen(Color.FromArgb(35, 85, 125), 3.2F))
                {
                    barrel.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    barrel.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    g.DrawLine(barrel, 4, 14, 14, 4);
                }
                using (var tip = new SolidBrush(Color.FromArgb(255, 91, 77)))
                {
                    g.FillPolygon(tip, new[] { new Point(3, 15), new Point(7, 14), new Point(4, 11) });
                }
                using (var cap = new Pen(Color.FromArgb(12, 57, 98), 2.2F)) g.DrawLine(cap, 12, 4, 15, 7);
            }
            return bmp;
        }

        /// <summary>
        /// Draws a 58 by 38 outline with the frame's aspect ratio, fitted into 46 by 30 and
        /// centred. A frame of 841 by 594 gives a ratio of about 1.416 and a height of 32, which is
        /// capped to 30, giving a width of 42 placed at 8, 4.
        /// </summary>
        private Image MakeThumb(FrameItem item)
        {
            Bitmap bmp = new Bitmap(58, 38);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                // 预览：按长宽比绘制简易图框示意
                double ratio = item.Width / Math.Max(1d, item.Height);
                int maxW = 46, maxH = 30;
                int w = maxW, h = (int)Math.Round(maxW / Math.Max(0.2, ratio));
                if (h > maxH) { h = maxH; w = (int)Math.Round(maxH * ratio); }
                // Neither side goes below 8 pixels, so extreme ratios still draw a visible box.
                w = Math.Max(8, w); h = Math.Max(8, h);
                int x = (bmp.Width - w) / 2, y = (bmp.Height - h) / 2;
                using (var pen = new Pen(Color.FromArgb(70, 70, 70), 1.2F))
                    g.DrawRectangle(pen, x, y, w, h);
                // 标题栏示意：右下角小矩形
                int tw = Math.Max(6, w / 4), th = Math.Max(5, h / 4);
                using (var pen = new Pen(Color.FromArgb(140, 140, 140), 1.0F))
                {
                    g.DrawLine(pen, x + w - tw, y, x + w - tw, y + h);
                    g.DrawLine(pen, x + w - tw, y + h - th, x + w, y + h - th);
                }
            }
            return bmp;
        }

        private void ClearThumbs()
        {
            // Each dispose is wrapped in its own try so that one failure does not stop the rest
            // from being released.
            foreach (Image thumb in _thumbs)
            {
                try { thumb.Dispose(); } catch { }
            }
            _thumbs.Clear();
        }

        protected override void Dispose(bool disposing)
        {
            // Thumbnails, the pencil icon and the last cell menu are created by this form, so they
            // are disposed here along with it.
            if (disposing)
            {
                // The thumbnails are released here because the grid cells only refer to them and
                // do not own them.
                ClearThumbs();
                try { if (_styleIcon != null) _styleIcon.Dispose(); } catch { }
                if (_cellMenu != null) _cellMenu.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A plain holder for the style names gathered by GetStyleNames.
        /// </summary>
        private class StringCollectionFallback
        {
            public readonly List<string> Names = new List<string>();
        }
    }
}
