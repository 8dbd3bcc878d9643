/*
 * A dialog shows the add-in's licence and user details, with boxes for an authorization key and a
 * registration key. The constructor builds every control in InitializeComponent and then attaches
 * the click, link and text-change handlers. Typing a long enough registration key enables the
 * register button. The delete-key button removes the stored key file for the current host mode,
 * clears the licence cache and reopens a fresh copy of this dialog modally. The help button and
 * both link labels hand paths and addresses to the shell or the help viewer.
 */
using System;
using App.Map;
using RastrNet.Core;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;

namespace RastrNet.Ui
{
    public class FrmRegistration : Form
    {
        /// <summary>
        /// Disposed in Dispose when not null; InitializeComponent never assigns it, so it stays
        /// null unless set elsewhere.
        /// </summary>
        private IContainer components = null;
        private Label DaysOfEnd;
        private Label LblData;
        private PictureBox pictureBox1;
        private GroupBox Frame1;
        private Label label5;
        private Label label1;
        private Label LblUser;
        private LinkLabel linkLabel2;
        private Label label12;
        /// <summary>
        /// Its text length is the only thing that switches Command3 on or off.
        /// </summary>
        internal TextBox RegistetionKey;
        private GroupBox RegistrGr;
        internal TextBox AutorizeKey;
        private Label label15;
        private Label label14;
        private LinkLabel linkLabel1;
        private Label label11;
        internal TextBox textBox6;
        private Label label2;
        private Label label10;
        private GroupBox Info;
        internal TextBox textBox1;
        private Label label7;
        private Label label3;
        internal TextBox textBox2;
        internal TextBox textBox5;
        private Label label4;
        internal TextBox textBox3;
        private Label label6;
        private Button button3;
        private Button Command3;
        /// <summary>
        /// Created disabled; RegistetionKey_TextChanged is what enables it.
        /// </summary>
        private Button Command1;
        private Label label9;
        private Label label8;
        private Button Button1;
        internal Button Button2;
        private Label Label16;
        private Button Button4;

        /// <summary>
        /// Handlers are attached after InitializeComponent because the controls only exist once it
        /// has run.
        /// </summary>
        public FrmRegistration()
        {
            InitializeComponent();
            button3.Click += button3_Click;
            Button1.Click += Button1_Click;
            Button2.Click += Button2_Click;
            linkLabel1.LinkClicked += linkLabel1_LinkClicked;
            linkLabel2.LinkClicked += linkLabel2_LinkClicked;
            RegistetionKey.TextChanged += RegistetionKey_TextChanged;
        }

        /// <summary>
        /// Returns the fallback when the native string is null, empty or whitespace.
        /// </summary>
        private static string G(int index, bool reg = false, string fallback = "x")
        {
            string s = NativeMethods.GMST(index, reg);
            // A native result of only spaces counts as blank, so the default "x" comes back unless
            // another fallback is passed.
            return string.IsNullOrWhiteSpace(s) ? fallback : s;
        }

        private static void SafeMsg(string text, string caption = null)
        {
            // Fills in blank text or caption so the box never shows empty.
            if (string.IsNullOrWhiteSpace(text))
                text = "(нет текста native GMST)";
            if (string.IsNullOrWhiteSpace(caption))
                caption = "Растр.net";

            MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }


#pragma warning disable CS0649
private readonly RegistrationKeyStore _regService;
#pragma warning restore CS0649

        /// <summary>
        /// Launch errors are caught and shown in a message box, so a failed shell start never
        /// escapes the click handler.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute must be true on .NET 6 for a URL or mailto to open in its
                // default handler.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        
        private void button3_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void Button1_Click(object sender, EventArgs e)
        {
            // The string from GMST(39) is appended directly, with no separator added.
            var path1 = Path.GetDirectoryName(
                new Uri(Assembly.GetExecutingAssembly().Location).LocalPath) + NativeMethods.GMST(39, false);

            // The help topic also comes from the native string table, at index 40.
            Help.ShowHelp(this, path1, HelpNavigator.Topic, NativeMethods.GMST(40, false));
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The visible link text is the address itself, so changing the label's text changes
            // where the mail goes.
            OpenUrl("mailto:" + linkLabel1.Text);
        }

        private void linkLabel2_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Only the scheme is prepended here, so the label text must be a bare host or path.
            OpenUrl("http://" + linkLabel2.Text);
        }

        private void RegistetionKey_TextChanged(object sender, EventArgs e)
        {
            // Register is enabled only for keys over 50 characters: 50 keeps it disabled, 51
            // enables it.
            Command3.Enabled = RegistetionKey.Text.Length > 50;
        }

        private void Button2_Click(object sender, EventArgs e)
        {
            // The key file sits under the roaming AppData folder, in a separate folder for AutoCAD
            // and for nanoCAD mode, so deleting it resets only the host that is running.
            string companyFolder = SessionState.AutoCadMode ? "Rastr_net_Acad" : "Rastr_net_Nano";
            var keyPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                companyFolder,
                "RegistrationKey.KadRegKey");

            try
            {                
                // This form closes before the key is deleted, and the licence cache is reset
                // before the new form opens, so the new form reads the state with no stale cached
                // licence. Any failure in these steps is dropped silently.
                Close();

                if (File.Exists(keyPath))
                    File.Delete(keyPath);
                LicenseGate.ResetCache();

                using FrmRegistration auth = new FrmRegistration();
                // The using declaration disposes the new dialog once ShowDialog returns, after the
                // user closes it.
                auth.ShowDialog();
            }
            catch { }
        }

        /// <summary>
        /// Child controls in Controls are disposed by the base Form, so only the components
        /// container needs handling here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout is suspended while the controls are placed and resumed at the end, so positions
        /// are applied in one pass. RegistrGr starts disabled, which keeps both key boxes read-only
        /// until code enables the group. Command1, Command3 and Button4 also start disabled.
        /// </summary>
        private void InitializeComponent()
        {
            DaysOfEnd = new Label();
            LblData = new Label();
            Frame1 = new GroupBox();
            Button2 = new Button();
            label5 = new Label();
            label1 = new Label();
            LblUser = new Label();
            linkLabel2 = new LinkLabel();
            label12 = new Label();
            RegistetionKey = new TextBox();
            RegistrGr = new GroupBox();
            AutorizeKey = new TextBox();
            label15 = new Label();
            label14 = new Label();
            linkLabel1 = new LinkLabel();
            label11 = new Label();
            textBox6 = new TextBox();
            label2 = new Label();
            label10 = new Label();
            Info = new GroupBox();
            textBox1 = new TextBox();
            label7 = new Label();
            label3 = new Label();
            textBox2 = new TextBox();
            textBox5 = new TextBox();
            label4 = new Label();
            textBox3 = new TextBox();
            label6 = new Label();
            button3 = new Button();
            Command3 = new Button();
            Command1 = new Button();
            label9 = new Label();
            label8 = new Label();
            Button1 = new Button();
            Label16 = new Label();
            pictureBox1 = new PictureBox();
            Button4 = new Button();
            Frame1.SuspendLayout();
            RegistrGr.SuspendLayout();
            Info.SuspendLayout();
            ((ISupportInitialize)pictureBox1).BeginInit();
            SuspendLayout();
            // 
            // DaysOfEnd
            // 
            DaysOfEnd.AutoSize = true;
            DaysOfEnd.Location = new Point(190, 59);
            DaysOfEnd.Name = "DaysOfEnd";
            DaysOfEnd.Size = new Size(69, 13);
            DaysOfEnd.TabIndex = 5;
            DaysOfEnd.Text = "XX.XX.XXXX";
            // 
            // LblData
            // 
            LblData.AutoSize = true;
            LblData.Location = new Point(118, 34);
            LblData.Name = "LblData";
            LblData.Size = new Size(69, 13);
            LblData.TabIndex = 4;
            LblData.Text = "XX.XX.XXXX";
            // 
            // Frame1
            // 
            Frame1.Controls.Add(Button2);
            Frame1.Controls.Add(DaysOfEnd);
            Frame1.Controls.Add(LblData);
            Frame1.Controls.Add(label5);
            Frame1.Controls.Add(label1);
            Frame1.Controls.Add(LblUser);
            Frame1.Location = new Point(6, 132);
            Frame1.Name = "Frame1";
            Frame1.Size = new Size(575, 83);
            Frame1.TabIndex = 27;
            Frame1.TabStop = false;
            Frame1.Text = "Информация о лицензии программы";
            // 
            // Button2
            // 
            Button2.Location = new Point(416, 37);
            Button2.Name = "Button2";
            Button2.Size = new Size(155, 40);
            Button2.TabIndex = 7;
            Button2.Text = "Удалить регистрационный ключ";
            Button2.UseVisualStyleBackColor = true;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new Point(9, 59);
            label5.Name = "label5";
            label5.Size = new Size(175, 13);
            label5.TabIndex = 2;
            label5.Text = "Дней до окончания регистрации:";
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(9, 34);
            label1.Name = "label1";
            label1.Size = new Size(103, 13);
            label1.TabIndex = 1;
            label1.Text = "Дата регистрации:";
            // 
            // LblUser
            // 
            LblUser.Location = new Point(12, 18);
            LblUser.Name = "LblUser";
            LblUser.Size = new Size(529, 16);
            LblUser.TabIndex = 0;
            LblUser.Text = "Незарегистрированная копия";
            // 
            // linkLabel2
            // 
            linkLabel2.AutoSize = true;
            linkLabel2.Location = new Point(120, 107);
            linkLabel2.Name = "linkLabel2";
            linkLabel2.Size = new Size(68, 13);
            linkLabel2.TabIndex = 26;
            linkLabel2.TabStop = true;
            linkLabel2.Text = "vendor.example";
            // 
            // label12
            // 
            label12.AutoSize = true;
            label12.Location = new Point(9, 107);
            label12.Name = "label12";
            label12.Size = new Size(105, 13);
            label12.TabIndex = 25;
            label12.Text = "ИК Компания";
            // 
            // RegistetionKey
            // 
            RegistetionKey.Location = new Point(9, 147);
            RegistetionKey.Multiline = true;
            RegistetionKey.Name = "RegistetionKey";
            RegistetionKey.ScrollBars = ScrollBars.Vertical;
            RegistetionKey.Size = new Size(560, 85);
            RegistetionKey.TabIndex = 3;
            // 
            // RegistrGr
            // 
            RegistrGr.Controls.Add(RegistetionKey);
            RegistrGr.Controls.Add(AutorizeKey);
            RegistrGr.Controls.Add(label15);
            RegistrGr.Controls.Add(label14);
            RegistrGr.Enabled = false;
            RegistrGr.Location = new Point(609, 122);
            RegistrGr.Name = "RegistrGr";
            RegistrGr.Size = new Size(575, 242);
            RegistrGr.TabIndex = 28;
            RegistrGr.TabStop = false;
            RegistrGr.Text = "Регистрация";
            // 
            // AutorizeKey
            // 
            AutorizeKey.Location = new Point(9, 32);
            AutorizeKey.Multiline = true;
            AutorizeKey.Name = "AutorizeKey";
            AutorizeKey.ScrollBars = ScrollBars.Vertical;
            AutorizeKey.Size = new Size(560, 96);
            AutorizeKey.TabIndex = 2;
            // 
            // label15
            // 
            label15.AutoSize = true;
            label15.Location = new Point(6, 131);
            label15.Name = "label15";
            label15.Size = new Size(129, 13);
            label15.TabIndex = 1;
            label15.Text = "Регистрационный ключ:";
            // 
            // label14
            // 
            label14.AutoSize = true;
            label14.Location = new Point(6, 16);
            label14.Name = "label14";
            label14.Size = new Size(104, 13);
            label14.TabIndex = 0;
            label14.Text = "Ключ авторизации:";
            // 
            // linkLabel1
            // 
            linkLabel1.AutoSize = true;
            linkLabel1.Location = new Point(54, 82);
            linkLabel1.Name = "linkLabel1";
            linkLabel1.Size = new Size(114, 13);
            linkLabel1.TabIndex = 24;
            linkLabel1.TabStop = true;
            linkLabel1.Text = "support@vendor.example";
            // 
            // label11
            // 
            label11.AutoSize = true;
            label11.Location = new Point(8, 82);
            label11.Name = "label11";
            label11.Size = new Size(40, 13);
            label11.TabIndex = 23;
            label11.Text = "mailto: ";
            // 
            // textBox6
            // 
            textBox6.Enabled = false;
            textBox6.Location = new Point(147, 123);
            textBox6.Name = "textBox6";
            textBox6.Size = new Size(422, 20);
            textBox6.TabIndex = 11;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(9, 22);
            label2.Name = "label2";
            label2.Size = new Size(132, 13);
            label2.TabIndex = 0;
            label2.Text = "Имя, фамилия, отчество";
            // 
            // label10
            // 
            label10.AutoSize = true;
            label10.Location = new Point(9, 60);
            label10.Name = "label10";
            label10.Size = new Size(114, 13);
            label10.TabIndex = 22;
            label10.Text = "тел.: 8(000)000-00-00";
            // 
            // Info
            // 
            Info.Controls.Add(textBox6);
            Info.Controls.Add(label2);
            Info.Controls.Add(textBox1);
            Info.Controls.Add(label7);
            Info.Controls.Add(label3);
            Info.Controls.Add(textBox2);
            Info.Controls.Add(textBox5);
            Info.Controls.Add(label4);
            Info.Controls.Add(textBox3);
            Info.Controls.Add(label6);
            Info.Location = new Point(6, 221);
            Info.Name = "Info";
            Info.Size = new Size(575, 153);
            Info.TabIndex = 19;
            Info.TabStop = false;
            Info.Text = "Информация о пользователе";
            // 
            // textBox1
            // 
            textBox1.Enabled = false;
            textBox1.Location = new Point(147, 19);
            textBox1.Name = "textBox1";
            textBox1.Size = new Size(422, 20);
            textBox1.TabIndex = 1;
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Location = new Point(9, 126);
            label7.Name = "label7";
            label7.Size = new Size(125, 13);
            label7.TabIndex = 10;
            label7.Text = "Название организации";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(9, 48);
            label3.Name = "label3";
            label3.Size = new Size(35, 13);
            label3.TabIndex = 2;
            label3.Text = "E-mail";
            // 
            // textBox2
            // 
            textBox2.Enabled = false;
            textBox2.Location = new Point(147, 45);
            textBox2.Name = "textBox2";
            textBox2.Size = new Size(422, 20);
            textBox2.TabIndex = 3;
            // 
            // textBox5
            // 
            textBox5.Enabled = false;
            textBox5.Location = new Point(147, 97);
            textBox5.Name = "textBox5";
            textBox5.Size = new Size(422, 20);
            textBox5.TabIndex = 9;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(9, 74);
            label4.Name = "label4";
            label4.Size = new Size(52, 13);
            label4.TabIndex = 4;
            label4.Text = "Телефон";
            // 
            // textBox3
            // 
            textBox3.Enabled = false;
            textBox3.Location = new Point(147, 71);
            textBox3.Name = "textBox3";
            textBox3.Size = new Size(422, 20);
            textBox3.TabIndex = 5;
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new Point(9, 100);
            label6.Name = "label6";
            label6.Size = new Size(38, 13);
            label6.TabIndex = 8;
            label6.Text = "Адрес";
            // 
            // button3
            // 
            button3.Location = new Point(514, 381);
            button3.Name = "button3";
            button3.Size = new Size(68, 54);
            button3.TabIndex = 18;
            button3.Text = "Закрыть";
            button3.UseVisualStyleBackColor = true;
            // 
            // Command3
            // 
            Command3.Enabled = false;
            Command3.Location = new Point(279, 381);
            Command3.Name = "Command3";
            Command3.Size = new Size(148, 54);
            Command3.TabIndex = 17;
            Command3.Text = "Зарегистрировать (сначала введите регистрационный ключ)";
            Command3.UseVisualStyleBackColor = true;
            // 
            // Command1
            // 
            Command1.Enabled = false;
            Command1.Location = new Point(111, 381);
            Command1.Name = "Command1";
            Command1.Size = new Size(162, 54);
            Command1.TabIndex = 16;
            Command1.Text = "Получить ключ активации и перейти на стрницу регистрации";
            Command1.UseVisualStyleBackColor = true;
            // 
            // label9
            // 
            label9.AutoSize = true;
            label9.Location = new Point(8, 38);
            label9.Name = "label9";
            label9.Size = new Size(233, 13);
            label9.TabIndex = 21;
            label9.Text = "Copyright © ИК Компания,  2009 - 2026";
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Location = new Point(8, 16);
            label8.Name = "label8";
            label8.Size = new Size(125, 13);
            label8.TabIndex = 20;
            label8.Text = "Версия 3.0.8 (01.12.2026)";
            // 
            // Button1
            // 
            Button1.Location = new Point(433, 381);
            Button1.Name = "Button1";
            Button1.Size = new Size(75, 54);
            Button1.TabIndex = 30;
            Button1.Text = "Помощь";
            Button1.UseVisualStyleBackColor = true;
            // 
            // Label16
            // 
            Label16.AutoSize = true;
            Label16.Location = new Point(129, 60);
            Label16.Name = "Label16";
            Label16.Size = new Size(126, 13);
            Label16.TabIndex = 31;
            Label16.Text = "t.me/@example_support";
            // 
            // pictureBox1
            // 
            pictureBox1.Location = new Point(308, 12);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(269, 124);
            pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBox1.TabIndex = 29;
            pictureBox1.TabStop = false;
            // 
            // Button4
            // 
            Button4.Enabled = false;
            Button4.Location = new Point(6, 381);
            Button4.Name = "Button4";
            Button4.Size = new Size(99, 54);
            Button4.TabIndex = 35;
            Button4.Text = "Получить ключ онлайн";
            Button4.UseVisualStyleBackColor = true;
            // 
            // FrmRegistration
            // 
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(589, 444);
            Controls.Add(Button4);
            Controls.Add(Label16);
            Controls.Add(Button1);
            Controls.Add(pictureBox1);
            Controls.Add(Frame1);
            Controls.Add(linkLabel2);
            Controls.Add(label12);
            Controls.Add(RegistrGr);
            Controls.Add(linkLabel1);
            Controls.Add(label11);
            Controls.Add(label10);
            Controls.Add(Info);
            Controls.Add(button3);
            Controls.Add(Command3);
            Controls.Add(Command1);
            Controls.Add(label9);
            Controls.Add(label8);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            MaximizeBox = false;
            Name = "FrmRegistration";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Растр.net - регистрация";
            Frame1.ResumeLayout(false);
            Frame1.PerformLayout();
            RegistrGr.ResumeLayout(false);
            RegistrGr.PerformLayout();
            Info.ResumeLayout(false);
            Info.PerformLayout();
            ((ISupportInitialize)pictureBox1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
