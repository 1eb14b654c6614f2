/*
 * Builds a borderless, centred status window with no taskbar button, whose one label fills the
 * form and centres its text. SetStatus repaints the form at once and then pumps pending messages,
 * so the new text shows while the caller keeps working.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CyteTia
{
	// Shows what CyteTia is doing while it works outside a message loop.
	public class Splash : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblStatus;

		public Splash()
		{
			this.lblStatus = new System.Windows.Forms.Label();
			this.lblStatus.Dock = DockStyle.Fill;
			this.lblStatus.TextAlign = ContentAlignment.MiddleCenter;
			this.Controls.Add(this.lblStatus);
			this.ClientSize = new Size(320, 80);
			this.FormBorderStyle = FormBorderStyle.None;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.ShowInTaskbar = false;
			this.Text = "CyteTia";
		}

		public void SetStatus(string sStatus)
		{
			this.lblStatus.Text = sStatus;
			this.Refresh();
			Application.DoEvents();
		}
	}
}
