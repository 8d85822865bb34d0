/*
 * Lets the user pick a frame sort mode from a grid of picture tiles, one per entry in
 * SortModeCatalog.All. Tiles are created in catalog order, and each tile's position in that order
 * is also the index that chooses its picture. MakeSortImage draws a 2×3 grid of numbered cells
 * from SequenceFor, and DrawDirectionArrows adds arrows that show the scan direction. The tiles
 * are radio buttons drawn as toggle buttons inside one panel, so checking one unchecks the others.
 * OkClick reads the checked tile's Tag into SelectedMode. The bitmaps belong to the form and are
 * disposed with it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FramePlot.UI
{
    public class SortForm : Form
    {
        public string SelectedMode { get; private set; }
        /// <summary>
        /// Both arrays are sized from the catalog, and index i in each one refers to the same mode.
        /// </summary>
        private readonly RadioButton[] _tiles = new RadioButton[SortModeCatalog.All.Length];
        private readonly Image[] _images = new Image[SortModeCatalog.All.Length];

        public SortForm(string currentMode)
        {
            Text = "排序方式";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(590, 610);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            Font = new Font("Microsoft YaHei UI", 9f);
            Label title = new Label();
            title.Text = "选择图框排序方式";
            title.Font = new Font(Font.FontFamily, 12f, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(18, 14);
            Controls.Add(title);
            Label hint = new Label();
            hint.Text = "图片中的数字就是输出顺序；选择后点“确定”，编号会按新顺序重新生成。";
            hint.ForeColor = Color.DimGray;
            hint.AutoSize = true;
            hint.Location = new Point(18, 44);
            Controls.Add(hint);
            TableLayoutPanel grid = new TableLayoutPanel();
            grid.Location = new Point(16, 72);
            grid.Size = new Size(558, 468);
            grid.ColumnCount = 3;
            grid.RowCount = 3;
            for (int c = 0; c < 3; c++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            // Three columns and three rows give nine equal cells; tile i goes to column i % 3 and
            // row i / 3.
            for (int r = 0; r < 3; r++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33f));
            Controls.Add(grid);
            for (int i = 0; i < SortModeCatalog.All.Length; i++)
            {
                string mode = SortModeCatalog.All[i];
                _images[i] = MakeSortImage(i, mode);
                RadioButton tile = new RadioButton();
                tile.Appearance = Appearance.Button;
                tile.FlatStyle = FlatStyle.Flat;
                tile.FlatAppearance.BorderColor = Color.FromArgb(190, 190, 190);
                tile.FlatAppearance.CheckedBackColor = Color.FromArgb(225, 240, 255);
                tile.Text = mode;
                tile.TextAlign = ContentAlignment.BottomCenter;
                // The same bitmap object is stored in _images so that Dispose can release it.
                tile.Image = _images[i];
                tile.ImageAlign = ContentAlignment.TopCenter;
                tile.TextImageRelation = TextImageRelation.ImageAboveText;
                tile.Dock = DockStyle.Fill;
                tile.Margin = new Padding(4);
                tile.Padding = new Padding(2);
                // Ordinal comparison means the current mode must match a catalog entry exactly to
                // be preselected.
                tile.Checked = string.Equals(mode, currentMode, StringComparison.Ordinal);
                tile.Tag = mode;
                _tiles[i] = tile;
                grid.Controls.Add(tile, i % 3, i / 3);
            }
            // If no tile matched currentMode, the first tile is checked so that some tile is
            // always checked.
            if (!AnyChecked()) _tiles[0].Checked = true;
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Location = new Point(16, 548);
            buttons.Size = new Size(558, 44);
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.WrapContents = false;
            Controls.Add(buttons);
            Button cancel = new Button();
            cancel.Text = "取消";
            cancel.Width = 90;
            cancel.Height = 32;
            cancel.DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(cancel);
            Button ok = new Button();
            ok.Text = "确定";
            ok.Width = 90;
            ok.Height = 32;
            ok.Click += OkClick;
            buttons.Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private bool AnyChecked()
        {
            foreach (RadioButton button in _tiles)
                if (button != null && button.Checked) return true;
            return false;
        }

        private void OkClick(object sender, EventArgs e)
        {
            foreach (RadioButton button in _tiles)
            {
                if (button != null && button.Checked)
                {
                    // The mode name is read from Tag rather than Text, so it does not depend on
                    // how the tile label is displayed.
                    SelectedMode = Convert.ToString(button.Tag);
                    break;
                }
            }
            // Reached only if no tile was checked; a fixed mode name is used in that case.
            if (string.IsNullOrEmpty(SelectedMode)) SelectedMode = "从左到右，从上到下";
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Releases the tile bitmaps created in the constructor; errors during disposal are
                // ignored so base disposal still runs.
                foreach (Image image in _images)
                    if (image != null) try { image.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Draws a 150×92 preview. Cells are 34×24 with 8-pixel column gaps and a 10-pixel row gap,
        /// so the grid is 118×58. It is centred horizontally with ox = (150 − 118) / 2 = 16, and
        /// placed at oy = 18, which leaves room above it for an arrow.
        /// </summary>
        private static Image MakeSortImage(int index, string mode)
        {
            Bitmap bmp = new Bitmap(150, 92);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                int[,] seq = SequenceFor(index);
                int cw = 34, ch = 24, gap = 8, rowGap = 10;
                int gridW = cw * 3 + gap * 2;
                int gridH = ch * 2 + rowGap;
                int ox = (bmp.Width - gridW) / 2;
                int oy = 18;
                using (Font f = new Font("Segoe UI", 10f, FontStyle.Bold))
                using (StringFormat sf = new StringFormat())
                {
                    sf.Alignment = StringAlignment.Center;
                    sf.LineAlignment = StringAlignment.Center;
                    for (int r = 0; r < 2; r++)
                    {
                        for (int c = 0; c < 3; c++)
                        {
                            // Example: column 2 of row 1 starts at x = 16 + 2·42 = 100 and y = 18
                            // + 34 = 52.
                            int x = ox + c * (cw + gap);
                            int y = oy + r * (ch + rowGap);
                            int n = seq[r, c];
                            // The cell numbered 1, where output starts, gets a red fill, a thicker
                            // red border and red text so the starting point stands out.
                            using (SolidBrush fill = new SolidBrush(n == 1 ? Color.FromArgb(255, 235, 235) : Color.White))
                            using (Pen pen = new Pen(n == 1 ? Color.FromArgb(220, 30, 30) : Color.FromArgb(130, 130, 130), n == 1 ? 1.6f : 1f))
                            {
                                g.FillRectangle(fill, x, y, cw, ch);
                                g.DrawRectangle(pen, x, y, cw, ch);
                            }
                            using (SolidBrush textBrush = new SolidBrush(n == 1 ? Color.FromArgb(210, 20, 20) : Color.FromArgb(60, 60, 60)))
                                g.DrawString(n.ToString(), f, textBrush, new RectangleF(x, y, cw, ch), sf);
                        }
                    }
                }
                DrawDirectionArrows(g, index, ox, oy, gridW, gridH);
            }
            return bmp;
        }

        /// <summary>
        /// Returns the output order for each cell as [row, column]. Indices 0–3 scan row by row,
        /// and 4–7 scan column by column. Within each group the order covers left or right start,
        /// and top or bottom start. Example: case 5 {5,3,1},{6,4,2} starts at the top right and
        /// goes down each column, moving from right to left. Any other index gets a fixed
        /// non-sequential pattern.
        /// </summary>
        private static int[,] SequenceFor(int index)
        {
            switch (index)
            {
                case 0: return new int[,] { { 1, 2, 3 }, { 4, 5, 6 } };
                case 1: return new int[,] { { 3, 2, 1 }, { 6, 5, 4 } };
                case 2: return new int[,] { { 4, 5, 6 }, { 1, 2, 3 } };
                case 3: return new int[,] { { 6, 5, 4 }, { 3, 2, 1 } };
                case 4: return new int[,] { { 1, 3, 5 }, { 2, 4, 6 } };
                case 5: return new int[,] { { 5, 3, 1 }, { 6, 4, 2 } };
                case 6: return new int[,] { { 2, 4, 6 }, { 1, 3, 5 } };
                case 7: return new int[,] { { 6, 4, 2 }, { 5, 3, 1 } };
                // Index 8, and any index above it, falls through to this pattern.
                // DrawDirectionArrows draws no arrows for index 8.
                default: return new int[,] { { 2, 5, 1 }, { 6, 3, 4 } };
            }
        }

        /// <summary>
        /// Draws two arrows with the arrowhead at the line's end point. The primary arrow shows the
        /// direction within a line, and the secondary arrow shows how the scan moves to the next
        /// line. For row modes (0–3) the primary arrow runs across the top at oy − 7 and the
        /// secondary arrow runs down the right side at ox + w + 6. For column modes (4–7) the
        /// primary arrow runs down the left side at ox − 7 and the secondary arrow runs across the
        /// top. Each arrow is inset 4 pixels from the grid's ends.
        /// </summary>
        private static void DrawDirectionArrows(Graphics g, int index, int ox, int oy, int w, int h)
        {
            if (index == 8) return;
            // Indices 4–7 are the column-first modes in SequenceFor. All other indices that reach
            // this line use the row layout.
            bool byColumns = index >= 4 && index <= 7;
            // rightToLeft flips the horizontal arrow to point right-to-left; bottomUp flips the
            // vertical arrow to point upwards.
            bool rightToLeft = index == 1 || index == 3 || index == 5 || index == 7;
            bool bottomUp = index == 2 || index == 3 || index == 6 || index == 7;
            using (Pen pen = new Pen(Color.FromArgb(30, 120, 210), 1.8f))
            {
                pen.EndCap = LineCap.ArrowAnchor;
                if (!byColumns)
                {
                    float y = oy - 7f;
                    if (!rightToLeft) g.DrawLine(pen, ox + 4, y, ox + w - 4, y);
                    else g.DrawLine(pen, ox + w - 4, y, ox + 4, y);
                }
                else
                {
                    float x = ox - 7f;
                    if (!bottomUp) g.DrawLine(pen, x, oy + 4, x, oy + h - 4);
                    else g.DrawLine(pen, x, oy + h - 4, x, oy + 4);
                }
                // The secondary arrow goes on the opposite axis from the primary one, using the
                // same two direction flags.
                if (!byColumns)
                {
                    float x = ox + w + 6f;
                    if (!bottomUp) g.DrawLine(pen, x, oy + 4, x, oy + h - 4);
                    else g.DrawLine(pen, x, oy + h - 4, x, oy + 4);
                }
                else
                {
                    float y = oy - 7f;
                    if (!rightToLeft) g.DrawLine(pen, ox + 4, y, ox + w - 4, y);
                    else g.DrawLine(pen, ox + w - 4, y, ox + 4, y);
                }
            }
        }
    }
}
