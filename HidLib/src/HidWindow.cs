using System.Windows.Forms;

namespace HidLib
{
    /// <summary>
    /// A hidden <see cref="Form"/>.<br/>
    /// Used to receive windows device notifications.<br/>
    /// In certain circumstances it could be used as a debug console by setting the <see cref="bool"/> <see cref="HidWindow.Debug"/> to <value>true</value>.
    /// </summary>
    internal class HidWindow : Form
    {
        /// <summary>
        /// The Windows-message for device change events.<br/>
        /// Do not change this!<br/>
        /// This is the windows message.
        /// </summary>
        internal const int wmDevicechange = 0X0219;

        /// <summary>
        /// The ref parameter lets the Message struct reach subscribers without a copy and lets them
        /// modify it.
        /// </summary>
        internal delegate void ActionRef<T>(ref T item);

        internal event ActionRef<Message> OnWinProc;

        private bool debug;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.RichTextBox richTextBox1;

        /// <summary>
        /// The debug display within the <see cref="HidWindow"/> can be enabled or disabled.
        /// </summary>
        public bool Debug
        {
            get { return debug; }
            set
            {
                if (value == debug) return;

                // Show and Hide only change visibility. The window handle, and with it
                // notification delivery, exists whether or not the window is shown.
                if (value == true)
                {
                    //hidFrom will receive WM_DEVICECHANGE messages
                    Show();
                }
                else
                {
                    Hide();
                }
                // The field is set after Show or Hide, so a repeated assignment of the same value
                // returns early above.
                debug = value;
            }
        }

        /// <summary>
        /// Create the <see cref="HidWindow"/>.
        /// </summary>
        public HidWindow()
        {
            InitializeComponent();
            Text = "Hid Debug-Window";
        }

        /// <summary>
        /// Window procedure for this window.
        /// </summary>
        /// <param name="m">The Windows <see cref="Message"/> </param>
        protected override void WndProc(ref Message m)
        {
            // Only WM_DEVICECHANGE is logged and forwarded. All other messages go straight to the
            // base procedure.
            if (m.Msg == wmDevicechange)
            {
                if (debug)
                {
                    //Displays messages from the 'WM_DEVICECHANGE' messages
                    richTextBox1.Text += m.WParam + "\n"; 
                }

                // Subscribers run before base.WndProc and receive the message by reference, so any
                // change they make to m reaches the default processing.
                OnWinProc?.Invoke(ref m);
            }

            // The base procedure is always called, so normal form handling continues whatever the
            // subscribers do.
            base.WndProc(ref m);

        }

        /// <summary>
        /// Method used to dispose components
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components is never assigned in InitializeComponent, so it is null here unless set
            // elsewhere.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.<br/>
        /// Der Inhalt der Methode muss nicht geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // richTextBox1
            // 
            this.richTextBox1.Location = new System.Drawing.Point(69, 23);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.Size = new System.Drawing.Size(628, 179);
            this.richTextBox1.TabIndex = 0;
            this.richTextBox1.Text = "";
            // 
            // HidWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 476);
            this.Controls.Add(this.richTextBox1);
            this.Name = "HidWindow";
            this.Text = "HidWindow";
            this.ResumeLayout(false);

        }

        #endregion
    }
}
