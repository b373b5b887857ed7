/*
 * A single static form shows start-up status text; ShowSplashScreen creates it once, SetStatus and
 * CloseForm do nothing before that, and CloseForm clears the field so a later ShowSplashScreen
 * builds a fresh form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalleTo
{
	/// <summary>
	/// Small borderless form that shows the status text while the start-up checks run.
	/// </summary>
	public class SplashScreen : Form
	{
		private static SplashScreen splashForm;
		private readonly Label lblStatus;

		private SplashScreen()
		{
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.CenterScreen;
			ShowInTaskbar = false;
			BackColor = Color.White;
			ClientSize = new Size(360, 220);
			lblStatus = new Label { Dock = DockStyle.Fill, Padding = new Padding(12), Name = "lblStatus" };
			Controls.Add(lblStatus);
		}

		public static void ShowSplashScreen()
		{
			if (splashForm != null)
				return;
			splashForm = new SplashScreen();
			splashForm.Show();
		}

		public static void SetStatus(string status)
		{
			if (splashForm == null)
				return;
			splashForm.lblStatus.Text = status;
			// Refresh repaints the label at once, so the new text shows even while the caller
			// keeps the UI thread busy.
			splashForm.lblStatus.Refresh();
		}

		public static void CloseForm()
		{
			if (splashForm == null)
				return;
			splashForm.Close();
			splashForm = null;
		}
	}
}
