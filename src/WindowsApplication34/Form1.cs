/*
 * A test window with one button that downloads a fixed image to C:\evo.jpg using HTTPDownloader.
 * Download progress appears in the window title, and a second button is added once the download
 * completes.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace WindowsApplication34
{
	public class Form1 : System.Windows.Forms.Form
	{
        /// <summary>
        /// Used to queue addButton through BeginInvoke.
        /// </summary>
        public delegate void NoArgDelegate();
		private System.Windows.Forms.Button button1;

		private System.ComponentModel.Container components = null;
		public Form1()
		{
			InitializeComponent();
		}
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // button1
            this.button1.Location = new System.Drawing.Point(112, 112);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(104, 16);
            this.button1.TabIndex = 0;
            this.button1.Text = "button1";
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // Form1
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.button1});
            this.Name = "Form1";
            this.Text = "Form1";
            this.ResumeLayout(false);

		}
		#endregion
		[STAThread]
		static void Main() 
		{
            try { Application.Run(new Form1()); } catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
		}
		/// <summary>
		/// Both handlers are attached before downloadFile starts the worker, so none of the events
		/// raised from that thread are missed.
		/// </summary>
		private void button1_Click(object sender, System.EventArgs e)
		{
            try
            {
                System.Net.Sockets.HTTPDownloader d = new System.Net.Sockets.HTTPDownloader("http://files.example/user1/evolution_final.jpg", "C:\\evo.jpg", this);
                d.connectionStateChanged += new System.Net.Sockets.HTTPDownloader.downloadHandle(state);
                d.progressChanged += new System.Net.Sockets.HTTPDownloader.downloadHandle(progress);
                d.downloadFile();
            } catch (Exception ee)
            {
                MessageBox.Show(ee.Message);
            }
		}
        /// <summary>
        /// Runs on the UI thread because state queues it through the form's BeginInvoke; each call
        /// adds another button at the same position.
        /// </summary>
        public void addButton()
        {
            Button b = new Button();
            b.Text = "gangastas paradise";
            this.Controls.Add(b);
            b.Size = new Size(100,100);
            b.Location = new Point(0,0);
        }
        /// <summary>
        /// Already runs on the UI thread, because HTTPDownloader raises its events through this
        /// form's BeginInvoke; only DownloadComplete is acted on.
        /// </summary>
        private void state(System.Net.Sockets.HTTPDownloader e)  {
            try { 
            switch (e.connectionState)
            {
                case System.Net.Sockets.HTTPDownloader.ConnectionState.DownloadComplete:
                    NoArgDelegate d = new NoArgDelegate(addButton);
                    BeginInvoke(d);
                    break;
            }
            }catch (Exception eee)
            {
                MessageBox.Show(eee.Message);
            }
        }

        private void progress(System.Net.Sockets.HTTPDownloader e) {
            try
            {
                // Shows -1 until progress has been computed, and for the whole download when the
                // server sends no length.
                this.Text = e.currentProgress.ToString();
            }catch (Exception eee)
            {
                MessageBox.Show(eee.Message);
            }
        }
	}
}
