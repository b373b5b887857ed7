using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Tests
{
	/// <summary>
	/// Writes the reply file the USB stand-in (stubs/bykusbcom) answers from, and answers the
	/// driver's and the wizard's dialogs.
	/// </summary>
	internal static class Replies
	{
		public const string List = @"list 1\t""AM 3""\t2\t0\t1035400\t1.20\r\n2\t""LORVENEX-mac""\t5\t1\t2045001\t3.05";

		public static void Use(params string[] lines)
		{
			var path = Path.Combine(Path.GetTempPath(), "bykusbcom-tests.txt");
			File.WriteAllLines(path, lines);
			Environment.SetEnvironmentVariable("BYKUSBCOM_FILE", path);
		}

		/// <summary>
		/// Tab-separated values start, start + step, ... as the instrument sends them.
		/// </summary>
		public static string Values(int count, double start, double step)
		{
			return string.Join(@"\t", Enumerable.Range(0, count).Select(i => (start + i * step).ToString(System.Globalization.CultureInfo.InvariantCulture)));
		}

		/// <summary>
		/// Runs action while a timer answers every message box that opens with result; returns
		/// the captions of the boxes answered.
		/// </summary>
		public static string[] AnswerDialogs(DialogResult result, Action action)
		{
			var captions = new System.Collections.Generic.List<string>();
			using (var timer = new Timer { Interval = 100 })
			{
				timer.Tick += (s, e) =>
				{
					foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
					{
						captions.Add(form.Text);
						form.DialogResult = result;
					}
				};
				timer.Start();
				action();
			}
			return captions.ToArray();
		}
	}
}
