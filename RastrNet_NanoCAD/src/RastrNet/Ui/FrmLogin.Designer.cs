using System;
using System.Windows.Forms;

namespace RastrNet.Ui
{
    public class FrmLogin : Form
    {
        private System.ComponentModel.IContainer components;

        public FrmLogin()
        {
            InitializeComponent();
            btnOk.Click += BtnOk_Click;
            btnCancel.Click += BtnCancel_Click;
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            lblLogin = new Label();
            lblPassword = new Label();
            txtLogin = new TextBox();
            txtPassword = new TextBox();
            rbtDemo = new RadioButton();
            rbtPaid = new RadioButton();
            btnOk = new Button();
            btnCancel = new Button();
            SuspendLayout();
            // 
            // lblLogin
            // 
            lblLogin.AutoSize = true;
            lblLogin.Location = new System.Drawing.Point(12, 9);
            lblLogin.Name = "Label1";
            lblLogin.Size = new System.Drawing.Size(38, 13);
            lblLogin.TabIndex = 0;
            lblLogin.Text = "Логин";
            // 
            // lblPassword
            // 
            lblPassword.AutoSize = true;
            lblPassword.Location = new System.Drawing.Point(12, 38);
            lblPassword.Name = "Label2";
            lblPassword.Size = new System.Drawing.Size(45, 13);
            lblPassword.TabIndex = 1;
            lblPassword.Text = "Пароль";
            // 
            // txtLogin
            // 
            txtLogin.Location = new System.Drawing.Point(71, 6);
            txtLogin.Name = "txtLogin";
            txtLogin.Size = new System.Drawing.Size(139, 20);
            txtLogin.TabIndex = 2;
            // 
            // txtPassword
            // 
            txtPassword.Location = new System.Drawing.Point(71, 35);
            txtPassword.Name = "txtPassword";
            txtPassword.Size = new System.Drawing.Size(139, 20);
            txtPassword.TabIndex = 3;
            txtPassword.UseSystemPasswordChar = true;
            // 
            // rbtDemo
            // 
            rbtDemo.AutoSize = true;
            rbtDemo.Checked = true;
            rbtDemo.Location = new System.Drawing.Point(12, 61);
            rbtDemo.Name = "rbtDemo";
            rbtDemo.Size = new System.Drawing.Size(54, 17);
            rbtDemo.TabIndex = 4;
            rbtDemo.TabStop = true;
            rbtDemo.Text = "Демо";
            rbtDemo.UseVisualStyleBackColor = true;
            // 
            // rbtPaid
            // 
            rbtPaid.AutoSize = true;
            rbtPaid.Location = new System.Drawing.Point(104, 61);
            rbtPaid.Name = "RadioButton2";
            rbtPaid.Size = new System.Drawing.Size(68, 17);
            rbtPaid.TabIndex = 5;
            rbtPaid.Text = "Платная";
            rbtPaid.UseVisualStyleBackColor = true;
            // 
            // btnOk
            // 
            btnOk.Location = new System.Drawing.Point(12, 84);
            btnOk.Name = "Button1";
            btnOk.Size = new System.Drawing.Size(74, 26);
            btnOk.TabIndex = 6;
            btnOk.Text = "Ok";
            btnOk.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            btnCancel.Location = new System.Drawing.Point(136, 84);
            btnCancel.Name = "Button2";
            btnCancel.Size = new System.Drawing.Size(74, 26);
            btnCancel.TabIndex = 7;
            btnCancel.Text = "Закрыть";
            btnCancel.UseVisualStyleBackColor = true;
            // 
            // FrmLogin
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(229, 118);
            Controls.Add(btnCancel);
            Controls.Add(btnOk);
            Controls.Add(rbtPaid);
            Controls.Add(rbtDemo);
            Controls.Add(txtPassword);
            Controls.Add(txtLogin);
            Controls.Add(lblPassword);
            Controls.Add(lblLogin);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmLogin";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Логин и пароль на сайте portal.example";
            ResumeLayout(false);
            PerformLayout();
        }

        private Label lblLogin;
    
        private Label lblPassword;
    
        internal TextBox txtLogin;
    
        internal TextBox txtPassword;
    
        internal RadioButton rbtDemo;
    
        private RadioButton rbtPaid;
    
        private Button btnOk;
    
        private Button btnCancel;
    }
}
