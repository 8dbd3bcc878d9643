/*
 * A modal form that sends a prompt together with the raster's bytes to a chat provider and shows
 * the reply. EnsureSessionAsync has to open a session before anything can be sent: until it
 * succeeds _session is null and Send only warns, and if it fails Send is disabled. Each send
 * replaces the cancellation source. A reply the user confirms closes the form with DialogResult.OK
 * and leaves the text in Response for the caller.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RastrNet.Ui
{
    /// <summary>
    /// Диалог с AI-провайдером по растровой подложке.
    /// </summary>
    public sealed partial class FrmAiqChat : Form
    {
        private readonly AiProviderSettings _settings;
        private readonly ChatProvider _provider;
        private ChatSession _session;

        private readonly Panel _topPanel;
        private readonly Label _lblTitle;
        private readonly Label _lblModel;
        private readonly Label _lblStatus;
        private readonly SplitContainer _split;
        private readonly Panel _imagePanel;
        private readonly PictureBox _picRaster;
        private readonly Label _lblImageInfo;
        private readonly TextBox _txtPrompt;
        private readonly Label _lblPromptHint;
        private readonly TextBox _txtResponse;
        private readonly Label _lblResponseHint;
        private readonly Panel _bottomPanel;
        private readonly Button _btnSend;
        private readonly Button _btnCancel;
        private readonly ProgressBar _progress;

        /// <summary>
        /// Replaced each time a session is opened and each time a request is sent; the previous
        /// source is disposed at the start of a send.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// Holds the last successful reply only. Failed or cancelled requests leave it unchanged,
        /// so it stays null until a request succeeds.
        /// </summary>
        public string Response { get; private set; }

        private void LoadRasterImage()
        {
            try
            {
                // Any read or decode failure goes to the info label instead of propagating, and
                // the picture box keeps whatever it showed before.
                // The image reads its stream for as long as it lives, so the stream stays open.
                _picRaster.Image = Image.FromStream(new MemoryStream(_raster.GetData()));
                // GetData is read again for the byte count, which N0 formats with culture-specific
                // digit grouping, such as 1,234,567.
                _lblImageInfo.Text = $"Растр {_raster.GetWidth()}×{_raster.GetHeight()} px, формат: {_raster.GetFormat()}, "
                                     + $"размер: {_raster.GetData().Length:N0} байт";
            }
            catch (Exception ex)
            {
                _lblImageInfo.Text = "Не удалось отобразить растр: " + ex.Message;
            }
        }

        private string BuildDefaultPromptText()
        {
            return "Проанализируй растр и векторную подложку. Опиши, что изображено, найди характерные объекты, оцени качество оцифровки и предложи следующие шаги для кадастрового инженера.";
        }

        private async Task EnsureSessionAsync()
        {
            try
            {
                _lblStatus.Text = "Открытие чата…";
                _cts = new CancellationTokenSource();
                _session = await _provider.CreateSessionAsync(_settings, _settings.GetModel(), _cts.Token);
                // Shows at most the first eight characters of the session id, so a three-character
                // id "abc" is shown whole as "abc…".
                _lblStatus.Text = "Чат: " + _session.GetId().Substring(0, Math.Min(8, _session.GetId().Length)) + "… · готово";
            }
            catch (Exception ex)
            {
                _lblStatus.ForeColor = Color.DarkRed;
                _lblStatus.Text = "Ошибка: " + ex.Message;
                // On failure _session stays null if no session was opened earlier, and Send is
                // disabled, so no request can be made from this form.
                _btnSend.Enabled = false;
            }
        }

        /// <summary>
        /// This is async void because it is an event handler. Every exception is caught inside,
        /// since an exception escaping here has no caller to observe it.
        /// </summary>
        private async void BtnSend_Click(object sender, EventArgs e)
        {
            if (_session == null)
            {
                MessageBox.Show(this, "Нет активного чата. Проверьте настройки провайдера.", "RastrNet AI",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Whitespace-only text trims to empty and is rejected before any control is changed.
            var prompt = _txtPrompt.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(prompt))
            {
                MessageBox.Show(this, "Текст промпта не может быть пустым.", "RastrNet AI",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The inputs are locked while the request is in flight, so a second click cannot start
            // an overlapping send; the finally block unlocks them on every outcome.
            _btnSend.Enabled = false;
            _btnCancel.Enabled = false;
            _txtPrompt.ReadOnly = true;
            _progress.Visible = true;
            _lblStatus.Text = "Отправка…";
            _cts?.Dispose();
            _cts = new CancellationTokenSource();

            try
            {
                var answer = await _provider.SendAsync(_settings, _session, prompt, _raster.GetData(), _cts.Token);
                Response = answer;
                _txtResponse.Text = answer;
                _lblStatus.ForeColor = Color.DarkGreen;
                _lblStatus.Text = "Получен ответ. Нажмите «Отправить запрос» ещё раз для диалога, или «Отмена».";

                // Only Yes closes the form with OK. No and Cancel both leave it open with the
                // reply shown, so the conversation can continue in the same session.
                if (MessageBox.Show(this,
                        "Ответ получен. Подтвердить и закрыть форму?\n«Да» — подтвердить (OK), «Нет» — продолжить диалог, «Отмена» — отменить запрос.",
                        "RastrNet AI", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is caught separately from other errors so it is reported as a user
                // action rather than a failure, and the response box keeps its previous text.
                _lblStatus.ForeColor = Color.DarkOrange;
                _lblStatus.Text = "Отменено пользователем";
            }
            catch (Exception ex)
            {
                _lblStatus.ForeColor = Color.DarkRed;
                _lblStatus.Text = "Ошибка запроса: " + ex.Message;
                _txtResponse.Text = "Ошибка: " + ex.Message;
            }
            finally
            {
                _btnSend.Enabled = true;
                _btnCancel.Enabled = true;
                _txtPrompt.ReadOnly = false;
                _progress.Visible = false;
            }
        }
    }
}
