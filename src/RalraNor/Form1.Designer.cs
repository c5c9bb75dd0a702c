using System.Windows.Forms;

namespace RalraNor
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components;

        private Label gatewayStatusLabel;
        private Label remoteStatusLabel;
        private Label activationLabel;
        private TextBox activationCodeTextBox;
        private Button activateButton;
        private Label codeLabel;
        private Label expiresLabel;
        private Button refreshButton;
        private Button copyButton;
        private Button newCodeButton;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Text = "Form1";
        }
    }
}
