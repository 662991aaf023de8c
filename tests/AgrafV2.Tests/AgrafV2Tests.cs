/*
 * Tests drive the static MainClass the way a batch script would: either single "::" lines go
 * through ParseLine after WindowInit, or a whole script goes through Main. The tests then check
 * the WinForms controls and the shared values dictionary. Show, Control, Printed and RunMain are
 * the helpers, and Dispose closes the window after every test. Because window, values and
 * KeepAliveMode are statics shared by all tests, each helper resets them before building a new
 * window. Several tests use WinForms timers to act once a blocking message loop is running.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AgrafV2;
using Xunit;

// MainClass keeps its window and values in static fields, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AgrafV2.Tests
{
	/// <summary>
	/// xUnit makes a new instance for each test and calls Dispose after it, so every test starts
	/// without the previous window.
	/// </summary>
	public class AgrafV2Tests : IDisposable
	{
		// Closes each test's window and lets its last events run before the next test.
		public void Dispose()
		{
			MainClass.window.Dispose();
			Application.DoEvents();
		}

		// Builds and shows the window from the given "::" lines, as Main does.
		static void Show(params string[] lines)
		{
			// Clears state left by an earlier test, such as a RunMain call given "/keepalive", so
			// this window's changes are not printed.
			MainClass.KeepAliveMode = false;
			MainClass.values.Clear();
			MainClass.WindowInit();
			foreach (string line in lines)
			{
				MainClass.ParseLine(line);
			}
			MainClass.window.Show();
			Application.DoEvents();
		}

		/// <summary>
		/// Returns the index-th control of type T in the order of the window's Controls collection.
		/// ElementAt throws if there are fewer than index + 1.
		/// </summary>
		static T Control<T>(int index = 0) where T : Control
		{
			return MainClass.window.Controls.OfType<T>().ElementAt(index);
		}

		/// <summary>
		/// Swaps Console.Out for a StringWriter while the action runs, and the finally block
		/// restores it even if the action throws. CRLF becomes LF so expected strings can use "\n".
		/// </summary>
		static string Printed(Action action)
		{
			TextWriter stdout = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				action();
			}
			finally
			{
				Console.SetOut(stdout);
			}
			return output.ToString().Replace("\r\n", "\n");
		}

		// Runs Main on a script holding the given block; onLoop runs once the message loop turns.
		static int RunMain(string block, Action onLoop, out string printed, params string[] extra)
		{
			MainClass.values.Clear();
			string script = Path.GetTempFileName();
			// The leading non-"::" lines make Main skip ordinary batch text before it reaches the
			// labelled block.
			File.WriteAllText(script, "@echo off\r\necho not a gui line\r\n" + block);
			// Main blocks in its message loop until the window closes. This WinForms timer ticks
			// only inside that loop, so onLoop runs after the window is up, and stopping first
			// makes it run once.
			Timer timer = new Timer { Interval = 200 };
			timer.Tick += (sender, e) => { timer.Stop(); onLoop(); };
			timer.Start();
			int exitCode = 0;
			// The arguments are the script path, the label "demo", and any extras such as
			// "/keepalive".
			printed = Printed(() => exitCode = MainClass.Main(new[] { script, "demo" }.Concat(extra).ToArray()));
			timer.Dispose();
			return exitCode;
		}

		[Fact]
		public void MainPrintsTheValuesOnceTheButtonEndsTheDialog()
		{
			string printed;
			// The label "demo" is expected to find "::Demo" despite the case difference. Clicking
			// the first button ends the dialog, and the values print in declaration order with the
			// clicked button as 1.
			int exitCode = RunMain("::Demo\r\n::window \"Demo\" 200 100\r\n::edit who \"me\" 10 10 100 20\r\n"
				+ "::button ok \"OK\" 10 40 80 25\r\n::button no \"No\" 100 40 80 25\r\n::#EndGui\r\n",
				() => Control<Button>().PerformClick(), out printed);

			Assert.Equal(0, exitCode);
			Assert.Equal("who:me\nok:1\nno:0\n", printed);
		}

		[Fact]
		public void MainRefusesBadStarts()
		{
			string script = Path.GetTempFileName();
			File.WriteAllText(script, "::Other\r\n::window \"x\" 100 100\r\n::#EndGui\r\n::Open\r\n::window \"x\" 100 100\r\n");
			int exitCode = 0;

			// With only one argument, Main reports bad arguments. The "OPEN" case names a block
			// whose label differs in case and that has no closing ::#EndGui, and it is expected to
			// fail like a missing label.
			Assert.Equal("Invalid arguments\n", Printed(() => exitCode = MainClass.Main(new[] { script })));
			Assert.Equal(1, exitCode);
			Assert.Equal("Invalid file\n", Printed(() => exitCode = MainClass.Main(new[] { script, "missing" })));
			Assert.Equal(1, exitCode);
			Assert.Equal("Invalid file\n", Printed(() => exitCode = MainClass.Main(new[] { script, "OPEN" })));
			Assert.Equal(1, exitCode);
		}

		[Fact]
		public void KeepAlivePrintsEachChangeAtOnceAndNothingAtTheEnd()
		{
			string printed;
			int exitCode = RunMain("::demo\r\n::window \"Demo\" 200 200\r\n::button ok \"OK\" 10 10 80 25\r\n"
				+ "::multiedit lines \"\" 10 40 100 60\r\n::#EndGui\r\n", () => {
					Control<Button>().PerformClick();
					Control<TextBox>().Text = "a\nb";
					MainClass.window.Close();
				}, out printed, "/keepalive");

			Assert.Equal(0, exitCode);
			// The empty multiedit prints "lines[0] :" first. Setting "a\nb" then prints both lines
			// in the "name : value" form, and closing the window prints nothing more.
			Assert.Equal("ok:1\nlines[0] :\nlines[0] : a\nlines[1] : b\n", printed);
		}

		[Fact]
		public void WindowTakesTitleSizeAndPosition()
		{
			Show("::window \"Placed\" 300 200 220 120");
			Assert.Equal("Placed", MainClass.window.Text);
			Assert.Equal(new Rectangle(300, 200, 220, 120), MainClass.window.Bounds);

			// Closes the first window by hand so the second Show starts fresh; xUnit calls Dispose
			// again at the end.
			Dispose();
			Show("::window \"Sized\" 240 130");
			Assert.Equal("Sized", MainClass.window.Text);
			Assert.Equal(new Size(240, 130), MainClass.window.Size);
		}

		[Fact]
		public void TextShowsALabel()
		{
			Show("::text \"Hello there\" 5 6 100 20");
			Label label = Control<Label>();
			Assert.Equal("Hello there", label.Text);
			Assert.Equal(new Rectangle(5, 6, 100, 20), label.Bounds);
		}

		[Fact]
		public void EditReportsItsTextAndPasswordMasksIt()
		{
			// A trailing "password" token masks the box; the box without it stays plain.
			Show("::edit user \"me\" 10 10 100 20", "::edit pass \"\" 10 40 100 20 password");
			Assert.Equal("me", MainClass.values["user"]);
			Assert.False(Control<TextBox>(0).UseSystemPasswordChar);
			Assert.True(Control<TextBox>(1).UseSystemPasswordChar);

			Control<TextBox>(1).Text = "secret";
			Assert.Equal("secret", MainClass.values["pass"]);
			// A change is expected in both the values dictionary and the process environment.
			Assert.Equal("secret", Environment.GetEnvironmentVariable("pass"));
		}

		[Fact]
		public void MultiEditReportsCleanLinesAndLeavesOtherControls()
		{
			Show("::edit notes \"keep\" 10 10 100 20", "::multiedit note \"first line\" 10 40 100 60");
			Assert.Equal("first line", MainClass.values["note[0]"]);

			TextBox box = Control<TextBox>(1);
			box.Text = "a\r\nb\r\nc";
			// Going from three lines to two must remove note[2] from values and empty its
			// variable, while "notes", which shares the prefix, keeps its value.
			box.Text = "x\r\ny";
			Assert.Equal("x", MainClass.values["note[0]"]);
			Assert.Equal("y", MainClass.values["note[1]"]);
			Assert.False(MainClass.values.ContainsKey("note[2]"));
			Assert.Equal("", Environment.GetEnvironmentVariable("note[2]") ?? "");
			Assert.Equal("keep", MainClass.values["notes"]);
		}

		[Fact]
		public void CheckBoxReportsOneOrZero()
		{
			Show("::checkbox agree \"Agree\" false 10 10 100 20");
			Assert.Equal("0", MainClass.values["agree"]);
			Control<CheckBox>().Checked = true;
			Assert.Equal("1", MainClass.values["agree"]);
		}

		[Fact]
		public void RadioClickChecksItAndUnchecksOnlyItsGroup()
		{
			// Radio lines carry name, text, initial state and group before the bounds. Clicking
			// blue should clear only red, which is in the same "colour" group.
			Show("::radio red \"Red\" true colour 10 10 80 20", "::radio blue \"Blue\" false colour 100 10 80 20",
				"::radio big \"Big\" true size 10 40 80 20");
			Assert.Equal("1", MainClass.values["red"]);

			Control<RadioButton2>(1).PerformClick();
			Assert.Equal("0", MainClass.values["red"]);
			Assert.Equal("1", MainClass.values["blue"]);
			Assert.Equal("1", MainClass.values["big"]);
			Assert.True(Control<RadioButton2>(2).Checked);
		}

		[Fact]
		public void SliderReportsItsValue()
		{
			Show("::slider vol 5 0 10 1 10 10 200 30");
			Assert.Equal("5", MainClass.values["vol"]);

			TrackBar slider = Control<TrackBar>();
			slider.Value = 7;
			// Setting Value from code does not raise Scroll, so the protected OnScroll is invoked
			// to run the handler as a user drag would.
			typeof(TrackBar).GetMethod("OnScroll", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(slider, new object[] { EventArgs.Empty });
			Assert.Equal("7", MainClass.values["vol"]);
		}

		[Fact]
		public void IconLineSetsTheWindowIcon()
		{
			string file = Path.GetTempFileName();
			using (FileStream stream = File.Create(file))
			{
				SystemIcons.Warning.Save(stream);
			}
			Show("::icon \"" + file + "\"");
			Assert.Equal(SystemIcons.Warning.Size, MainClass.window.Icon.Size);
		}

		[Fact]
		public void FileChooserOpensInItsDirectoryAndReportsThePath()
		{
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			string file = Path.Combine(dir, "pick.txt");
			File.WriteAllText(file, "x");
			Show("::file f \"pick\" open \"" + dir + "\" \"Choose one\" 10 10 200 25");

			string title = null, lookIn = null;
			// PerformClick opens a modal dialog and blocks, so this timer works inside the
			// dialog's loop. It reads the title and the top look-in box, types the file path, and
			// accepts.
			Timer timer = new Timer { Interval = 300 };
			timer.Tick += (sender, e) => {
				timer.Stop();
				Form dialog = Application.OpenForms.Cast<Form>().Last();
				title = dialog.Text;
				lookIn = dialog.Controls.OfType<ComboBox>().Single(box => box.DropDownStyle == ComboBoxStyle.DropDownList && box.Top < 20).Text;
				dialog.Controls.OfType<ComboBox>().Single(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
				((Button)dialog.AcceptButton).PerformClick();
			};
			timer.Start();
			Control<Button>().PerformClick();
			timer.Dispose();

			Assert.Equal("Choose one", title);
			Assert.Equal(Path.GetFileName(dir), lookIn);
			Assert.Equal(file, Control<TextBox>().Text);
			Assert.Equal(file, MainClass.values["f"]);
		}

		[Fact]
		public void LineVariablesAreReplaced()
		{
			Environment.SetEnvironmentVariable("LONGNAME", "x");
			Environment.SetEnvironmentVariable("B", "yz");
			// Expected trace: "%LONGNAME%%B% %B%" gives "x" + "yz" + " " + "yz" = "xyz yz". Later
			// lines see %first% as that value, an unset name stays literal, and ^%B% stays as
			// written, caret included.
			Show("::edit first \"%LONGNAME%%B% %B%\" 10 10 100 20", "::text \"%first% %UNSET_VAR% ^%B%\" 10 40 200 20");
			Assert.Equal("xyz yz", MainClass.values["first"]);
			Assert.Equal("xyz yz %UNSET_VAR% ^%B%", Control<Label>().Text);
		}

		[Fact]
		public void ReadArgsSplitsLikeTheScriptExpects()
		{
			// Expected splitting: runs of spaces separate words, quotes group words, "" yields an
			// empty word, \" yields a quote, \\ yields one backslash, a lone \ before a letter
			// stays, and a doubled quote inside quotes yields one quote.
			Assert.Equal(new[] { "edit", "a b", "", "c\"d", "e\\f", "g\\h", "say \"hi\"" },
				MainClass.ReadArgs("edit  \"a b\" \"\" c\\\"d e\\\\f g\\h \"say \"\"hi\"\"\""));
		}
	}
}
