// Stand-in for the CristiPotlog.Controls wizard control, which no package registry serves.
// Only the members that TalleTo's Wizard form uses: a page header, Back / Next / Cancel buttons
// and switching between the pages of Pages.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CristiPotlog.Controls
{
	public enum WizardPageStyle
	{
		Standard,
		Welcome,
		Finish
	}

	public class WizardPage : Panel
	{
		private string title;
		private string description;
		private WizardPageStyle style;

		public string Title
		{
			get { return title; }
			set { title = value; Invalidate(); }
		}

		public string Description
		{
			get { return description; }
			set { description = value; Invalidate(); }
		}

		public WizardPageStyle Style
		{
			get { return style; }
			set { style = value; Invalidate(); }
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			var wizard = Parent as Wizard;
			if (wizard == null)
				return;
			var g = e.Graphics;
			if (style == WizardPageStyle.Standard)
			{
				// A white header band with the title, the description and the header image.
				g.FillRectangle(Brushes.White, 0, 0, Width, Wizard.HeaderHeight);
				if (wizard.HeaderImage != null)
					g.DrawImage(wizard.HeaderImage, Width - Wizard.HeaderHeight, 0, Wizard.HeaderHeight, Wizard.HeaderHeight);
				g.DrawString(title, wizard.HeaderTitleFont ?? Font, Brushes.Black, 10, 8);
				int top = 12 + (int)g.MeasureString(title, wizard.HeaderTitleFont ?? Font).Height;
				g.DrawString(description, wizard.HeaderFont ?? Font, Brushes.Black,
					new RectangleF(20, top, Width - Wizard.HeaderHeight - 30, Wizard.HeaderHeight - top));
				g.DrawLine(SystemPens.ControlDark, 0, Wizard.HeaderHeight, Width, Wizard.HeaderHeight);
			}
			else
			{
				// Welcome and finish pages: the welcome image down the left side, text beside it.
				int imageWidth = Width / 3;
				g.FillRectangle(Brushes.White, 0, 0, Width, Height);
				if (wizard.WelcomeImage != null)
					g.DrawImage(wizard.WelcomeImage, 0, 0, imageWidth, Height);
				g.DrawString(title, wizard.WelcomeTitleFont ?? Font, Brushes.Black,
					new RectangleF(imageWidth + 10, 10, Width - imageWidth - 20, 60));
				g.DrawString(description, Font, Brushes.Black,
					new RectangleF(imageWidth + 10, 80, Width - imageWidth - 20, Height - 120));
			}
		}
	}

	public class Wizard : UserControl
	{
		internal const int HeaderHeight = 64;
		private const int ButtonBarHeight = 48;

		public delegate void BeforeSwitchPagesEventHandler(object sender, BeforeSwitchPagesEventArgs e);
		public delegate void AfterSwitchPagesEventHandler(object sender, AfterSwitchPagesEventArgs e);

		public event BeforeSwitchPagesEventHandler BeforeSwitchPages;
		public event AfterSwitchPagesEventHandler AfterSwitchPages;
		public event CancelEventHandler Cancel;

		private readonly List<WizardPage> pages = new List<WizardPage>();
		private readonly Panel buttonBar = new Panel();
		private readonly Button backButton = new Button();
		private readonly Button nextButton = new Button();
		private readonly Button cancelButton = new Button();
		private int selectedIndex = -1;

		public Wizard()
		{
			backButton.Name = "backButton";
			nextButton.Name = "nextButton";
			cancelButton.Name = "cancelButton";
			backButton.Enabled = false;
			backButton.Click += (s, e) => SwitchPage(selectedIndex - 1);
			nextButton.Click += (s, e) => Next();
			cancelButton.Click += (s, e) => OnCancel();
			buttonBar.Controls.AddRange(new Control[] { backButton, nextButton, cancelButton });
			Controls.Add(buttonBar);
		}

		public List<WizardPage> Pages
		{
			get { return pages; }
		}

		public string BackText { get { return backButton.Text; } set { backButton.Text = value; } }
		public string NextText { get { return nextButton.Text; } set { nextButton.Text = value; } }
		public string CancelText { get { return cancelButton.Text; } set { cancelButton.Text = value; } }
		public string HelpText { get; set; }

		public bool BackEnabled { get { return backButton.Enabled; } set { backButton.Enabled = value; } }
		public bool NextEnabled { get { return nextButton.Enabled; } set { nextButton.Enabled = value; } }
		public bool CancelEnabled { get { return cancelButton.Enabled; } set { cancelButton.Enabled = value; } }

		public Font HeaderFont { get; set; }
		public Font HeaderTitleFont { get; set; }
		public Font WelcomeTitleFont { get; set; }
		public Image HeaderImage { get; set; }
		public Image WelcomeImage { get; set; }

		protected override void OnControlAdded(ControlEventArgs e)
		{
			base.OnControlAdded(e);
			// A page shows only once it is the current page of Pages.
			if (e.Control is WizardPage)
				e.Control.Visible = selectedIndex >= 0 && pages.IndexOf((WizardPage)e.Control) == selectedIndex;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			if (selectedIndex < 0 && pages.Count > 0)
				ShowPage(0);
		}

		protected override void OnLayout(LayoutEventArgs e)
		{
			base.OnLayout(e);
			buttonBar.SetBounds(0, Height - ButtonBarHeight, Width, ButtonBarHeight);
			int top = 12, width = 75;
			cancelButton.SetBounds(Width - width - 12, top, width, 23);
			nextButton.SetBounds(cancelButton.Left - width - 12, top, width, 23);
			backButton.SetBounds(nextButton.Left - width - 4, top, width, 23);
			foreach (Control control in Controls)
				if (control is WizardPage)
					control.SetBounds(0, 0, Width, Height - ButtonBarHeight);
		}

		private void Next()
		{
			// Next on the last page finishes the wizard.
			if (selectedIndex >= pages.Count - 1)
				CloseForm();
			else
				SwitchPage(selectedIndex + 1);
		}

		private void CloseForm()
		{
			var form = FindForm();
			if (form != null)
				form.Close();
		}

		private void SwitchPage(int newIndex)
		{
			var before = new BeforeSwitchPagesEventArgs(selectedIndex, newIndex);
			if (BeforeSwitchPages != null)
				BeforeSwitchPages(this, before);
			int oldIndex = selectedIndex;
			ShowPage(before.NewIndex);
			if (AfterSwitchPages != null)
				AfterSwitchPages(this, new AfterSwitchPagesEventArgs(oldIndex, selectedIndex));
		}

		private void ShowPage(int index)
		{
			selectedIndex = index;
			foreach (Control control in Controls)
				if (control is WizardPage)
					control.Visible = control == pages[index];
			BackEnabled = index > 0;
			NextEnabled = true;
		}

		private void OnCancel()
		{
			var e = new CancelEventArgs();
			if (Cancel != null)
				Cancel(this, e);
			if (!e.Cancel)
				CloseForm();
		}

		public class BeforeSwitchPagesEventArgs : EventArgs
		{
			private readonly int oldIndex;

			public BeforeSwitchPagesEventArgs(int oldIndex, int newIndex)
			{
				this.oldIndex = oldIndex;
				NewIndex = newIndex;
			}

			public int OldIndex { get { return oldIndex; } }
			public int NewIndex { get; set; }
		}

		public class AfterSwitchPagesEventArgs : EventArgs
		{
			private readonly int oldIndex;
			private readonly int newIndex;

			public AfterSwitchPagesEventArgs(int oldIndex, int newIndex)
			{
				this.oldIndex = oldIndex;
				this.newIndex = newIndex;
			}

			public int OldIndex { get { return oldIndex; } }
			public int NewIndex { get { return newIndex; } }
		}
	}
}
