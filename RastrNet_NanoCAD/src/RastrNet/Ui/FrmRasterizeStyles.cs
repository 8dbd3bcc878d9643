/*
 * Builds and runs a Windows Forms settings dialog for raster export. Tabs of controls are laid out
 * top to bottom with a running y offset, and each control is seeded from getters on _s and clamped
 * into its allowed range. Colour buttons open a ColorDialog through Pick and store the result as a
 * packed 0xRRGGBB integer, which Hex and Rgb turn into a caption and a swatch. Mouse and keyboard
 * handlers reorder the layer list and toggle the flag columns of the raster list. SetProgress lets
 * another thread report export progress onto the form's UI thread.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace RastrNet.Ui
{
    /// <summary>Окно настроек выгрузки: стили объектов + фон.</summary>
    public sealed partial class FrmRasterizeStyles : Form
    {
        /// <summary>
        /// Background colour packed as 0xRRGGBB; picking a new one updates this field and the
        /// button swatch only, while the text and edge colours are written straight through the _s
        /// setters.
        /// </summary>
        private int _bgColor;
        private DataGridView _gridLayers;
        private CheckBox _chkTransparent, _chkVectorOnly, _chkSingleOutput;
        private NumericUpDown _numBgAlpha,_numMaxSide,_numMmScale,_numPixelM;
        private CheckBox _chkPixelAuto;
        private Button _btnBg;
        private CheckBox _chkTxtEn,_chkTxtRot,_chkTxtCol,_chkTxtAtt,_chkTxtHaloOut;
        private NumericUpDown _numTxtRad,_numTxtFb;
        private Button _btnTxtCol,_btnTxtHalo;
        private CheckBox _chkEdgeVec,_chkEdgeRas,_chkCaptureScreen;
        private NumericUpDown _numEdgeVecW,_numEdgeVecA,_numEdgeRasW,_numEdgeRasA,_numEdgeThr;
        private Button _btnEdgeVecCol,_btnEdgeRasCol;
        private ListView _lvRasters; private bool _rastersSync;
        private ListBox _lbOrder;
        private ProgressBar _barProgress; private Label _lblStatus;
        private Button _btnOk,_btnCancel;

        /// <summary>Прогресс выгрузки (потокобезопасно через BeginInvoke). pct 0–100, phase = подпись.</summary>
        public void SetProgress(int pct, string phase)
        {
            // Every exception is swallowed, so a progress report that races with the form closing,
            // for example an ObjectDisposedException after the checks below, cannot crash the
            // caller.
            try
            {
                // Progress may keep arriving after the dialog is closed, so a disposed form or bar
                // ends the call silently.
                if (IsDisposed || _barProgress == null || _barProgress.IsDisposed) return;
                if (_barProgress.InvokeRequired)
                {
                    // When called off the UI thread, the same call is queued asynchronously onto
                    // the bar's thread and this call returns at once; the queued call passes the
                    // guards again before it touches any control.
                    _barProgress.BeginInvoke(new Action(() => SetProgress(pct, phase)));
                    return;
                }
                // Out-of-range input is clamped rather than rejected, because ProgressBar.Value
                // throws outside 0–100: pct 150 gives 100 and pct -5 gives 0.
                int v = Math.Max(0, Math.Min(100, pct));
                _barProgress.Value = v;
                string ph = phase ?? "";
                // Long captions are cut to 61 characters plus an ellipsis, 62 in all; a
                // 70-character phase keeps its first 61 characters.
                if (ph.Length > 64) ph = ph.Substring(0, 61) + "…";
                // D3 zero-pads the percentage, so pct 7 with phase "scan" shows "[007%] scan".
                _lblStatus.Text = $"[{v:D3}%] {ph}";
            }
            catch { }
        }

        private void SyncTextBlockEnabled()
        {
            // Sets Enabled to true on each of the nine text burn-in controls, including _chkTxtEn
            // itself.
            foreach (var c in new Control[] { _chkTxtEn,_chkTxtRot,_chkTxtCol,_chkTxtAtt,_chkTxtHaloOut,
                _numTxtRad, _numTxtFb, _btnTxtCol, _btnTxtHalo })
                c.Enabled = true;
        }

        //нажатие мышью в списке порядка — доставить слой НАВЕРХ
        private void LbOrder_MouseClick(object s, MouseEventArgs e)
        {
            // Определяет индекс элемента списка по координатам мыши. Доставляет слой наверх.
            int i = _lbOrder.IndexFromPoint(e.Location);
            // IndexFromPoint returns a negative value when the click lands below the last item, so
            // clicks on empty space do nothing.
            if (i < 0) return;
            if (i != 0)
            {
                // The clicked item is removed and reinserted at index 0, so the others shift down
                // one: A, B, C with C clicked becomes C, A, B.
                var it = _lbOrder.Items[i];
                _lbOrder.Items.RemoveAt(i);
                _lbOrder.Items.Insert(0, it);
            }
            // Selection moves to the top in every case, including a click on the item that is
            // already first.
            _lbOrder.SelectedIndex = 0;
        }

        private void BuildTabBackgroundText(TabControl tabs)
        {
            // P is both the panel padding and the starting y; each row below advances y by a fixed
            // step of 24 to 40 pixels.
            const int P = 12;
            var tab = new TabPage("Фон и текст");
            var p = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(P) };
            int y = P;

            _chkTransparent = new CheckBox { Text = "Прозрачный фон (альфа)", Location = new Point(10, y), Width = 200, Checked = _s.GetTransparent() };
            _btnBg = new Button { Text = "Цвет фона", Location = new Point(220, y - 3), Width = 110, BackColor = Rgb(_bgColor) };
            // Pick returns -1 when the dialog is cancelled, so the check keeps the previous
            // colour.
            _btnBg.Click += (o, e) => { var c = Pick(_bgColor); if (c >= 0) { _bgColor = c; _btnBg.BackColor = Rgb(c); } };
            p.Controls.Add(_chkTransparent); p.Controls.Add(_btnBg);
            p.Controls.Add(new Label { Text = "Альфа:", Location = new Point(345, y + 3), Width = 50 });
            // Seeded values are clamped first because NumericUpDown.Value throws
            // ArgumentOutOfRangeException outside Minimum..Maximum.
            _numBgAlpha = new NumericUpDown { Location = new Point(400, y), Width = 62, Minimum = 0, Maximum = 255, Value = Clamp(_s.GetBgAlpha(), 0, 255) };
            p.Controls.Add(_numBgAlpha);
            p.Controls.Add(new Label { Text = "Макс. сторона:", Location = new Point(480, y + 3), Width = 95 });
            // Clamp only bounds the stored value and does not snap it to the 512 increment: 20000
            // becomes 16384 and 3000 stays 3000.
            _numMaxSide = new NumericUpDown { Location = new Point(578, y), Width = 80, Minimum = 512, Maximum = 16384, Increment = 512, Value = Clamp(_s.GetMaxSide(), 512, 16384) };
            p.Controls.Add(_numMaxSide);
            p.Controls.Add(new Label { Text = "px на 1 мм САПР:", Location = new Point(672, y + 3), Width = 110 });
            // The value is bounded to 1–40 while still a double and only then cast to decimal, so
            // 0.3 shows as 1.0.
            _numMmScale = new NumericUpDown { Location = new Point(786, y), Width = 62, Minimum = 1, Maximum = 40, DecimalPlaces = 1, Increment = 0.5m, Value = (decimal)Math.Max(1, Math.Min(40, _s.GetPxPerMm())) };
            p.Controls.Add(_numMmScale);
            y += 36;
            _chkVectorOnly = new CheckBox { Text = "Только вектор (без подложки)", Location = new Point(10, y), Width = 230, Checked = _s.GetVectorOnly() };
            // The checkbox starts checked when _req is null; otherwise it follows
            // _req.GetSingleOutput().
            _chkSingleOutput = new CheckBox { Text = "Единый выход (база + оверлей + вектор = 1 объект)", Location = new Point(250, y), Width = 380, Checked = _req == null || _req.GetSingleOutput() };
            p.Controls.Add(_chkVectorOnly); p.Controls.Add(_chkSingleOutput);
            y += 36;

            p.Controls.Add(new Label { Text = "─── Разрешение растра ───", Location = new Point(10, y), Width = 400, ForeColor = Color.Gray });
            y += 24;
            p.Controls.Add(new Label { Text = "Шаг растра, м/px:", Location = new Point(10, y + 3), Width = 110 });
            // DecClamp bounds the double into 0.01–5 before the decimal conversion, and NaN or
            // infinity falls back to 0.01.
            _numPixelM = new NumericUpDown { Location = new Point(125, y), Width = 70, Minimum = 0.01m, Maximum = 5m, DecimalPlaces = 2, Increment = 0.05m, Value = DecClamp(_s.GetPixelM(), 0.01, 5) };
            p.Controls.Add(_numPixelM);
            _chkPixelAuto = new CheckBox { Text = "Авто (по самым мелким растрам окна)", Location = new Point(210, y), Width = 300, Checked = _s.GetPixelAuto() };
            p.Controls.Add(_chkPixelAuto);
            p.Controls.Add(new Label { Text = "0.10 м/px: подпись 2.5 м ≈ 25 px — читаемо.", Location = new Point(520, y + 3), Size = new Size(420, 20), ForeColor = Color.Gray });
            y += 40;

            p.Controls.Add(new Label { Text = "─── Прожиг текста (только режим «форма») ───", Location = new Point(10, y), Width = 460, ForeColor = Color.Gray });
            y += 26;
            _chkTxtEn = new CheckBox { Text = "Вкл", Location = new Point(10, y), Width = 45, Checked = _s.GetTextEnabled() };
            _chkTxtRot = new CheckBox { Text = "поворот CAD", Location = new Point(60, y), Width = 100, Checked = _s.GetTextRotate() };
            _chkTxtCol = new CheckBox { Text = "цвет CAD", Location = new Point(165, y), Width = 85, Checked = _s.GetTextColor() };
            _chkTxtAtt = new CheckBox { Text = "атрибуты", Location = new Point(255, y), Width = 80, Checked = _s.GetTextAttrs() };
            _chkTxtHaloOut = new CheckBox { Text = "ореол только снаружи", Location = new Point(340, y), Width = 160, Checked = _s.GetTextHaloOutside() };
            p.Controls.AddRange(new Control[] { _chkTxtEn, _chkTxtRot, _chkTxtCol, _chkTxtAtt, _chkTxtHaloOut });
            y += 32;
            p.Controls.Add(new Label { Text = "Цвет текста", Location = new Point(10, y + 3), Width = 80 });
            _btnTxtCol = new Button { Text = Hex(_s.GetTextFgColor()), Location = new Point(95, y), Width = 75, BackColor = Rgb(_s.GetTextFgColor()) };
            // The picked text colour goes straight into _s and then into the caption and swatch,
            // so cancelling the form later does not undo it here.
            _btnTxtCol.Click += (o, e) => { var c = Pick(_s.GetTextFgColor()); if (c >= 0) { _s.SetTextFgColor(c); _btnTxtCol.Text = Hex(c); _btnTxtCol.BackColor = Rgb(c); } };
            p.Controls.Add(_btnTxtCol);
            p.Controls.Add(new Label { Text = "Цвет ореола", Location = new Point(180, y + 3), Width = 80 });
            _btnTxtHalo = new Button { Text = Hex(_s.GetTextHaloColor()), Location = new Point(265, y), Width = 75, BackColor = Rgb(_s.GetTextHaloColor()) };
            _btnTxtHalo.Click += (o, e) => { var c = Pick(_s.GetTextHaloColor()); if (c >= 0) { _s.SetTextHaloColor(c); _btnTxtHalo.Text = Hex(c); _btnTxtHalo.BackColor = Rgb(c); } };
            p.Controls.Add(_btnTxtHalo);
            p.Controls.Add(new Label { Text = "Радиус ореола", Location = new Point(350, y + 3), Width = 90 });
            // The halo radius is clamped to 0–8 pixels; 0 is a valid value.
            _numTxtRad = new NumericUpDown { Location = new Point(445, y), Width = 50, Minimum = 0, Maximum = 8, Value = Clamp(_s.GetTextHaloRadiusPx(), 0, 8) };
            p.Controls.Add(_numTxtRad);
            p.Controls.Add(new Label { Text = "Высота если нет CAD, м", Location = new Point(505, y + 3), Width = 145 });
            // The fallback text height is bounded to 0.1–100 in double before the decimal cast,
            // matching the control's minimum of 0.1.
            _numTxtFb = new NumericUpDown { Location = new Point(655, y), Width = 65, Minimum = 0.1m, Maximum = 100, DecimalPlaces = 1, Increment = 0.5m, Value = (decimal)Math.Max(0.1, Math.Min(100, _s.GetTextFallbackM())) };
            p.Controls.Add(_numTxtFb);
            y += 40;
            p.Controls.Add(new Label
            {
                Location = new Point(10, y), Size = new Size(940, 56), ForeColor = Color.Gray,
                Text = "Геометрия в ОБОИХ режимах захватывается через AcGi (включая содержимое блоков).\nРежим «как на экране»: цвет/поворот/шрифт — как в CAD. Режим «форма»: единообразные стили и текст по чекбоксам выше.\nНа непрозрачном белом фоне почти-белые чернила автоматически темнеют (видимость)."
            });
            // The panel is added to the tab before the tab goes into the TabControl, so tabs
            // appear in the order the Build methods are called.
            tab.Controls.Add(p);
            tabs.TabPages.Add(tab);
        }

        private void BuildTabEdge(TabControl tabs)
        {
            var tab = new TabPage("Контрастная кайма");
            var p = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(12) };
            p.Controls.Add(new Label
            {
                Location = new Point(10, 10), Size = new Size(940, 46),
                Text = "Кайма (ореол) делает тонкие линии и подписи различимыми поверх плотного рисунка.\n"
                     + "Векторное окружение — линии/текст/границы штриховок. Пиксельное — цветные пиксели прозрачных растров (НСПД/ФГИС)."
            });
            // The first row starts at 66, below the 46-pixel explanatory label placed at y 10.
            int y = 66;
            // When unchecked, the caption text describes uniform styling by shape instead of
            // screen-like styling.
            _chkCaptureScreen = new CheckBox { Text = "Стилизация «как на экране» (AcGi). Снято = единообразно по форме (OCR).", Location = new Point(10, y), Width = 760, Checked = _s.GetCaptureScreenPrimitives() };
            p.Controls.Add(_chkCaptureScreen);
            y += 40;

            p.Controls.Add(new Label { Text = "─── Векторное окружение ───", Location = new Point(10, y), Width = 400, ForeColor = Color.Gray });
            y += 24;
            _chkEdgeVec = new CheckBox { Text = "Кайма вокруг линий и текста", Location = new Point(10, y), Width = 250, Checked = _s.GetEdgeVectorEnabled() };
            p.Controls.Add(_chkEdgeVec);
            p.Controls.Add(new Label { Text = "Ширина, px:", Location = new Point(270, y + 3), Width = 75 });
            // This uses the float overload of DecClamp, which widens to double and clamps to 0–12.
            _numEdgeVecW = new NumericUpDown { Location = new Point(348, y), Width = 60, Minimum = 0, Maximum = 12, DecimalPlaces = 1, Increment = 0.5m, Value = DecClamp(_s.GetEdgeVectorW(), 0f, 12f) };
            p.Controls.Add(_numEdgeVecW);
            p.Controls.Add(new Label { Text = "Цвет:", Location = new Point(418, y + 3), Width = 40 });
            _btnEdgeVecCol = new Button { Text = Hex(_s.GetEdgeVectorColor()), Location = new Point(460, y - 1), Width = 80, BackColor = Rgb(_s.GetEdgeVectorColor()) };
            _btnEdgeVecCol.Click += (o, e) => { var c = Pick(_s.GetEdgeVectorColor()); if (c >= 0) { _s.SetEdgeVectorColor(c); _btnEdgeVecCol.Text = Hex(c); _btnEdgeVecCol.BackColor = Rgb(c); } };
            p.Controls.Add(_btnEdgeVecCol);
            p.Controls.Add(new Label { Text = "Альфа:", Location = new Point(550, y + 3), Width = 45 });
            _numEdgeVecA = new NumericUpDown { Location = new Point(598, y), Width = 62, Minimum = 0, Maximum = 255, Value = Clamp(_s.GetEdgeVectorAlpha(), 0, 255) };
            p.Controls.Add(_numEdgeVecA);
            y += 40;

            p.Controls.Add(new Label { Text = "─── Пиксельное окружение (прозрачные растры) ───", Location = new Point(10, y), Width = 460, ForeColor = Color.Gray });
            y += 24;
            _chkEdgeRas = new CheckBox { Text = "Кайма вокруг цветных пикселей", Location = new Point(10, y), Width = 250, Checked = _s.GetEdgeRasterEnabled() };
            p.Controls.Add(_chkEdgeRas);
            p.Controls.Add(new Label { Text = "Ширина, px:", Location = new Point(270, y + 3), Width = 75 });
            _numEdgeRasW = new NumericUpDown { Location = new Point(348, y), Width = 60, Minimum = 0, Maximum = 12, DecimalPlaces = 1, Increment = 0.5m, Value = DecClamp(_s.GetEdgeRasterW(), 0f, 12f) };
            p.Controls.Add(_numEdgeRasW);
            p.Controls.Add(new Label { Text = "Цвет:", Location = new Point(418, y + 3), Width = 40 });
            _btnEdgeRasCol = new Button { Text = Hex(_s.GetEdgeRasterColor()), Location = new Point(460, y - 1), Width = 80, BackColor = Rgb(_s.GetEdgeRasterColor()) };
            _btnEdgeRasCol.Click += (o, e) => { var c = Pick(_s.GetEdgeRasterColor()); if (c >= 0) { _s.SetEdgeRasterColor(c); _btnEdgeRasCol.Text = Hex(c); _btnEdgeRasCol.BackColor = Rgb(c); } };
            p.Controls.Add(_btnEdgeRasCol);
            p.Controls.Add(new Label { Text = "Альфа:", Location = new Point(550, y + 3), Width = 45 });
            _numEdgeRasA = new NumericUpDown { Location = new Point(598, y), Width = 62, Minimum = 0, Maximum = 255, Value = Clamp(_s.GetEdgeRasterAlpha(), 0, 255) };
            p.Controls.Add(_numEdgeRasA);
            y += 38;
            p.Controls.Add(new Label { Text = "Порог «чернил» по альфе:", Location = new Point(10, y + 3), Width = 200 });
            // The ink threshold starts at 1 rather than 0, and stored values below 1 are raised to
            // 1.
            _numEdgeThr = new NumericUpDown { Location = new Point(215, y), Width = 62, Minimum = 1, Maximum = 255, Value = Clamp(_s.GetEdgeInkAlphaMin(), 1, 255) };
            p.Controls.Add(_numEdgeThr);
            y += 40;

            var btnPresetWhite = new Button
            {
                Text = "Белая кайма 2 px (рекомендуется)", Left = 10, Top = y, Width = 250, Height = 28
            };
            // The white preset sets both edge kinds at once: enabled, 2 px wide, vector alpha 255,
            // raster alpha 220, white colour and ink threshold 32.
            btnPresetWhite.Click += (o, e) =>
            {
                _chkEdgeVec.Checked = true; _chkEdgeRas.Checked = true;
                _numEdgeVecW.Value = 2.0m; _numEdgeRasW.Value = 2.0m;
                _numEdgeVecA.Value = 255; _numEdgeRasA.Value = 220;
                // Colours go straight through the _s setters, while widths, alphas and check
                // states stay only in the controls.
                _s.SetEdgeVectorColor(0xFFFFFF);
                _btnEdgeVecCol.Text = Hex(0xFFFFFF); _btnEdgeVecCol.BackColor = Rgb(0xFFFFFF);
                _s.SetEdgeRasterColor(0xFFFFFF);
                _btnEdgeRasCol.Text = Hex(0xFFFFFF); _btnEdgeRasCol.BackColor = Rgb(0xFFFFFF);
                _numEdgeThr.Value = 32;
            };
            var btnPresetOff = new Button { Text = "Выключить кайму", Left = 270, Top = y, Width = 160, Height = 28 };
            // The off preset only unchecks the two edge boxes; widths, alphas, colours and
            // threshold keep their values, so re-checking restores the previous look.
            btnPresetOff.Click += (o, e) =>
            {
                _chkEdgeVec.Checked = false; _chkEdgeRas.Checked = false;
            };
            p.Controls.Add(btnPresetWhite);
            p.Controls.Add(btnPresetOff);

            tab.Controls.Add(p);
            tabs.TabPages.Add(tab);
        }

        // ─────────────────────── утилиты ───────────────────────

        private static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>
        /// Converts a possibly invalid double into a decimal inside [lo, hi] for
        /// NumericUpDown.Value.
        /// </summary>
        private static decimal DecClamp(double v, double lo, double hi)
        {
            // Casting NaN or infinity to decimal throws OverflowException, so those values are
            // replaced by lo first.
            if (double.IsNaN(v) || double.IsInfinity(v)) v = lo;
            if (v < lo) v = lo;
            if (v > hi) v = hi;
            // Past the clamps v lies in [lo, hi]; for example 7.3 with bounds 0–5 returns 5.
            return (decimal)v;
        }

        /// <summary>
        /// Widens the float and its bounds to double so both overloads share one clamp and one NaN
        /// guard.
        /// </summary>
        private static decimal DecClamp(float v, float lo, float hi)
        {
            return DecClamp((double)v, lo, hi);
        }

        /// <summary>
        /// Opens a modal colour dialog starting at cur and returns the choice packed as 0xRRGGBB,
        /// or -1 when it is not confirmed with OK.
        /// </summary>
        private static int Pick(int cur)
        {
            using var dlg = new ColorDialog { Color = Rgb(cur), FullOpen = true };
            // The channels are packed as R<<16 | G<<8 | B; R 255, G 128, B 64 gives 0xFF8040,
            // which is 16744512, always non-negative and so never equal to the -1 cancel value.
            return dlg.ShowDialog() == DialogResult.OK ? (dlg.Color.R << 16) | (dlg.Color.G << 8) | dlg.Color.B : -1;
        }

        /// <summary>
        /// Only the low 24 bits are formatted as six upper-case hex digits: 0x1FF8040 gives
        /// "#FF8040".
        /// </summary>
        private static string Hex(int v) { return "#" + (v & 0xFFFFFF).ToString("X6"); }

        /// <summary>
        /// Unpacks the 0xRRGGBB layout used by Pick: 0xFF8040 gives R 255, G 128, B 64, always with
        /// full alpha.
        /// </summary>
        private static Color Rgb(int v) { return Color.FromArgb((v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF); }

        /// <summary>
        /// Maps a line-type code to its list caption; code 0 and every code outside 1–4 become the
        /// solid caption.
        /// </summary>
        private static string LtName(int t)
        {
            switch (t)
            {
                case 1: return "Штрих";
                case 2: return "Пунктир";
                case 3: return "Штрих-точка";
                case 4: return "Штрих-2точки";
                default: return "Сплошная";
            }
        }

        /// <summary>
        /// The exact inverse of LtName for codes 0–4, so the captions must match string for string;
        /// unknown text maps to 0, and 7 round-trips as 0.
        /// </summary>
        private static int LtIndex(string s)
        {
            switch (s)
            {
                case "Штрих": return 1;
                case "Пунктир": return 2;
                case "Штрих-точка": return 3;
                case "Штрих-2точки": return 4;
                default: return 0;
            }
        }

        /// <summary>
        /// Converts a cell value through its invariant-culture string form; null becomes an empty
        /// string, fails to parse and yields def, as does "1.5".
        /// </summary>
        private static int Int(object o, int def)
        { int x; return int.TryParse(Convert.ToString(o), NumberStyles.Integer, CultureInfo.InvariantCulture, out x) ? x : def; }

        /// <summary>
        /// Parses a cell value as a double, or returns def when both cultures reject it.
        /// </summary>
        private static double Dbl(object o, double def)
        {
            var s = Convert.ToString(o);
            double d;
            // The invariant culture is tried first, so "2.5" reads as 2.5 whatever the user's
            // locale.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            // Falls back to the current culture, so "2,5" reads as 2.5 under a locale whose
            // decimal separator is a comma.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out d)) return d;
            return def;
        }
        /// <summary>
        /// True only for a boxed bool true; strings such as "True", nulls and other types give
        /// false.
        /// </summary>
        private static bool Bool(object o) { return o is bool && (bool)o; }

        // нажатие в колонке галочек «Бл / Сл / Вк» — переключить режим (понятный способ он-выкл)
        //клик по ячейке списка — галочки Бл/Сл/Вк
        //устанавливает активность либо снимает флаг в выбранной строке списка растров
        private void LvRasters_MouseClick(object s, MouseEventArgs e)
        {
            // Resolves which row and cell the click hit; a click outside any row has no item and
            // is ignored.
            var hit = _lvRasters.HitTest(e.Location);
            if (hit?.Item == null) return;
            // IndexOf gives the column index of the clicked cell, or -1 when no cell was hit,
            // which the range check then rejects.
            int col = hit.Item.SubItems.IndexOf(hit.SubItem);    // 4=Бл 5=Сл 6=Вк
            // Only the three flag columns 4–6 toggle; clicks on the name and other columns keep
            // normal selection behaviour.
            if (col < 4 || col > 6) return;
            ToggleRasterFlag(hit.Item, col);
        }

        private void LvRasters_KeyDown(object s, KeyEventArgs e)
        {
            // Only the first selected row is toggled, even when several rows are selected.
            if (_lvRasters.SelectedItems.Count == 0) return;
            var it = _lvRasters.SelectedItems[0];
            int col = -1;
            // Space or 1 toggles column 4, 2 toggles column 5 and 3 toggles column 6, on either
            // the main row or the numpad.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.D1 || e.KeyCode == Keys.NumPad1) col = 4;
            else if (e.KeyCode == Keys.D2 || e.KeyCode == Keys.NumPad2) col = 5;
            else if (e.KeyCode == Keys.D3 || e.KeyCode == Keys.NumPad3) col = 6;
            if (col < 0) return;
            ToggleRasterFlag(it, col);
            // Marking the key handled and suppressing KeyPress keeps the ListView from also
            // treating the key as type-ahead search.
            e.Handled = true; e.SuppressKeyPress = true;
        }

        /// <summary>
        /// Shows just the file name of a path; a null or empty path gets a placeholder, and if
        /// GetFileName throws, the raw string is returned.
        /// </summary>
        private static string SafeName(string p)
        { try { return string.IsNullOrEmpty(p) ? "(без файла)" : Path.GetFileName(p); } catch { return p ?? ""; } }

        /// <summary>
        /// A change to the text enable checkbox routes to SyncTextBlockEnabled; OK routes to Apply.
        /// </summary>
        private void ChkTxtEn_CheckedChanged(object o, EventArgs e) { SyncTextBlockEnabled(); }
        private void BtnOk_Click(object o, EventArgs e) { Apply(); }
        /// <summary>
        /// The all-on and all-off buttons pass true or false to SetAllRasters.
        /// </summary>
        private void BtnAllOn_Click(object o, EventArgs e) { SetAllRasters(true); }
        private void BtnAllOff_Click(object o, EventArgs e) { SetAllRasters(false); }
        /// <summary>
        /// Same steps as the background lambda in BuildTabBackgroundText: it updates _bgColor and
        /// the swatch only when Pick does not return -1.
        /// </summary>
        private void BtnBg_Click(object o, EventArgs e)
        { var c=Pick(_bgColor); if(c>=0){_bgColor=c;_btnBg.BackColor=Rgb(c);} }
        /// <summary>
        /// Each of these colour handlers writes the picked colour through its _s setter, then
        /// refreshes the button's hex caption and swatch; a cancel leaves all three unchanged.
        /// </summary>
        private void BtnTxtCol_Click(object o, EventArgs e)
        { var c=Pick(_s.GetTextFgColor()); if(c>=0){_s.SetTextFgColor(c);_btnTxtCol.Text=Hex(c);_btnTxtCol.BackColor=Rgb(c);} }
        private void BtnTxtHalo_Click(object o, EventArgs e)
        { var c=Pick(_s.GetTextHaloColor()); if(c>=0){_s.SetTextHaloColor(c);_btnTxtHalo.Text=Hex(c);_btnTxtHalo.BackColor=Rgb(c);} }
        private void BtnEdgeVecCol_Click(object o, EventArgs e)
        { var c=Pick(_s.GetEdgeVectorColor()); if(c>=0){_s.SetEdgeVectorColor(c);_btnEdgeVecCol.Text=Hex(c);_btnEdgeVecCol.BackColor=Rgb(c);} }
        private void BtnEdgeRasCol_Click(object o, EventArgs e)
        { var c=Pick(_s.GetEdgeRasterColor()); if(c>=0){_s.SetEdgeRasterColor(c);_btnEdgeRasCol.Text=Hex(c);_btnEdgeRasCol.BackColor=Rgb(c);} }
        /// <summary>
        /// Performs the same steps as the white preset lambda wired in BuildTabEdge, with the same
        /// widths, alphas, colours and threshold.
        /// </summary>
        private void BtnPresetWhite_Click(object o, EventArgs e)
        {
                _chkEdgeVec.Checked = true; _chkEdgeRas.Checked = true;
                _numEdgeVecW.Value = 2.0m; _numEdgeRasW.Value = 2.0m;
                _numEdgeVecA.Value = 255; _numEdgeRasA.Value = 220;
                _s.SetEdgeVectorColor(0xFFFFFF);
                _btnEdgeVecCol.Text = Hex(0xFFFFFF); _btnEdgeVecCol.BackColor = Rgb(0xFFFFFF);
                _s.SetEdgeRasterColor(0xFFFFFF);
                _btnEdgeRasCol.Text = Hex(0xFFFFFF); _btnEdgeRasCol.BackColor = Rgb(0xFFFFFF);
                _numEdgeThr.Value = 32;
        }
        /// <summary>
        /// Like the off preset lambda, it only unchecks the two edge boxes and leaves the other
        /// edge settings as they are.
        /// </summary>
        private void BtnPresetOff_Click(object o, EventArgs e)
        { _chkEdgeVec.Checked = false; _chkEdgeRas.Checked = false; }
    }
}
