using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RastrNet.Ui
{
    public sealed partial class FrmRasterizeStyles
    {
        private readonly RasterizeSettings _s;
        private readonly RasterizeRequest _req;

        /// <param name="req">null — только правка установок, без выгрузки.</param>
        public FrmRasterizeStyles(RasterizeSettings s, RasterizeRequest req)
        {
            _s = s;
            _req = req;
            _bgColor = _s.GetBgColor();
            Text = "RastrNet — растеризация окна";
            Size = new Size(1000, 560);
            StartPosition = FormStartPosition.CenterParent;
            ShowIcon = false;

            var tabs = new TabControl { Dock = DockStyle.Fill };
            BuildTabLayers(tabs);
            BuildTabBackgroundText(tabs);
            BuildTabEdge(tabs);
            BuildTabRasters(tabs);
            _chkTxtEn.CheckedChanged += ChkTxtEn_CheckedChanged;

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 40 };
            _barProgress = new ProgressBar { Location = new Point(10, 10), Width = 300, Minimum = 0, Maximum = 100 };
            _lblStatus = new Label { Location = new Point(320, 13), Width = 440 };
            _btnOk = new Button { Text = "OK", Location = new Point(770, 8), Width = 100 };
            _btnCancel = new Button { Text = "Отмена", Location = new Point(880, 8), Width = 100, DialogResult = DialogResult.Cancel };
            _btnOk.Click += BtnOk_Click;
            bottom.Controls.AddRange(new Control[] { _barProgress, _lblStatus, _btnOk, _btnCancel });
            Controls.Add(tabs);
            Controls.Add(bottom);
            CancelButton = _btnCancel;
            SyncTextBlockEnabled();
        }

        private void BuildTabLayers(TabControl tabs)
        {
            var tab = new TabPage("Слои");
            _gridLayers = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false };
            _gridLayers.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Вкл", Width = 45 });
            _gridLayers.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Слой", Width = 300, ReadOnly = true });
            _gridLayers.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Цвет (двойной щелчок)", Width = 150, ReadOnly = true });
            _gridLayers.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Толщина, мм", Width = 100 });
            var lt = new DataGridViewComboBoxColumn { HeaderText = "Тип линии", Width = 140 };
            for (int t = 0; t <= 4; t++) lt.Items.Add(LtName(t));
            _gridLayers.Columns.Add(lt);
            foreach (LayerStyle d in _req != null ? _req.Layers : _s.Layers)
            {
                LayerStyle st = _s.Layers.FirstOrDefault(x => x.Name == d.Name) ?? d;
                int i = _gridLayers.Rows.Add(st.On, st.Name, st.Color, st.WidthMm.ToString(System.Globalization.CultureInfo.InvariantCulture), LtName(st.LineType));
                PaintColorCell(_gridLayers.Rows[i].Cells[2], st.Color);
            }
            _gridLayers.CellDoubleClick += (o, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex != 2) return;
                var cell = _gridLayers.Rows[e.RowIndex].Cells[2];
                var c = Pick(Int(cell.Value, 0));
                if (c >= 0) { cell.Value = c; PaintColorCell(cell, c); }
            };
            tab.Controls.Add(_gridLayers);
            tabs.TabPages.Add(tab);
        }

        private static void PaintColorCell(DataGridViewCell cell, int c)
        {
            cell.ToolTipText = Hex(c);
            cell.Style.BackColor = cell.Style.ForeColor = cell.Style.SelectionBackColor = cell.Style.SelectionForeColor = Rgb(c);
        }

        private void BuildTabRasters(TabControl tabs)
        {
            var tab = new TabPage("Растры окна");
            _lvRasters = new ListView { View = View.Details, FullRowSelect = true, CheckBoxes = true, Location = new Point(10, 10), Size = new Size(700, 400) };
            foreach (var h in new[] { "Растр", "Размер, px", "м/px", "Путь", "Бл", "Сл", "Вк" })
                _lvRasters.Columns.Add(h, h.Length > 2 ? 140 : 40);
            _lbOrder = new ListBox { Location = new Point(720, 30), Size = new Size(250, 380) };
            _rastersSync = true;
            foreach (RasterEntry r in _req?.Rasters ?? new System.Collections.Generic.List<RasterEntry>())
            {
                var it = new ListViewItem(new[] { SafeName(r.Path), r.PixelWidth + "×" + r.PixelHeight,
                    r.PixelWidth > 0 ? ((r.MaxX - r.MinX) / r.PixelWidth).ToString("F3") : "", r.Path,
                    r.Base ? "✓" : "", r.Overlay ? "✓" : "", r.Include ? "✓" : "" }) { Tag = r, Checked = r.Include };
                _lvRasters.Items.Add(it);
                _lbOrder.Items.Insert(0, r);
            }
            _rastersSync = false;
            _lvRasters.ItemChecked += (o, e) => { if (!_rastersSync) e.Item.SubItems[6].Text = e.Item.Checked ? "✓" : ""; };
            _lvRasters.MouseClick += LvRasters_MouseClick;
            _lvRasters.KeyDown += LvRasters_KeyDown;
            _lbOrder.MouseClick += LbOrder_MouseClick;
            var on = new Button { Text = "Все вкл", Location = new Point(10, 420), Width = 100 };
            var off = new Button { Text = "Все выкл", Location = new Point(120, 420), Width = 100 };
            on.Click += BtnAllOn_Click;
            off.Click += BtnAllOff_Click;
            tab.Controls.AddRange(new Control[] { _lvRasters, new Label { Text = "Порядок (щелчок — наверх):", Location = new Point(720, 10), Width = 250 }, _lbOrder, on, off });
            tabs.TabPages.Add(tab);
        }

        /// <summary>Бл и Сл взаимоисключающие; Вк — галочка строки.</summary>
        private void ToggleRasterFlag(ListViewItem it, int col)
        {
            if (col == 6) { it.Checked = !it.Checked; return; }
            bool on = it.SubItems[col].Text.Length == 0;
            it.SubItems[col].Text = on ? "✓" : "";
            if (on) it.SubItems[col == 4 ? 5 : 4].Text = "";
        }

        private void SetAllRasters(bool on)
        {
            foreach (ListViewItem it in _lvRasters.Items) it.Checked = on;
        }

        /// <summary>Переносит значения контролов в установки и запрос, запускает выгрузку (форма показывает прогресс), закрывает форму.</summary>
        private void Apply()
        {
            _s.Transparent = _chkTransparent.Checked;
            _s.BgColor = _bgColor;
            _s.BgAlpha = (int)_numBgAlpha.Value;
            _s.MaxSide = (int)_numMaxSide.Value;
            _s.PxPerMm = (double)_numMmScale.Value;
            _s.VectorOnly = _chkVectorOnly.Checked;
            _s.PixelM = (double)_numPixelM.Value;
            _s.PixelAuto = _chkPixelAuto.Checked;
            _s.TextEnabled = _chkTxtEn.Checked;
            _s.TextRotate = _chkTxtRot.Checked;
            _s.TextColor = _chkTxtCol.Checked;
            _s.TextAttrs = _chkTxtAtt.Checked;
            _s.TextHaloOutside = _chkTxtHaloOut.Checked;
            _s.TextHaloRadiusPx = (int)_numTxtRad.Value;
            _s.TextFallbackM = (double)_numTxtFb.Value;
            _s.CaptureScreenPrimitives = _chkCaptureScreen.Checked;
            _s.EdgeVectorEnabled = _chkEdgeVec.Checked;
            _s.EdgeVectorW = (float)_numEdgeVecW.Value;
            _s.EdgeVectorAlpha = (int)_numEdgeVecA.Value;
            _s.EdgeRasterEnabled = _chkEdgeRas.Checked;
            _s.EdgeRasterW = (float)_numEdgeRasW.Value;
            _s.EdgeRasterAlpha = (int)_numEdgeRasA.Value;
            _s.EdgeInkAlphaMin = (int)_numEdgeThr.Value;
            foreach (DataGridViewRow r in _gridLayers.Rows)
            {
                var st = new LayerStyle
                {
                    On = Bool(r.Cells[0].Value), Name = Convert.ToString(r.Cells[1].Value), Color = Int(r.Cells[2].Value, 0),
                    WidthMm = Dbl(r.Cells[3].Value, 0.3), LineType = LtIndex(Convert.ToString(r.Cells[4].Value))
                };
                _s.Layers.RemoveAll(x => x.Name == st.Name);
                _s.Layers.Add(st);
            }
            if (_req != null)
            {
                _req.SingleOutput = _chkSingleOutput.Checked;
                foreach (ListViewItem it in _lvRasters.Items)
                {
                    var r = (RasterEntry)it.Tag;
                    r.Base = it.SubItems[4].Text.Length > 0;
                    r.Overlay = it.SubItems[5].Text.Length > 0;
                    r.Include = it.Checked;
                }
                _req.Rasters = _lbOrder.Items.Cast<RasterEntry>().Reverse().ToList();
                _btnOk.Enabled = _btnCancel.Enabled = false;
                _req.Run?.Invoke(this);
            }
            DialogResult = DialogResult.OK;
        }
    }
}
