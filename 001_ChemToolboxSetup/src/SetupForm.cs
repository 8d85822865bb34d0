/*
 * A WinForms window for installing, repairing and uninstalling the plugin. When it loads, it asks
 * SetupEngine.Detect for the AutoCAD installs on the machine and shows each one as a checkable
 * row, keeping the InstalledCad object in that row's Tag. The action buttons read the checked rows
 * back from those Tags and stop if acad or accoreconsole processes are running. They then call
 * SetupEngine.Install or SetupEngine.Uninstall for each version and report the outcome in message
 * boxes. Install and repair run the same code; only the dialog wording differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace ChemToolboxSetup
{
    public class SetupForm : Form
    {
        /// <summary>
        /// Each item's Tag holds the InstalledCad it displays; both SelectedCads and the select-all
        /// button depend on this.
        /// </summary>
        private ListView _list;
        private Label _status;
        /// <summary>
        /// Kept as a field so RunInstall can disable it while running. The repair and uninstall
        /// buttons stay enabled the whole time.
        /// </summary>
        private Button _installButton;

        public SetupForm()
        {
            Text = "化工工具箱 安装程序";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(820, 500);
            MinimumSize = new Size(760, 440);
            // The form font is set before any child controls are built because the title and
            // install button derive their fonts from it.
            Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
            ShowIcon = false;

            // 标题
            var title = new Label
            {
                Text = "化工工具箱 · AutoCAD 插件安装",
                Font = new Font(Font.FontFamily, 14f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(18, 16)
            };
            Controls.Add(title);

            var desc = new Label
            {
                Text = "安装程序检测到以下 AutoCAD。勾选要安装的版本，安装后重启 AutoCAD，输入 HGTBX。",
                ForeColor = Color.DimGray,
                AutoSize = true,
                Location = new Point(20, 48)
            };
            Controls.Add(desc);

            // CAD 列表
            _list = new ListView
            {
                CheckBoxes = true,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                Location = new Point(18, 78),
                Size = new Size(724, 330)
            };
            _list.Columns.Add("CAD 版本", 90);
            _list.Columns.Add("安装路径", 330);
            _list.Columns.Add("状态", 280);
            Controls.Add(_list);

            // 状态行
            _status = new Label
            {
                Text = "正在检测…",
                ForeColor = Color.DimGray,
                AutoSize = false,
                Location = new Point(18, 418),
                Size = new Size(300, 24)
            };
            Controls.Add(_status);

            // 按钮
            var selAll = new Button { Text = "全选可安装项", Location = new Point(330, 416), Size = new Size(112, 30) };
            // Select-all only checks selectable rows. It never unchecks anything, so a greyed row
            // the user checked by hand stays checked.
            selAll.Click += (_, __) => { foreach (ListViewItem i in _list.Items) { var v = i.Tag as InstalledCad; if (v != null && v.Selectable) i.Checked = true; } };
            Controls.Add(selAll);

            _installButton = new Button
            {
                Text = "安装",
                Font = new Font(Font, FontStyle.Bold),
                Location = new Point(450, 416),
                Size = new Size(80, 30)
            };
            _installButton.Click += (_, __) => RunInstall(false);
            Controls.Add(_installButton);

            var repairBtn = new Button { Text = "修复", Location = new Point(534, 416), Size = new Size(80, 30) };
            repairBtn.Click += (_, __) => RunInstall(true);
            Controls.Add(repairBtn);

            var uninstallBtn = new Button { Text = "卸载", Location = new Point(618, 416), Size = new Size(80, 30) };
            uninstallBtn.Click += UninstallClick;
            Controls.Add(uninstallBtn);

            var exitBtn = new Button { Text = "退出", Location = new Point(702, 416), Size = new Size(80, 30) };
            exitBtn.Click += (_, __) => Close();
            Controls.Add(exitBtn);

            // Detection is deferred to the Load event, so it runs once all controls above exist.
            Load += (_, __) => DetectCads();
        }

        private void DetectCads()
        {
            // Clearing first avoids duplicate rows if detection runs again.
            _list.Items.Clear();
            var cads = SetupEngine.Detect();
            foreach (var c in cads)
            {
                // The first column shows Year when it is positive and falls back to VersionKey
                // otherwise; for example, Year 2020 shows "2020".
                var item = new ListViewItem(c.Year > 0 ? c.Year.ToString() : c.VersionKey);
                item.SubItems.Add(c.InstallPath);
                item.SubItems.Add(c.Status);
                item.Tag = c;
                if (c.Selectable) item.Checked = true;
                else item.ForeColor = Color.Gray;
                _list.Items.Add(item);
            }
            int selectableCount = cads.Count(c => c.Selectable);
            // With 3 versions detected and 2 selectable, this reads "检测到 3 个版本，其中 2 个可安装。".
            _status.Text = cads.Count == 0
                ? "未检测到本机安装的 AutoCAD。"
                : "检测到 " + cads.Count + " 个版本，其中 " + selectableCount + " 个可安装。";
            if (cads.Count == 0)
                MessageBox.Show(this, "未检测到 AutoCAD。请先安装 AutoCAD 2018/2020 或更高兼容版本。", "化工工具箱",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns the checked rows in list order and drops any row whose Tag is not an
        /// InstalledCad, so the result can be empty.
        /// </summary>
        private List<InstalledCad> SelectedCads()
        {
            var list = new List<InstalledCad>();
            foreach (ListViewItem i in _list.CheckedItems)
            {
                var v = i.Tag as InstalledCad;
                if (v != null) list.Add(v);
            }
            return list;
        }

        /// <summary>
        /// Returns an empty string when no matching process is found. An exception while querying
        /// one name is swallowed, so processes under that name go unreported.
        /// </summary>
        private static string RunningCadInfo()
        {
            var running = new List<string>();
            string[] names = { "acad", "accoreconsole" };
            foreach (var n in names)
            {
                try
                {
                    foreach (var p in System.Diagnostics.Process.GetProcessesByName(n))
                        running.Add(n + ".exe (PID " + p.Id + ")");
                }
                catch { }
            }
            return string.Join("、", running.ToArray());
        }

        private void RunInstall(bool repair)
        {
            // The running-process check comes before the selection check, so the user is told to
            // close AutoCAD even when nothing is checked.
            string running = RunningCadInfo();
            if (!string.IsNullOrEmpty(running))
            {
                MessageBox.Show(this, "检测到 AutoCAD 正在运行：\r\n" + running + "\r\n\r\n请完全关闭 AutoCAD 后再" + (repair ? "修复" : "安装") + "。",
                    "化工工具箱", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            var cads = SelectedCads();
            if (cads.Count == 0)
            {
                MessageBox.Show(this, "请至少勾选一个 AutoCAD 版本。", "化工工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _installButton.Enabled = false;
            try
            {
                var done = new List<string>();
                foreach (var c in cads)
                {
                    // Checked but non-selectable versions are skipped. If every checked version is
                    // skipped, done stays empty and the warning below is shown.
                    if (!c.Selectable) continue;
                    string r = SetupEngine.Install(c);
                    done.Add(c.Year + " → " + r);
                }
                if (done.Count == 0)
                {
                    MessageBox.Show(this, "所勾选的版本没有可用的插件构建。", "化工工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Returning here still runs the finally block, so the install button is
                    // re-enabled.
                    return;
                }
                string verb = repair ? "修复完成" : "安装完成";
                MessageBox.Show(this, verb + "：\r\n\r\n" + string.Join("\r\n", done.ToArray()) +
                    "\r\n\r\n请完全退出并重启 AutoCAD，然后输入 HGTBX。\r\n如果提示安全加载，请输入 SECURELOAD 并设为 0，或把插件目录加入受信任路径。",
                    "化工工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // An exception from Install stops the loop. Versions installed before the failure
                // stay installed and are not listed in this message.
                MessageBox.Show(this, (repair ? "修复失败：" : "安装失败：") + "\r\n" + ex.Message,
                    "化工工具箱", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _installButton.Enabled = true;
            }
        }

        /// <summary>
        /// Same guards as RunInstall, plus a Yes/No confirmation. No Selectable filter is applied,
        /// so every checked row is passed to Uninstall.
        /// </summary>
        private void UninstallClick(object sender, EventArgs e)
        {
            string running = RunningCadInfo();
            if (!string.IsNullOrEmpty(running))
            {
                MessageBox.Show(this, "检测到 AutoCAD 正在运行：\r\n" + running + "\r\n\r\n卸载前必须完全关闭 AutoCAD（包括后台进程），否则 DLL 被占用会删除失败。",
                    "化工工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var cads = SelectedCads();
            if (cads.Count == 0)
            {
                MessageBox.Show(this, "请至少勾选一个要卸载的 AutoCAD 版本。", "化工工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this, "确定卸载所选版本的化工工具箱插件吗？\r\n建议先关闭 AutoCAD。",
                "化工工具箱", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                var done = new List<string>();
                // The first exception from Uninstall aborts the remaining versions. Versions
                // already uninstalled are not reported because the catch shows only the error.
                foreach (var c in cads) { SetupEngine.Uninstall(c); done.Add(c.Year > 0 ? c.Year.ToString() : c.VersionKey); }
                MessageBox.Show(this, "已卸载：AutoCAD " + string.Join("、", done.ToArray()) + "\r\n重启 AutoCAD 后 HGTBX 命令将消失。", "化工工具箱",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "卸载失败：\r\n" + ex.Message + "\r\n请关闭 AutoCAD 后重试。", "化工工具箱",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

    }
}
