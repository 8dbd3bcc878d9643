using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RastrNet.Ui;

public sealed partial class FrmAiqChat : Form
{
#if !AUTOCAD
    /// <summary>
    /// Modal dialog that opens a chat session once it is shown, then sends the prompt together with
    /// the raster bytes. The last reply is kept in Response.
    /// </summary>
    private readonly AiChatSettings _settings;
    private readonly AiChatProvider _provider;
    private ChatSession? _session;

    // Верхняя панель: заголовок + модель + статус чата
    private readonly Panel _topPanel;
    private readonly System.Windows.Forms.Label _lblTitle;
    private readonly Label _lblModel;
    private readonly Label _lblStatus;

    // Область изображения (растра)
    private readonly SplitContainer _split;
    private readonly Panel _imagePanel;
    private readonly PictureBox _picRaster;
    private readonly Label _lblImageInfo;

    // Промпт
    private readonly TextBox _txtPrompt;
    private readonly System.Windows.Forms.Label _lblPromptHint;

    // Ответ
    private readonly TextBox _txtResponse;
    private readonly System.Windows.Forms.Label _lblResponseHint;

    // Низ
    private readonly Panel _bottomPanel;
    private readonly Button _btnSend;
    private readonly Button _btnCancel;
    private readonly ProgressBar _progress;

    /// <summary>
    /// Both session opening and sending use this source, so OnFormClosing cancels whichever request
    /// holds it.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Keeps the last successful reply even when the user then chooses No or Cancel. Only
    /// DialogResult OK marks a confirmed reply.
    /// </summary>
    public string? Response { get; private set; }
#endif
    private readonly App.Texture _raster;

    public FrmAiqChat(AiChatSettings settings, App.Texture raster)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _raster = raster;
        _provider = new AiChatProvider();

        Text = $"RastrNet · AI · {_settings.GetProvider()}";
        Size = new System.Drawing.Size(880, 720);
        MinimumSize = new System.Drawing.Size(700, 560);
        StartPosition = FormStartPosition.CenterParent;
        ShowIcon = false;

        // ===== Верхняя панель
        _topPanel = new Panel { Dock = DockStyle.Top, Height = 80, BackColor = System.Drawing.Color.FromArgb(16, 12, 14) };
        _lblTitle = new System.Windows.Forms.Label
        {
            Text = "RastrNet AI",
            ForeColor = System.Drawing.Color.FromArgb(201, 22, 42),
            Font = new System.Drawing.Font("Segoe UI", 16f, System.Drawing.FontStyle.Bold),
            AutoSize = true,
            Location = new System.Drawing.Point(12, 10),
        };
        _lblModel = new Label
        {
            Text = $"Модель: {(string.IsNullOrEmpty(_settings.GetModel()) ? "по умолчанию (qwen3.5-plus)" : _settings.GetModel())}",
            ForeColor = System.Drawing.Color.FromArgb(167, 158, 151),
            Font = new System.Drawing.Font("Segoe UI", 9f),
            AutoSize = true,
            Location = new System.Drawing.Point(12, 44),
        };
        _lblStatus = new Label
        {
            Text = "Подключение…",
            ForeColor = System.Drawing.Color.FromArgb(240, 232, 219),
            Font = new System.Drawing.Font("Segoe UI", 9f),
            AutoSize = true,
            Location = new System.Drawing.Point(12, 60),
        };
        _topPanel.Controls.AddRange(new System.Windows.Forms.Control[] { _lblTitle, _lblModel, _lblStatus });

        // ===== Сплиттер: растр сверху, диалог снизу
        _split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterDistance = 320,
            BackColor = System.Drawing.Color.FromArgb(16, 12, 14),
        };
        _imagePanel = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.FromArgb(30, 25, 28) };
        _picRaster = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = System.Drawing.Color.Black,
        };
        _lblImageInfo = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 26,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            BackColor = System.Drawing.Color.FromArgb(20, 17, 19),
            ForeColor = System.Drawing.Color.FromArgb(167, 158, 151),
            Font = new System.Drawing.Font("Segoe UI", 8.5f),
            Padding = new System.Windows.Forms.Padding(6, 0, 6, 0),
        };
        // Docked controls are laid out from the last added back to the first. The Fill picture
        // goes in first, so it gets the space left above the info bar.
        _imagePanel.Controls.Add(_picRaster);
        _imagePanel.Controls.Add(_lblImageInfo);

        var chatPanel = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.FromArgb(22, 18, 20) };
        _lblPromptHint = new System.Windows.Forms.Label
        {
            Text = "Ваш запрос к AI (промпт):",
            ForeColor = System.Drawing.Color.FromArgb(240, 232, 219),
            Font = new System.Drawing.Font("Segoe UI", 9f),
            Dock = DockStyle.Top,
            Height = 22,
            Padding = new System.Windows.Forms.Padding(0, 4, 0, 0),
        };
        _txtPrompt = new TextBox
        {
            Dock = DockStyle.Top,
            Height = 110,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = System.Drawing.Color.FromArgb(30, 25, 28),
            ForeColor = System.Drawing.Color.FromArgb(240, 232, 219),
            BorderStyle = BorderStyle.FixedSingle,
            Font = new System.Drawing.Font("Segoe UI", 9.5f),
            AcceptsReturn = true,
            Text = BuildDefaultPromptText(),
        };
        _lblResponseHint = new System.Windows.Forms.Label
        {
            Text = "Ответ AI:",
            ForeColor = System.Drawing.Color.FromArgb(240, 232, 219),
            Font = new System.Drawing.Font("Segoe UI", 9f),
            Dock = DockStyle.Top,
            Height = 22,
            Padding = new System.Windows.Forms.Padding(0, 8, 0, 0),
        };
        _txtResponse = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = System.Drawing.Color.FromArgb(18, 14, 16),
            ForeColor = System.Drawing.Color.FromArgb(220, 212, 200),
            BorderStyle = BorderStyle.FixedSingle,
            Font = new System.Drawing.Font("Consolas", 9f),
        };
        // These are added in reverse of screen order. The Top controls stack with the last added
        // highest, and the Fill response box, added first, takes what remains.
        chatPanel.Controls.Add(_txtResponse);
        chatPanel.Controls.Add(_lblResponseHint);
        chatPanel.Controls.Add(_txtPrompt);
        chatPanel.Controls.Add(_lblPromptHint);

        _split.Panel1.Controls.Add(_imagePanel);
        _split.Panel2.Controls.Add(chatPanel);

        // ===== Нижняя панель: кнопки и прогресс
        _bottomPanel = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = System.Drawing.Color.FromArgb(16, 12, 14) };
        _btnSend = new Button
        {
            Text = "Отправить запрос  ▸",
            Width = 200,
            Height = 34,
            BackColor = System.Drawing.Color.FromArgb(201, 22, 42),
            ForeColor = System.Drawing.Color.White,
            FlatStyle = FlatStyle.Flat,
            Location = new System.Drawing.Point(12, 13),
        };
        _btnSend.Click += BtnSend_Click;
        _btnCancel = new Button
        {
            Text = "Отмена",
            Width = 110,
            Height = 34,
            BackColor = System.Drawing.Color.FromArgb(36, 33, 38),
            ForeColor = System.Drawing.Color.FromArgb(240, 232, 219),
            FlatStyle = FlatStyle.Flat,
            Location = new System.Drawing.Point(222, 13),
        };
        _btnCancel.Click += (_, __) => { DialogResult = DialogResult.Cancel; Close(); };
        _progress = new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30,
            Width = 220,
            Height = 14,
            Location = new System.Drawing.Point(12, 39),
            Visible = false,
        };
        _bottomPanel.Controls.Add(_btnSend);
        _bottomPanel.Controls.Add(_btnCancel);
        _bottomPanel.Controls.Add(_progress);

        // The same docking rule applies here: the Fill splitter is added first so it sits between
        // the top and bottom panels.
        Controls.Add(_split);
        Controls.Add(_topPanel);
        Controls.Add(_bottomPanel);
        // AcceptsReturn lets Enter insert a new line inside the prompt box. Elsewhere on the form,
        // Enter clicks Send.
        AcceptButton = _btnSend;

        // The session opens on Shown rather than in the constructor, so the form is already
        // visible while the status reads connecting and errors can land in the status label.
        Shown += OnShown;
        FormClosing += OnFormClosing;
        LoadRasterImage();
    }
#if !AUTOCAD

    /// <summary>
    /// The raster is shown only when bytes are present; a null or empty array leaves the picture
    /// blank and the info line unchanged. A decode failure is reported in the info line instead of
    /// being thrown.
    /// </summary>
    private void LoadRasterImage()
    {
        try
        {
            if (_raster.GetData() is { Length: > 0 } bytes)
            {
                // The image reads its stream for as long as it lives, so the stream stays open.
                _picRaster.Image = System.Drawing.Image.FromStream(new MemoryStream(bytes));
                _lblImageInfo.Text = $"Растр {_raster.GetWidth()}×{_raster.GetHeight()} px, формат: {_raster.GetFormat()}, " +
                                     $"размер: {bytes.Length:N0} байт";
            }
        }
        catch (Exception ex)
        {
            _lblImageInfo.Text = $"Не удалось отобразить растр: {ex.Message}";
        }
    }

    private string BuildDefaultPromptText()
    {
        return "Проанализируй растр и векторную подложку. Опиши, что изображено, " +
               "найди характерные объекты, оцени качество оцифровки и предложи следующие шаги " +
               "для кадастрового инженера.";
    }

    /// <summary>
    /// If opening fails, Send stays disabled for the rest of the form's life.
    /// </summary>
    private async Task EnsureSessionAsync()
    {
        try
        {
            _lblStatus.Text = "Открытие чата…";
            _cts = new CancellationTokenSource();
            _session = await _provider.CreateSessionAsync(_settings, _settings.GetChatId(), _cts.Token);
            // Shows at most the first 8 characters of the chat id. A 36-character id shows 8, and
            // a 5-character id shows all 5.
            _lblStatus.Text = $"Чат: {_session.GetId().Substring(0, Math.Min(8, _session.GetId().Length))}… · готово";
        }
        catch (Exception ex)
        {
            _lblStatus.ForeColor = System.Drawing.Color.DarkRed;
            _lblStatus.Text = $"Ошибка: {ex.Message}";
            _btnSend.Enabled = false;
        }
    }

    /// <summary>
    /// This is async void because it is an event handler. The request and its reply handling sit
    /// inside the try, so their exceptions end in the status label.
    /// </summary>
    private async void BtnSend_Click(object? sender, EventArgs e)
    {
        // Send stays enabled while the session is still opening, so a click can arrive before
        // _session is set.
        if (_session is null)
        {
            MessageBox.Show(this, "Нет активного чата. Проверьте настройки провайдера.", "RastrNet AI",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // A prompt of only whitespace trims to empty and is refused.
        var query = _txtPrompt.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(query))
        {
            MessageBox.Show(this, "Текст промпта не может быть пустым.", "RastrNet AI",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The inputs are locked for the duration of the request. The finally block restores them
        // on success, cancel and error alike.
        _btnSend.Enabled = false;
        _btnCancel.Enabled = false;
        _txtPrompt.ReadOnly = true;
        _progress.Visible = true;
        _lblStatus.Text = "Отправка…";

        // Disposes the source left by session opening or a previous send before it is replaced.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        try
        {
            var reply = await _provider.SendAsync(_settings, _session, query, _raster.GetData(), _cts.Token);
            Response = reply;
            _txtResponse.Text = reply;
            _lblStatus.ForeColor = System.Drawing.Color.DarkGreen;
            _lblStatus.Text = "Получен ответ. Нажмите «Отправить запрос» ещё раз для диалога, или «Отмена».";

            // После ответа: «Да» — подтвердить и закрыть форму (OK)
            var mb = MessageBox.Show(this,
                "Ответ получен. Подтвердить и закрыть форму?\n" +
                "«Да» — подтвердить (OK), «Нет» — продолжить диалог, «Отмена» — отменить запрос.",
                "RastrNet AI",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question);

            // Only Yes closes the form with OK. No and Cancel both keep the form open for another
            // question, with the reply still in Response.
            if (mb == DialogResult.Yes)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
            // иначе остаёмся в диалоге — пользователь может задать следующий вопрос
        }
        catch (OperationCanceledException)
        {
            // Reached when closing the form cancels the token while a request is running.
            _lblStatus.ForeColor = System.Drawing.Color.DarkOrange;
            _lblStatus.Text = "Отменено пользователем";
        }
        catch (Exception ex)
        {
            _lblStatus.ForeColor = System.Drawing.Color.DarkRed;
            _lblStatus.Text = $"Ошибка запроса: {ex.Message}";
            _txtResponse.Text = $"Ошибка: {ex.Message}";
        }
        finally
        {
            // Runs on every path, including after Close on Yes.
            _btnSend.Enabled = true;
            _btnCancel.Enabled = true;
            _txtPrompt.ReadOnly = false;
            _progress.Visible = false;
        }
    }
#endif

    /// <summary>
    /// The call is awaited so that session errors stay inside the catch of EnsureSessionAsync.
    /// </summary>
    private async void OnShown(object? sender, EventArgs e) => await EnsureSessionAsync();

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Aborts a pending open or send request when the form closes.
        _cts?.Cancel();
        // Closing with the window button can leave no result set. This turns it into Cancel, so
        // the caller never sees None.
        if (DialogResult == DialogResult.None) DialogResult = DialogResult.Cancel;
    }
}
