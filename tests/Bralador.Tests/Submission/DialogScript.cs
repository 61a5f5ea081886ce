namespace Bralador.Tests.Submission
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;
	using System.Windows.Forms;

	/// <summary>
	/// Steps played by a timer while a modal window runs: a step waits for its condition, then acts
	/// through BeginInvoke, so that a dialog it opens doesn't stop the steps after it. Message boxes are
	/// recorded with what they said.
	/// </summary>
	internal sealed class DialogScript : IDisposable
	{
		private readonly List<KeyValuePair<Func<bool>, Action>> m_Steps = new List<KeyValuePair<Func<bool>, Action>>();
		private readonly List<KeyValuePair<string, string>> m_Always = new List<KeyValuePair<string, string>>();
		private readonly Timer m_Timer = new Timer { Interval = 50 };
		private readonly DateTime m_Deadline;
		private int m_Next;
		public readonly List<string> Messages = new List<string>();
		public string Failure;
		public Func<string> State = () => string.Empty;

		public DialogScript(int seconds = 20)
		{
			m_Deadline = DateTime.UtcNow.AddSeconds(seconds);
			m_Timer.Tick += (s, e) => Tick();
			m_Timer.Start();
		}

		public bool Done
		{
			get { return m_Next >= m_Steps.Count; }
		}

		/// <summary>Once the condition holds, the action.</summary>
		public DialogScript When(Func<bool> condition, Action action)
		{
			m_Steps.Add(new KeyValuePair<Func<bool>, Action>(condition, action));
			return this;
		}

		/// <summary>Once a form of the type shows, the action on it.</summary>
		public DialogScript On<TForm>(Action<TForm> action) where TForm : Form
		{
			return When(() => Top<TForm>() != null, () => action(Top<TForm>()));
		}

		/// <summary>Once a form of the type named (a private one) shows, the action on it.</summary>
		public DialogScript On(string typeName, Action<Form> action)
		{
			Func<Form> form = () => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.GetType().Name == typeName);
			return When(() => form() != null, () => action(form()));
		}

		/// <summary>Whenever a message box holding the words shows, the button of that text, whatever step is next.</summary>
		public DialogScript Always(string words, string button)
		{
			m_Always.Add(new KeyValuePair<string, string>(words, button));
			return this;
		}

		/// <summary>Once a message box holding the words shows, the button of that text.</summary>
		public DialogScript Answer(string words, string button)
		{
			return When(() => MessageBoxSaying(words) != null, () => Press(MessageBoxSaying(words), button));
		}

		public static TForm Top<TForm>() where TForm : Form
		{
			return Application.OpenForms.OfType<TForm>().LastOrDefault(f => f.Visible);
		}

		private Form MessageBoxSaying(string words)
		{
			return Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.GetType().Name == "MessageBoxForm" && TextOf(f).Contains(words));
		}

		public static string TextOf(Form messageBox)
		{
			FieldInfo text = messageBox.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
			return text != null ? (string)text.GetValue(messageBox) : messageBox.Text;
		}

		public static void Press(Control parent, string button)
		{
			All(parent).OfType<Button>().First(b => b.Text.Replace("&", string.Empty) == button && b.Visible).PerformClick();
		}

		public static IEnumerable<Control> All(Control parent)
		{
			return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
		}

		private void Tick()
		{
			foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.GetType().Name == "MessageBoxForm").ToList())
			{
				string said = TextOf(box);
				if (!Messages.Contains(said))
					Messages.Add(said);
			}
			if (DateTime.UtcNow > m_Deadline)
			{
				Failure = Failure ?? "Stuck before step " + m_Next + "; the message boxes said: " + string.Join(" / ", Messages)
					+ "; " + State() + "; open: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + (f.Visible ? "" : " (hidden)")));
				foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal || f.GetType().Name == "MessageBoxForm").Reverse().ToList())
					form.BeginInvoke(form.GetType().Name == "MessageBoxForm" || form.GetType().Name == "DialogForm" ? new Action(form.Close) : form.Dispose);
				return;
			}
			foreach (KeyValuePair<string, string> always in m_Always)
			{
				Form box = MessageBoxSaying(always.Key);
				if (box != null)
					box.BeginInvoke(new Action(() => Press(box, always.Value)));
			}
			if (Done || !m_Steps[m_Next].Key())
				return;
			Action action = m_Steps[m_Next++].Value;
			Application.OpenForms[0].BeginInvoke(action);
		}

		public void Dispose()
		{
			m_Timer.Stop();
			m_Timer.Dispose();
		}
	}
}
