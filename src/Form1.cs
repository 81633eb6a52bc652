/*
 * Plain window with an 800 by 450 client area; its only owned resource is the components
 * container, which Dispose releases.
 */
namespace ArusLimit
{
    public class Form1 : Form
    {
        private System.ComponentModel.IContainer components;

        public Form1()
        {
            InitializeComponent();
        }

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
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Text = "Form1";
        }
    }
}
