/*
 * Shows a Windows Forms dialog described by a script file and reports what the user enters. Main
 * takes the "::" lines of the file named by the first argument, from the line naming the function
 * in the second argument through "::#EndGui". ParseLine expands %name% environment references in
 * each line, splits it with ReadArgs, and turns it into a window setting or a control. Event
 * handlers share the static window, values and KeepAliveMode: in keep-alive mode each change
 * prints at once as name:value, otherwise values and process environment variables are updated and
 * printed after the message loop ends. WindowInit must run before any ParseLine call.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Text;
using System.Drawing;

namespace AgrafV2
{
	public static class MainClass
	{
		public static MainWindow window;

		public static bool KeepAliveMode = true;

		/// <summary>
		/// Filled only when KeepAliveMode is off and printed by Main after the loop ends; multiedit
		/// controls add one key per line, as name[i].
		/// </summary>
		public static Dictionary<string, string> values = new Dictionary<string, string>();

		public static Dictionary<string, string> radioGroups = new Dictionary<string, string>();


		[STAThread]
		public static int Main (string[] args)
		{
			//GuiFile <function name> [/keepalive]
			if (args.Length < 2)
			{
				// At least the script path and the function name are needed; /keepalive may appear
				// anywhere among the arguments.
				Console.WriteLine ("Invalid arguments");
				return 1;
			}
			
			WindowInit();

			KeepAliveMode = args.Contains("/keepalive");

			// Only lines starting with "::" after leading whitespace are kept, so the indexes
			// below count these lines alone.
			string[] allFunctions = File.ReadAllLines(args[0]).Where((line) => line.TrimStart().StartsWith("::")).ToArray();

			// The function name matches case-insensitively, ignoring surrounding whitespace, and
			// the first match wins.
			int fnnameloc = Array.FindIndex(allFunctions, (e) => e.Trim().ToLower() == "::" + args[1].ToLower());

			if (fnnameloc != -1)
			{
				
				// The search starts at the name line itself, and "::#EndGui" must match case
				// exactly.
				int fnendloc = Array.FindIndex(  allFunctions, fnnameloc, (e) => e.Trim() == "::#EndGui"  );
				
				if (fnendloc != -1)
				{
					// The name line and the end line are parsed too; "#EndGui" matches no command,
					// and the name line acts only if the name spells one.
					for (int i = fnnameloc; i < fnendloc+1; i++)
					{
						ParseLine( allFunctions[i] );
					}
					
					
					window.Show();
					// Run has no main form, so it returns only on Application.Exit: when the
					// window closes, or, outside keep-alive mode, when a button is clicked.
					Application.Run();
					
					foreach (var entry in values)
					{
						Console.WriteLine("{0}:{1}", entry.Key, entry.Value);
					}
					
					return 0;
				}
			}

			Console.WriteLine("Invalid file");
			return 1;
		}

		public static void WindowInit()
		{
			window = new MainWindow();
			// Without this, closing the window would leave Application.Run waiting.
			window.FormClosed += (object sender, FormClosedEventArgs e) => {Application.Exit();};
			
		}

		public static void ParseLine (string line)
		{
			
			int percentage = -1;

			//look if there is an environment variable
			while ( (percentage = line.IndexOf('%', percentage + 1)) != -1 )
			{
				// A '^' before a percent sign makes it literal; the caret stays in the text.
				if (percentage - 1 >= 0 && line[percentage - 1] == '^') //if there is a ^ before a percentage
				{ continue; }
				
				int percentage2 = line.IndexOf('%', percentage+1); //find second percentage
				// A lone opening percent ends expansion for the rest of the line.
				if (percentage2 == -1) { break; }
				
				// The next pass meets this same percent, skips it as escaped, and moves on.
				if (line[percentage2 - 1] == '^')
				{ continue; }
				
				string env = line.Substring(percentage + 1, (percentage2 - percentage) - 1);
				if ( Environment.GetEnvironmentVariables().Contains(env) )
				{
					// With X set to hi, "a %X% b" becomes "a hi b": percentage is 2, percentage2
					// is 4 and is reset to 3, so the search resumes at index 4 and inserted text
					// is never expanded again. Expansion runs before ReadArgs, so a value with
					// spaces or quotes is split like typed text.
					line = line.Remove(percentage, (percentage2 - percentage) + 1).Insert(percentage, Environment.GetEnvironmentVariable(env));
					percentage2 = percentage + Environment.GetEnvironmentVariable(env).Length - 1;
				}
				// Resumes after the closing percent, or after the inserted value.
				percentage = percentage2;
				
				
			}
			
			
			// Drops the two leading colons every kept line carries.
			string lineNoCmd = line.TrimStart().Substring(2);

			var lineparts = ReadArgs(lineNoCmd).ToList();

			if (lineparts.Count == 0)
			{ return; }

			// Unknown commands are ignored. Commands without a part count check throw on short
			// lines, as do int.Parse and bool.Parse on malformed text.
			switch (lineparts[0].ToLower())
			{
				////////////////  general/window  /////////////////

			case "window":
				//title [x y] width height

				if (lineparts.Count != 6 && lineparts.Count != 4)
				{ return; }

				window.Name = lineparts[1];
				window.Text = lineparts[1];

				if (lineparts.Count == 4)
				{
					// Equal minimum and maximum sizes stop the user resizing the window.
					window.MaximumSize = window.MinimumSize = new Size(int.Parse(lineparts[2]), int.Parse(lineparts[3]));
					window.SetBounds (window.Bounds.X, window.Bounds.Y, int.Parse(lineparts[2]), int.Parse(lineparts[3]));

				} else
				{
					window.MaximumSize = window.MinimumSize = new Size(int.Parse(lineparts[4]), int.Parse(lineparts[5]));
					// Manual start position makes the given x and y take effect when the form is
					// shown.
					window.StartPosition = FormStartPosition.Manual;
					window.SetBounds (int.Parse(lineparts[2]), int.Parse(lineparts[3]), int.Parse(lineparts[4]), int.Parse(lineparts[5]));
				}


				break;

				////////////////////////  widgets  /////////////////////////

			case "button":

				// Parts after the command: name, text, x, y, width, height, then an optional
				// FlatStyle name parsed case-sensitively.
				if (lineparts.Count < 7)
				{ return; }

				Button btn = new Button();
				if (!KeepAliveMode)
				{
					// Every button starts at "0", so after exit the clicked button is the one
					// holding "1".
					values[lineparts[1]] = "0";
					Environment.SetEnvironmentVariable(lineparts[1], "0");
				}
				
				if (lineparts.Count > 7)
				{
					btn.FlatStyle = (FlatStyle)Enum.Parse(typeof(FlatStyle), lineparts[7]);
				}

				btn.Click += (object o,EventArgs args) => {
					if (KeepAliveMode)
					{ Console.WriteLine ("{0}:{1}", lineparts[1], "1"); }
					else {
						Environment.SetEnvironmentVariable (lineparts [1], "1");
						values [lineparts [1]] = "1";
						// Ending the loop makes Main print values, so a click here submits the
						// dialog.
						Application.Exit();
					}
				};
				btn.Text = lineparts[2];

				btn.SetBounds (int.Parse (lineparts [3]), int.Parse (lineparts [4]), int.Parse (lineparts [5]), int.Parse (lineparts [6]));

				window.Controls.Add (btn);




				break;

			case "edit":

				// Needs name, text and four bounds; an optional following part equal to "password"
				// masks input.
				if (lineparts.Count <= 6)
				{ return; }

				TextBox editTextbox = new TextBox();
				editTextbox.Text = lineparts[2];
				if (lineparts.Count > 7)
				{
					if (lineparts[7] == "password")
					{
						editTextbox.UseSystemPasswordChar = true;
						editTextbox.PasswordChar = '●';
					}
				}
				if (!KeepAliveMode) 
				{
					values[lineparts [1]] = lineparts [2];
					Environment.SetEnvironmentVariable (lineparts [1], lineparts [2]);
				}
				
				editTextbox.TextChanged += (object sender, EventArgs e) => {
					if (KeepAliveMode) 
					{
						Console.WriteLine ("{0}:{1}", lineparts [1], editTextbox.Text);
					} else
					{
						values [lineparts [1]] = editTextbox.Text;
						Environment.SetEnvironmentVariable (lineparts [1], editTextbox.Text);
					}
				};

				editTextbox.SetBounds (int.Parse (lineparts [3]), int.Parse (lineparts [4]), int.Parse (lineparts [5]), int.Parse (lineparts [6]));

				window.Controls.Add (editTextbox);

				break;

			case "multiedit":

				if (lineparts.Count != 7)
				{ return; }

				if (!KeepAliveMode) 
				{
					// Only name[0] is seeded, holding the whole initial text even if it spans
					// lines.
					values[string.Format("{0}[{1}]", lineparts [1], 0)] = lineparts [2];
					Environment.SetEnvironmentVariable ( string.Format("{0}[{1}]", lineparts [1], 0), lineparts [2]);
				}

				TextBox multieditTextbox = new TextBox ();
				multieditTextbox.Multiline = true;
				multieditTextbox.Text = lineparts [2];
				multieditTextbox.AcceptsTab = true;
				// Starts empty, not at the initial text, so the first keep-alive change blanks
				// only name[0].
				string oldtext = string.Empty;
				
				
				multieditTextbox.TextChanged += (object sender, EventArgs e) => {
					string newText = multieditTextbox.Text;
					if (!KeepAliveMode)
					{
						// Clears this control's own name[i] variables and values, so lines that no
						// longer exist do not linger.
						var envVars = Environment.GetEnvironmentVariables().Keys.Cast<string>().ToList();
						foreach (string env in envVars.Where((name) => name.StartsWith(lineparts[1] + "[")))
						{
							Environment.SetEnvironmentVariable(env, string.Empty);
						}
						var oldvals = values.Where((entry) => entry.Key.StartsWith(lineparts[1] + "[")).ToList();
						foreach (var oldval in oldvals)
						{
							values.Remove(oldval.Key);
						}
					} else
					{
						// Every previous index is printed empty before the current lines, using "
						// : " rather than the plain colon used elsewhere.
						string[] oldlines = oldtext.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
						for (int i = 0; i < oldlines.Length; i++)
						{
							Console.WriteLine ("{0}[{1}] :", lineparts [1], i);
						}
					}
					// "a\r\nb" gives name[0]=a and name[1]=b; a trailing newline adds an empty
					// last line.
					string[] lines = newText.Split (new[] { "\r\n", "\n" }, StringSplitOptions.None);
					for (int i = 0; i < lines.Length; i++)
					{
						if (KeepAliveMode)
						{
							Console.WriteLine ("{0}[{2}] : {1}", lineparts [1], lines [i], i);
						} else
						{
							values [string.Format ("{0}[{1}]", lineparts [1], i)] = lines [i];
							Environment.SetEnvironmentVariable (string.Format ("{0}[{1}]", lineparts [1], i), lines [i]);
						}
					}
					oldtext = newText;
				};
				multieditTextbox.SetBounds (int.Parse (lineparts [3]), int.Parse (lineparts [4]), int.Parse (lineparts [5]), int.Parse (lineparts [6]));
				
				window.Controls.Add (multieditTextbox);
				
				break;

			case "text":

				// A label has no variable name, so it reports nothing.
				if (lineparts.Count != 6)
				{ return; }

				Label label = new Label();
				label.Text = lineparts[1];
				label.SetBounds (int.Parse (lineparts [2]), int.Parse (lineparts [3]), int.Parse (lineparts [4]), int.Parse (lineparts [5]));

				window.Controls.Add (label);
				break;

			case "radio":

				//name text ischecked groupname x y w h

				RadioButton2 radio = new RadioButton2();
				radio.Text = lineparts[2];
				radio.GroupName = lineparts[4];
				// bool.Parse accepts only true or false in any case. Nothing here clears other
				// radios, so several in one group may start checked.
				radio.Checked = bool.Parse(lineparts[3]);
				if (!KeepAliveMode) 
				{
					bool isChecked =  radio.Checked;
					values[lineparts [1]] = isChecked ? "1" : "0";
					Environment.SetEnvironmentVariable (lineparts [1], isChecked ? "1" : "0");
				}
				
				// Clicking an already checked radio reports 0 then 1, because RadioButton2
				// unchecks it before checking it again.
				radio.CheckedChanged += (object sender, EventArgs e) => {
					bool isChecked = radio.Checked;
					if (KeepAliveMode)
					{
						Console.WriteLine ("{0}:{1}", lineparts [1], isChecked ? "1" : "0");
					} else
					{
						values [lineparts [1]] = isChecked ? "1" : "0";
						Environment.SetEnvironmentVariable (lineparts [1], isChecked ? "1" : "0");
					}
				};
				radio.SetBounds (int.Parse (lineparts [5]), int.Parse (lineparts [6]), int.Parse (lineparts [7]), int.Parse (lineparts [8]));

				window.Controls.Add (radio);
				break;

			case "checkbox":
				CheckBox check = new CheckBox();
				// Parts: name, text, ischecked, x, y, width, height.
				check.Checked = bool.Parse(lineparts[3]);
				check.Text = lineparts[2];
				if (!KeepAliveMode) 
				{
					bool isChecked = check.Checked;
					values[lineparts [1]] = isChecked ? "1" : "0";
					Environment.SetEnvironmentVariable (lineparts [1], isChecked ? "1" : "0");
				}
				check.CheckedChanged += (object sender, EventArgs e) => {
					bool isChecked = check.Checked;
					if (KeepAliveMode)
					{
						Console.WriteLine ("{0}:{1}", lineparts [1], isChecked ? "1" : "0");
					} else
					{
						values [lineparts [1]] = isChecked ? "1" : "0";
						Environment.SetEnvironmentVariable (lineparts [1], isChecked ? "1" : "0");
					}
				};
				check.SetBounds (int.Parse (lineparts [4]), int.Parse (lineparts [5]), int.Parse (lineparts [6]), int.Parse (lineparts [7]));

				window.Controls.Add (check);

				break;

			case "slider":
				TrackBar slider = new TrackBar();
				// Parts: name, value, min, max, step, x, y, width, height. The range is set before
				// Value so the start value is checked against these limits.
				slider.Minimum = int.Parse(lineparts[3]);
				slider.Maximum = int.Parse(lineparts[4]);
				slider.Value = int.Parse(lineparts[2]);
				slider.LargeChange = slider.SmallChange = int.Parse(lineparts[5]);
				if (!KeepAliveMode)
				{
					values[lineparts [1]] = slider.Value.ToString();
					Environment.SetEnvironmentVariable (lineparts [1], slider.Value.ToString());
				}
				// Scroll fires only on user moves, not on the Value set above, which is why the
				// start value is stored separately.
				slider.Scroll += (object sender, EventArgs e) => {
					if (KeepAliveMode)
					{
						Console.WriteLine ("{0}:{1}", lineparts [1], slider.Value);
					} else
					{
						values [lineparts [1]] = slider.Value.ToString();
						Environment.SetEnvironmentVariable (lineparts [1], slider.Value.ToString());
					}
				};
				slider.SetBounds (int.Parse (lineparts [6]), int.Parse (lineparts [7]), int.Parse (lineparts [8]), int.Parse (lineparts [9]));

				window.Controls.Add (slider);
				
				break;

			case "icon":

				window.Icon = new Icon (lineparts [1]);

				break;

			case "file":
				
				//id name open/save initialdir title x y w h

				FileDialog fchooser;

				// Parts: name, button text, open or save, initial folder, title, x, y, width,
				// height; any other mode adds nothing.
				if (lineparts[3].ToLower() == "open")
				{ fchooser = new OpenFileDialog(); } else
					if (lineparts[3].ToLower() == "save")
				{ fchooser = new SaveFileDialog(); } else 
				{ return; }

				Button FileButton = new Button();
				TextBox FileTextBox = new TextBox();
				FileButton.Text = lineparts[2];
				
				FileButton.Click += (object sender, EventArgs e) => {
					
					// The dialog result is not read; the chosen path arrives through FileOk.
					fchooser.ShowDialog();

				};
				
				FileButton.Text = "...";
				FileButton.TextAlign = ContentAlignment.MiddleRight;
				fchooser.Title = lineparts[5];

				// Typed paths are reported as well; nothing is stored before the first change.
				FileTextBox.TextChanged += (object sender, EventArgs e) => {
					if (KeepAliveMode)
					{
						Console.WriteLine ("{0}:{1}", lineparts [1], FileTextBox.Text);
					} else
					{
						values [lineparts [1]] = FileTextBox.Text;
						Environment.SetEnvironmentVariable (lineparts [1], FileTextBox.Text);
					}
				};
				fchooser.InitialDirectory = lineparts[4];
				fchooser.FileOk += (object sender, System.ComponentModel.CancelEventArgs e) => {
					string[] files = fchooser.FileNames;
					
					// Joins the chosen paths with ;.
					
					FileTextBox.Text = string.Join(";", files);
					
				};
				
				// The text box is 25 pixels narrower and added first, so it sits above the
				// full-width button in z-order, leaving the button's right 25 pixels showing the
				// right-aligned "...".
				FileTextBox.SetBounds(int.Parse(lineparts[6]), int.Parse(lineparts[7]), int.Parse(lineparts[8])-25, int.Parse(lineparts[9]));
				window.Controls.Add(FileTextBox);
				
				FileButton.SetBounds(int.Parse(lineparts[6]), int.Parse(lineparts[7]), int.Parse(lineparts[8]), int.Parse(lineparts[9])-10);
				window.Controls.Add(FileButton);



				break;
			}
		}

		/// <summary>
		/// Splits at unquoted whitespace; double quotes group text and may yield an empty part. \\
		/// gives a backslash and \" a quote, a backslash before any other character is kept, and a
		/// trailing one is dropped. Example: "a""b" c gives a"b and c, because a quote reopening
		/// right after a closing quote is kept.
		/// </summary>
		public static string[] ReadArgs (string argsString)
		{
			List<string> lineParts = new List<string>();
			StringBuilder currentPart = new StringBuilder();

			bool escape = false;
			bool inQuotes = false;
			// Lets an empty quoted string count as a part though nothing was appended.
			bool partStarted = false;

			char lastChar = '\0';

			for (int i = 0; i < argsString.Length; i++)
			{
				char c = argsString[i];

				if (c == '\\' && !escape)
				{
					escape = true;
					lastChar = c;
					continue;
				}

				if (c == '\\' && escape)
				{
					currentPart.Append(c);
					escape = false;
					lastChar = c;
					continue;
				}

				if (c == '"' && !escape)
				{
					inQuotes = !inQuotes;
					partStarted = true;

					if (inQuotes && lastChar == '"')
					{
						currentPart.Append(c);
					}

					lastChar = c;
					continue;
				}

				if (c == '"' && escape)
				{
					currentPart.Append(c);
					escape = false;
					lastChar = c;
					continue;
				}

				if (char.IsWhiteSpace(c) && !inQuotes)
				{
					// A backslash cannot escape unquoted whitespace; it stays in the part and the
					// part still ends.
					if (escape)
					{
						currentPart.Append('\\');
						escape = false;
					}

					// Runs of spaces create no empty parts.
					if (currentPart.Length > 0 || partStarted)
					{
						lineParts.Add(currentPart.ToString());
					}

					currentPart.Clear();
					partStarted = false;
					lastChar = c;
					continue;
				}

				if (escape)
				{
					currentPart.Append('\\');
					escape = false;
				}

				currentPart.Append(c);
				lastChar = c;
			}

			if (currentPart.Length > 0 || partStarted)
			{
				lineParts.Add(currentPart.ToString());
			}

			return lineParts.ToArray();
		}
	}

	/// <summary>
	/// A plain form; all its controls come from ParseLine.
	/// </summary>
	public class MainWindow : Form
	{
		public MainWindow()
		{
		}
	}

	/// <summary>
	/// Groups by GroupName instead of by container: AutoCheck is off so the control never toggles
	/// itself, and the click handler keeps one checked per group.
	/// </summary>
	public class RadioButton2 : RadioButton
	{
		public RadioButton2()
		{
			this.Click += RadioButton2_Clicked;
			AutoCheck = false;
		}

		public string GroupName
		{
			get;
			set;
		}



		private void RadioButton2_Clicked(object sender, EventArgs e)
		{
			RadioButton2 rb = sender as RadioButton2;
			// Unchecks every same-group radio, the clicked one included, then checks the clicked
			// one; each change raises CheckedChanged. Only RadioButton2 controls placed directly
			// on MainClass.window are searched.
			foreach (RadioButton2 radio in MainClass.window.Controls.OfType<RadioButton2>())
			{
				if (rb.GroupName == radio.GroupName)
				{
					radio.Checked = false;
				}
			}
			rb.Checked = true;
		}
	}
}
