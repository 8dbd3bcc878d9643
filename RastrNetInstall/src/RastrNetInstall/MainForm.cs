/*
 * Builds the interactive installer window. On load it asks CadDiscovery for installed CAD
 * instances and shows them as a checklist. On Install it copies the checkboxes back into those
 * instances, then hands them and the package folder to InstallService.Install. The list _instances
 * and the checklist items share one index order, and DoInstall depends on that. The form's
 * Uninstall passes false to InstallService.Uninstall, and the results of both calls are written to
 * the log box and the status label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RastrNetInstall
{
    /// <summary>Форма установки (двойной клик по setup.exe)</summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Shows the package folder; DoInstall reads it back and may overwrite it with a dist
        /// folder it finds.
        /// </summary>
        readonly TextBox _folder = new TextBox();
        /// <summary>
        /// Holds one item per entry of _instances, in the same order; CheckOnClick makes a single
        /// click toggle the mark.
        /// </summary>
        readonly CheckedListBox _targets = new CheckedListBox { CheckOnClick = true };
        readonly ProgressBar _bar = new ProgressBar();
        readonly TextBox _log = new TextBox
            { Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true, Font = new Font("Consolas", 8.25f) };
        readonly Button _install = new Button { Text = "Ustanovit", Height = 34 };
        readonly Button _uninstall = new Button { Text = "Udalit", Height = 34 };
        readonly Button _refresh = new Button { Text = "Obnovit spisok", Height = 28 };
        readonly Button _close = new Button { Text = "Zakryt", Height = 34 };
        readonly Label _status = new Label { AutoSize = false };
        readonly Label _lblFolder = new Label { AutoSize = true };
        readonly Label _lblTargets = new Label { AutoSize = true };
        /// <summary>
        /// Each Reload replaces this list outright, and DoInstall writes the user's checkbox
        /// choices into these objects' Selected flags.
        /// </summary>
        List<CadInstance> _instances = new List<CadInstance>();

        public MainForm()
        {
            Text = "RastrNet Map - ustanovka";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(620, 560);
            Font = new Font("Segoe UI", 9);
            Text = "RastrNet Map — установка";

            _lblFolder.Text = "Каталог установщика (рядом zip-пакеты):";
            _lblTargets.Text = "Найденные AutoCAD / nanoCAD (отметьте цели):";
            _install.Text = "Установить";
            _uninstall.Text = "Удалить";
            _refresh.Text = "Обновить список";
            _close.Text = "Закрыть";
            _status.Text = "Поиск установленных САПР…";

            // Controls are stacked from top to bottom by advancing y. With these steps the button
            // row lands at y = 506, and the width w is 620 - 32 = 588.
            const int pad = 16;
            int w = ClientSize.Width - pad * 2;
            int y = 12;

            _lblFolder.Location = new Point(pad, y); Controls.Add(_lblFolder);
            y += 22;
            _folder.Location = new Point(pad, y); _folder.Size = new Size(w, 24);
            _folder.ReadOnly = true;
            // This is the folder the executable runs from, with its trailing backslash removed.
            _folder.Text = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            Controls.Add(_folder);
            y += 32;

            _lblTargets.Location = new Point(pad, y); Controls.Add(_lblTargets);
            y += 22;
            _targets.Location = new Point(pad, y); _targets.Size = new Size(w, 200);
            Controls.Add(_targets);
            y += 210;
            _refresh.Location = new Point(pad, y); _refresh.Size = new Size(140, 28);
            Controls.Add(_refresh);
            y += 36;

            _bar.Location = new Point(pad, y); _bar.Size = new Size(w, 18);
            Controls.Add(_bar);
            y += 26;
            _log.Location = new Point(pad, y); _log.Size = new Size(w, 110);
            Controls.Add(_log);
            y += 118;
            _status.Location = new Point(pad, y); _status.Size = new Size(w, 22);
            Controls.Add(_status);
            y += 28;

            _install.Location = new Point(pad, y); _install.Size = new Size(140, 34);
            _install.BackColor = Color.FromArgb(0, 120, 215);
            _install.ForeColor = Color.White;
            _install.FlatStyle = FlatStyle.Flat;
            _uninstall.Location = new Point(pad + 150, y); _uninstall.Size = new Size(110, 34);
            // Right-aligned, so its right edge sits pad pixels from the form's right edge.
            _close.Location = new Point(ClientSize.Width - pad - 110, y); _close.Size = new Size(110, 34);
            Controls.Add(_install);
            Controls.Add(_uninstall);
            Controls.Add(_close);

            // Resizes the height to fit the stacked controls: 506 + 34 + 16 = 556.
            ClientSize = new Size(620, y + 34 + pad);

            _refresh.Click += (_, __) => Reload();
            _close.Click += (_, __) => Close();
            _install.Click += (_, __) => DoInstall();
            _uninstall.Click += (_, __) => DoUninstall();
            // Discovery runs on Load rather than in the constructor, and runs again on each click
            // of the refresh button.
            Load += (_, __) => Reload();
        }

        /// <summary>
        /// Rebuilds the checklist from a fresh CadDiscovery.FindAll result, preselects each item
        /// from its Selected flag and clears the log. Items are added in list order, so checklist
        /// index i matches _instances[i].
        /// </summary>
        void Reload()
        {
            _targets.Items.Clear();
            _instances = CadDiscovery.FindAll();
            foreach (var ci in _instances)
            {
                int idx = _targets.Items.Add(ci.ToString());
                _targets.SetItemChecked(idx, ci.Selected);
            }
            _status.Text = _instances.Count == 0
                ? "САПР не найдены — будет установлен только AutoCAD ApplicationPlugins bundle."
                : "Найдено: " + _instances.Count + ". Нажмите «Установить».";
            _log.Clear();
        }

        void DoInstall()
        {
            _bar.Value = 10;
            // Copies the checkboxes into the instances by index; the count guard leaves an
            // instance unselected if the checklist is shorter than the list.
            for (int i = 0; i < _instances.Count; i++)
                _instances[i].Selected = i < _targets.Items.Count && _targets.GetItemChecked(i);

            // With nothing selected the user must confirm before going on; answering No returns
            // before any file work.
            if (!_instances.Any(x => x.Selected) &&
                MessageBox.Show(this,
                    "Не выбрана ни одна САПР.\nУстановить только AutoCAD ApplicationPlugins bundle?",
                    "RastrNet", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            var folder = _folder.Text;
            // When the AutoCAD zip is not beside the executable, nearby dist folders are probed.
            // For a base folder A\B\C\D the candidates are A\dist, A\B\dist, A\B\C\D\dist and
            // A\B\C\dist. The first one holding the zip wins and is shown in the folder box. If
            // none matches, the original folder is passed on unchanged.
            if (!File.Exists(Path.Combine(folder, "RastrNet_AutoCAD.zip")))
            {
                string[] tries =
                {
                    Path.GetFullPath(Path.Combine(folder, "..", "..", "..", "dist")),
                    Path.GetFullPath(Path.Combine(folder, "..", "..", "dist")),
                    Path.GetFullPath(Path.Combine(folder, "dist")),
                    Path.GetFullPath(Path.Combine(folder, "..", "dist"))
                };
                foreach (var t in tries)
                    if (File.Exists(Path.Combine(t, "RastrNet_AutoCAD.zip")))
                    {
                        folder = t;
                        _folder.Text = t;
                        break;
                    }
            }

            // Blocks a second install click while the call runs; the finally re-enables the button
            // even if Install throws.
            _install.Enabled = false;
            try
            {
                var r = InstallService.Install(folder, _instances);
                _bar.Value = 100;
                // Log lines come first, then errors under a separate heading; r.Ok alone decides
                // the status text and the message icon.
                _log.Text = string.Join("\r\n", r.Log);
                if (r.Errors.Count > 0)
                    _log.AppendText("\r\nОШИБКИ:\r\n" + string.Join("\r\n", r.Errors));

                _status.Text = r.Ok ? "Установка завершена. Перезапустите САПР." : "Есть ошибки — см. журнал.";

                MessageBox.Show(this,
                    r.Ok
                        ? "Готово.\n\nПерезапустите AutoCAD / nanoCAD.\nВкладка «RastrNet» и команды Rstr_* появятся автоматически."
                        : "Установка с ошибками:\n" + string.Join("\n", r.Errors),
                    "RastrNet Map", MessageBoxButtons.OK,
                    r.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            finally
            {
                _install.Enabled = true;
            }
        }

        void DoUninstall()
        {
            if (MessageBox.Show(this,
                    "Удалить RastrNet Map (bundle, файлы, автозагрузку)?",
                    "RastrNet", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // The form passes false for the purge flag; only the /purge-license command-line
            // switch in Program passes true.
            var r = InstallService.Uninstall(false);
            // Log and errors are merged into one block here, unlike DoInstall, which puts the
            // errors under a heading.
            _log.Text = string.Join("\r\n", r.Log.Concat(r.Errors));
            _status.Text = r.Ok ? "Удаление выполнено." : "Есть ошибки — см. журнал.";
        }
    }
}
