// Stands in for the wizard control of LogicNP ShellObjects (commercial, not available): a header with
// the page caption and description, the current page, and Back, Next/Finish and Cancel buttons.
// Next raises the page's NextButtonClick, whose NewPage picks the following page (else the next in
// Pages). On a page that handles FinishButtonClick and does not hide Finish, the forward button
// finishes: unless the handler cancels, the form closes with OK.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace LogicNP.ShellObjects
{
	public enum AutoBoolean { Auto, True, False }

	public enum WizardPageType { Standard, Completion }

	public class WizardPageCancelEventArgs : CancelEventArgs
	{
		public WizardPage NewPage { get; set; }
	}

	public delegate void WizardPageCancelEventHandler(object sender, WizardPageCancelEventArgs e);

	public class WizardPage : Panel
	{
		public string Caption { get; set; }
		public string Description { get; set; }
		public WizardPageType PageType { get; set; }
		public AutoBoolean NextButtonEnabled { get; set; }
		public AutoBoolean NextButtonVisible { get; set; }
		public AutoBoolean FinishButtonEnabled { get; set; }
		public AutoBoolean FinishButtonVisible { get; set; }

		public event WizardPageCancelEventHandler NextButtonClick;
		public event CancelEventHandler FinishButtonClick;

		internal bool Finishes { get { return FinishButtonClick != null && FinishButtonVisible != AutoBoolean.False; } }

		internal bool ShowsForward { get { return NextButtonVisible != AutoBoolean.False || FinishButtonVisible != AutoBoolean.False; } }

		internal bool EnablesForward { get { return NextButtonEnabled != AutoBoolean.False || FinishButtonEnabled != AutoBoolean.False; } }

		internal WizardPageCancelEventArgs OnNext()
		{
			var e = new WizardPageCancelEventArgs();
			if (NextButtonClick != null) NextButtonClick(this, e);
			return e;
		}

		internal bool OnFinish()
		{
			var e = new CancelEventArgs();
			FinishButtonClick(this, e);
			return !e.Cancel;
		}
	}

	public class Wizard : Control, ISupportInitialize
	{
		private readonly Label _caption = new Label { Location = new Point(12, 8), AutoSize = true, Font = new Font(FontFamily.GenericSansSerif, 10F, FontStyle.Bold) };
		private readonly Label _description = new Label { Location = new Point(12, 30), Size = new Size(510, 28) };
		private readonly Button _back = new Button { Text = "< Back", Size = new Size(75, 23) };
		private readonly Button _forward = new Button { Size = new Size(75, 23) };
		private readonly Button _cancel = new Button { Text = "Cancel", Size = new Size(75, 23) };
		private readonly Stack<WizardPage> _history = new Stack<WizardPage>();

		public readonly List<WizardPage> Pages = new List<WizardPage>();

		public Wizard()
		{
			Controls.AddRange(new Control[] { _caption, _description, _back, _forward, _cancel });
			_back.Click += (s, e) => Show(_history.Pop(), false);
			_forward.Click += (s, e) => Forward();
			_cancel.Click += (s, e) => Close(DialogResult.Cancel);
		}

		public WizardPage CurrentPage { get; private set; }

		public void BeginInit() { }

		public void EndInit()
		{
			int y = Height - 36;
			_back.Location = new Point(Width - 255, y);
			_forward.Location = new Point(Width - 175, y);
			_cancel.Location = new Point(Width - 87, y);
			if (Pages.Count > 0) Show(Pages[0], false);
		}

		private void Show(WizardPage page, bool keepHistory)
		{
			if (CurrentPage != null)
			{
				if (keepHistory) _history.Push(CurrentPage);
				Controls.Remove(CurrentPage);
			}
			CurrentPage = page;
			Controls.Add(page);
			_caption.Text = page.Caption;
			_description.Text = page.Description;
			_back.Enabled = _history.Count > 0;
			_forward.Text = page.Finishes ? "Finish" : "Next >";
			_forward.Visible = page.ShowsForward;
			_forward.Enabled = page.EnablesForward;
		}

		private void Forward()
		{
			if (CurrentPage.Finishes)
			{
				if (CurrentPage.OnFinish()) Close(DialogResult.OK);
				return;
			}
			var e = CurrentPage.OnNext();
			if (e.Cancel) return;
			var next = e.NewPage;
			int index = Pages.IndexOf(CurrentPage);
			if (next == null && index + 1 < Pages.Count) next = Pages[index + 1];
			if (next != null) Show(next, true);
		}

		private void Close(DialogResult result)
		{
			var form = FindForm();
			if (form == null) return;
			form.DialogResult = result;
			form.Close();
		}
	}
}
