/*
 * Lets the user choose which kinds of attached drawing data to remove, and whether raster files
 * should also be deleted from disk. The fixed Options list drives the check list. On a confirmed
 * click, the checked entries' keys go into SelectedKeys and the disk choice into
 * DeleteFilesFromDisk. The caller reads both after the dialog returns OK, because the form
 * performs no removal itself.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace RastrNet.Ui;

public sealed class FrmClean : Form
{
    /// <summary>
    /// Key is what the caller receives in SelectedKeys, and Title is the text the list shows.
    /// </summary>
    public sealed class CleanOption
    {
        public string Key { get; set; } = "";
        public string Title { get; set; } = "";
        public bool DefaultChecked { get; set; } = true;
    }

    /// <summary>
    /// None of the ten entries changes DefaultChecked, so every box starts ticked. The list order
    /// must match the check list, because BtnClean_Click maps item i back to Options[i].
    /// </summary>
    public List<CleanOption> Options { get; } = new()
    {
        new CleanOption { Key = "rasters:nspd", Title = "Растры группы «НСПД»" },
        new CleanOption { Key = "rasters:fgislk", Title = "Растры группы «ФГИС ЛК»" },
        new CleanOption { Key = "rasters:yandex", Title = "Растры группы «Яндекс»" },
        new CleanOption { Key = "rasters:google", Title = "Растры группы «Google»" },
        new CleanOption { Key = "rasters:rstrz", Title = "Растры группы «Rstrz» (растеризация)" },
        new CleanOption { Key = "xrec:mapload", Title = "XRecord: настройки MapLoad" },
        new CleanOption { Key = "xrec:svclayers", Title = "XRecord: пользовательские сервисы" },
        new CleanOption { Key = "xrec:rstrz", Title = "XRecord: установки растеризации" },
        new CleanOption { Key = "xrec:aiq", Title = "XRecord: установки AI-агента" },
        new CleanOption { Key = "worldfiles", Title = "World-файлы (.pgw/.jgw/.tfw)" },
    };

    public HashSet<string> SelectedKeys { get; } = new();
    public bool DeleteFilesFromDisk { get; private set; }

    private readonly CheckedListBox _clb;
    private readonly CheckBox _chkDelete;
    private readonly Button _btnClean;
    private readonly Button _btnCancel;
    private readonly Button _btnAll;
    private readonly Button _btnNone;

    public FrmClean()
    {
        Text = "RastrNet — очистка чертежа от привязанных данных";
        Size = new System.Drawing.Size(520, 460);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowIcon = false;

        _clb = new CheckedListBox
        {
            Dock = DockStyle.Fill,
            CheckOnClick = true,
            BorderStyle = BorderStyle.Fixed3D,
        };
        foreach (var o in Options)
            _clb.Items.Add(o.Title, o.DefaultChecked);

        _chkDelete = new CheckBox
        {
            Text = "Удалить файлы растров с диска (необратимо!)",
            Dock = DockStyle.Bottom,
            Height = 26,
            ForeColor = System.Drawing.Color.DarkRed,
        };

        // Right-to-left flow puts the first added control at the right edge. Reading left to
        // right, the buttons appear as all, none, clean, cancel.
        var bottomPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 40,
            Padding = new Padding(6),
        };
        _btnClean = new Button
        {
            Text = "Очистить",
            Width = 110,
            BackColor = System.Drawing.Color.FromArgb(200, 60, 60),
            ForeColor = System.Drawing.Color.White,
            FlatStyle = FlatStyle.Flat,
        };
        _btnCancel = new Button { Text = "Отмена", Width = 90 };
        _btnAll = new Button { Text = "Все", Width = 60 };
        _btnNone = new Button { Text = "Снять", Width = 60 };

        _btnClean.Click += BtnClean_Click;
        // This button has no DialogResult property, so the handler sets it. Because it is the
        // CancelButton, Esc also clicks it.
        _btnCancel.Click += (_, __) => { DialogResult = DialogResult.Cancel; Close(); };
        _btnAll.Click += (_, __) =>
        {
            for (int i = 0; i < _clb.Items.Count; i++) _clb.SetItemChecked(i, true);
        };
        _btnNone.Click += (_, __) =>
        {
            for (int i = 0; i < _clb.Items.Count; i++) _clb.SetItemChecked(i, false);
        };

        bottomPanel.Controls.Add(_btnCancel);
        bottomPanel.Controls.Add(_btnClean);
        bottomPanel.Controls.Add(_btnNone);
        bottomPanel.Controls.Add(_btnAll);

        // The bottom panel is added last, so it docks at the very bottom. The delete checkbox sits
        // above it, and the Fill list takes the remaining space.
        Controls.Add(_clb);
        Controls.Add(_chkDelete);
        Controls.Add(bottomPanel);
        AcceptButton = _btnClean;
        CancelButton = _btnCancel;
    }

    private void BtnClean_Click(object? sender, EventArgs e)
    {
        // The set is rebuilt on every click, so boxes unticked after an earlier declined
        // confirmation do not linger.
        SelectedKeys.Clear();
        for (int i = 0; i < _clb.Items.Count; i++)
        {
            if (_clb.GetItemChecked(i))
                SelectedKeys.Add(Options[i].Key);
        }
        // With nothing ticked, the dialog stays open and no result is set.
        if (SelectedKeys.Count == 0)
        {
            MessageBox.Show(this, "Не выбрано ни одного типа данных для очистки.",
                "RastrNet", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The message lists keys, not titles. Ticking only the first and last entries gives two
        // lines: "rasters:nspd" and "worldfiles".
        var msg = "Будут удалены:\n• " + string.Join("\n• ", SelectedKeys);
        if (_chkDelete.Checked)
            msg += "\n\n⚠ ФАЙЛЫ РАСТРОВ БУДУТ УДАЛЕНЫ С ДИСКА!";
        msg += "\n\nПродолжить?";

        // Answering No leaves the form open. SelectedKeys keeps this click's keys, and
        // DeleteFilesFromDisk keeps its earlier value.
        if (MessageBox.Show(this, msg, "Подтверждение очистки",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        // The disk choice is copied only after Yes, so toggling the checkbox alone never changes
        // the property.
        DeleteFilesFromDisk = _chkDelete.Checked;
        DialogResult = DialogResult.OK;
        Close();
    }
}
