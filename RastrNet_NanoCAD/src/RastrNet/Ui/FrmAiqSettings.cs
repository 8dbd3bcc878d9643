/*
 * Edits a shared AiChatSettings object in a modal dialog of labelled fields laid out in a
 * two-column table. The constructor copies the settings into the controls once, and only Apply
 * writes the control values back. Apply runs when OK is clicked or Enter is pressed, and also
 * before the chat-list button fetches sessions through ChatListClient. The chat-list button then
 * shows a small picker whose choice fills the chat id field. Cancel closes without calling Apply,
 * but values already written by a chat listing stay in the settings.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace RastrNet.Ui;

public sealed class FrmAiqSettings : Form
{
    /// <summary>
    /// This is the instance the caller passed in, and Apply writes into it directly, so the caller
    /// sees the changes without any copy-back step.
    /// </summary>
    private readonly AiChatSettings _settings;
    private readonly ComboBox _cmbProvider;
    private readonly TextBox _txtEndpoint;
    private readonly TextBox _txtApiKey;
    private readonly TextBox _txtModel;
    private readonly TextBox _txtChatId;
    private readonly TextBox _txtAccount;
    private readonly NumericUpDown _numTemperature;
    private readonly NumericUpDown _numMaxTokens;
    private readonly Button _btnOk;
    private readonly Button _btnCancel;
    private readonly Button _btnLoadChats;

    public FrmAiqSettings(AiChatSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));

        Text = "Настройки AI-провайдера";
        Size = new System.Drawing.Size(560, 420);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowIcon = false;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 10,
            Padding = new Padding(10),
        };
        // Column 0 holds labels at a fixed 140 pixels and column 1 takes the remaining width. The
        // row counter advances only after the column 1 control, so each label shares a row with
        // its field.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        int row = 0;

        // Provider
        layout.Controls.Add(Label("Провайдер:"), 0, row);
        _cmbProvider = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        _cmbProvider.Items.AddRange(new object[] { "qwen", "openai", "custom" });
        // This matches only one of the three items. Any other stored value leaves nothing
        // selected, and Apply then stores the "qwen" fallback.
        _cmbProvider.SelectedItem = _settings.GetProvider() ?? "qwen";
        layout.Controls.Add(_cmbProvider, 1, row++);

        // Endpoint
        layout.Controls.Add(Label("Endpoint:"), 0, row);
        _txtEndpoint = new TextBox { Dock = DockStyle.Fill, Text = _settings.GetEndpoint() };
        layout.Controls.Add(_txtEndpoint, 1, row++);

        // API Key
        layout.Controls.Add(Label("API Key:"), 0, row);
        // The key is masked on screen, but Apply copies it exactly as typed, without trimming.
        _txtApiKey = new TextBox { Dock = DockStyle.Fill, Text = _settings.GetApiKey(), UseSystemPasswordChar = true };
        layout.Controls.Add(_txtApiKey, 1, row++);

        // Model
        layout.Controls.Add(Label("Модель:"), 0, row);
        _txtModel = new TextBox { Dock = DockStyle.Fill, Text = _settings.GetModel() };
        layout.Controls.Add(_txtModel, 1, row++);

        // Chat ID
        layout.Controls.Add(Label("Chat ID:"), 0, row);
        _txtChatId = new TextBox { Dock = DockStyle.Fill, Text = _settings.GetChatId() };
        layout.Controls.Add(_txtChatId, 1, row++);

        // Account
        layout.Controls.Add(Label("Аккаунт:"), 0, row);
        // The field is read-only, so Apply writes back the loaded account text unchanged.
        _txtAccount = new TextBox { Dock = DockStyle.Fill, Text = _settings.GetAccount(), ReadOnly = true };
        layout.Controls.Add(_txtAccount, 1, row++);

        // Temperature
        layout.Controls.Add(Label("Temperature:"), 0, row);
        // The initializer assigns in the order written, so Minimum and Maximum are set before
        // Value. A stored temperature outside 0 to 2 makes Value throw, and the constructor fails.
        // With two decimal places, a stored 0.7 shows as 0.70, and one arrow press moves it to
        // 0.80.
        _numTemperature = new NumericUpDown
        {
            Minimum = 0,
            Maximum = 2,
            DecimalPlaces = 2,
            Increment = 0.1M,
            Value = (decimal)_settings.GetTemperature(),
        };
        layout.Controls.Add(_numTemperature, 1, row++);

        // Max tokens
        layout.Controls.Add(Label("Max tokens:"), 0, row);
        // Order matters here: if Value were set first, a stored 4096 would exceed the default
        // Maximum of 100 and throw. Value need not be a multiple of 64, so a stored 1000 steps up
        // to 1064.
        _numMaxTokens = new NumericUpDown
        {
            Minimum = 64,
            Maximum = 8192,
            Increment = 64,
            Value = _settings.GetMaxTokens(),
        };
        layout.Controls.Add(_numMaxTokens, 1, row++);

        // Кнопка «Загрузить список чатов»
        _btnLoadChats = new Button
        {
            Text = "Загрузить список чатов с провайдера",
            AutoSize = true,
        };
        _btnLoadChats.Click += BtnLoadChats_Click;
        layout.Controls.Add(_btnLoadChats, 1, row++);

        // Buttons panel
        var buttonsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 40,
            Padding = new Padding(6),
        };
        // Clicking OK runs Apply, and the button's DialogResult then ends the modal dialog with
        // OK. Cancel ends it without Apply.
        _btnOk = new Button { Text = "OK", Width = 90, DialogResult = DialogResult.OK };
        _btnCancel = new Button { Text = "Отмена", Width = 90, DialogResult = DialogResult.Cancel };
        _btnOk.Click += (_, __) => Apply();
        buttonsPanel.Controls.Add(_btnCancel);
        buttonsPanel.Controls.Add(_btnOk);

        // Docked controls are laid out from the last added back to the first. The bottom button
        // panel therefore claims its strip first, and the Fill table gets the rest.
        Controls.Add(layout);
        Controls.Add(buttonsPanel);
        AcceptButton = _btnOk;
        CancelButton = _btnCancel;
    }

    /// <summary>
    /// This builds a right-aligned label that fills its cell, so the text sits next to its field.
    /// </summary>
    private static Label Label(string text) => new()
    {
        Text = text,
        TextAlign = System.Drawing.ContentAlignment.MiddleRight,
        Dock = DockStyle.Fill,
        Padding = new Padding(0, 4, 4, 0),
    };

    /// <summary>
    /// The method is async void because it is an event handler. Everything, including Apply, sits
    /// inside the try, so any failure ends in an error message box.
    /// </summary>
    private async void BtnLoadChats_Click(object? sender, EventArgs e)
    {
        try
        {
            // Apply runs first so the listing uses what is currently in the form. Those values
            // stay in the shared settings even if the dialog is then cancelled.
            Apply();
            var provider = new ChatListClient();
            // After 20 seconds the token cancels. The resulting cancellation exception is caught
            // below and reported as a load failure.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var chats = await provider.ListSessionsAsync(_settings, cts.Token);
            if (chats.Count == 0)
            {
                MessageBox.Show(this,
                    "Провайдер не вернул список чатов (будет создан новый).",
                    "RastrNet AI",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            using var sel = new Form();
            sel.Text = "Выберите чат";
            sel.Size = new System.Drawing.Size(420, 300);
            sel.StartPosition = FormStartPosition.CenterParent;
            var list = new ListBox { Dock = DockStyle.Fill };
            // The list items are added in the same order as chats, so SelectedIndex maps straight
            // back to chats[index].
            foreach (var c in chats) list.Items.Add($"{c.GetId()} — {c.GetTitle()}");
            var ok = new Button { Text = "OK", Dock = DockStyle.Bottom, Height = 30 };
            ok.Click += (_, __) => { sel.DialogResult = DialogResult.OK; sel.Close(); };
            sel.Controls.Add(list);
            sel.Controls.Add(ok);
            // Closing the picker with the window button returns Cancel. OK with no line selected
            // leaves SelectedIndex at -1. In both cases the chat id is unchanged.
            if (sel.ShowDialog(this) == DialogResult.OK && list.SelectedIndex >= 0)
                _txtChatId.Text = chats[list.SelectedIndex].GetId();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                $"Не удалось загрузить чаты: {ex.Message}",
                "RastrNet AI",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// The endpoint, model and chat id are trimmed, while the API key and account are stored as
    /// they are. The NumericUpDown ranges keep temperature within 0 to 2 and max tokens within 64
    /// to 8192.
    /// </summary>
    private void Apply()
    {
        _settings.ActiveProviderId(_cmbProvider.SelectedItem?.ToString() ?? "qwen");
        _settings.BaseUrl(_txtEndpoint.Text.Trim());
        _settings.SetApiKey(_txtApiKey.Text);
        _settings.Model(_txtModel.Text.Trim());
        _settings.SetChatId(_txtChatId.Text.Trim());
        _settings.SetAccount(_txtAccount.Text);
        _settings.SetTemperature((double)_numTemperature.Value);
        _settings.SetMaxTokens((int)_numMaxTokens.Value);
    }
}
