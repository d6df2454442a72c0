/*
 * Tests the window as a user meets it. One test starts the program's non-public Main on its own
 * STA thread and reads the settings the window opens with. The others click Generate on a window
 * built by Generation and check the progress bar, the outcome label and the folders left on disk.
 * Tests that do not open their own window through Main rely on Generation setting the generator's
 * model file directly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DBDPlugin_ModelGenerator;
using Xunit;

namespace DBDPlugin_ModelGenerator.Tests
{
	public class WindowTests
	{
		[Fact]
		public void StartOpensTheWindowWithTheConfiguredGenerator ()
		{
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
			// Main is not public, so it is found by reflection and invoked with the example
			// model's path as its only argument.
			MethodInfo main = typeof (ModelGenerator).GetMethod ("Main", BindingFlags.NonPublic | BindingFlags.Static);
			Exception failure = null;

			Thread thread = new Thread (delegate ()
			{
				try {main.Invoke (null, new object[] {new string[] {Generation.Shop}});}
				catch (Exception ex) {failure = ex;}
			});
			// Windows Forms windows need a single-threaded apartment, so the thread is set to STA
			// before it starts.
			thread.SetApartmentState (ApartmentState.STA);
			thread.Start ();

			// The loop polls every 50 ms for at most 200 rounds, which is 10 seconds. It stops
			// early once a window is open, or once the thread has ended because Main returned or
			// threw.
			for (int wait = 0; wait < 200 && Application.OpenForms.Count == 0 && thread.IsAlive; wait++)
				Thread.Sleep (50);

			// Checking failure first reports an exception from Main instead of an index error on
			// OpenForms.
			Assert.Null (failure);
			ModelGeneratorForm form = (ModelGeneratorForm) Application.OpenForms [0];
			string[] shown = null;

			// The window belongs to the other thread, so reading its controls and closing it run
			// there through Invoke.
			form.Invoke ((MethodInvoker) delegate
			{
				shown = new string[] {form.outputDir.Text, (string) form.databaseProduct.SelectedItem, form.force.Checked.ToString ()};
				form.Close ();
			});
			// Closing the window must let Main return within 10 seconds.
			Assert.True (thread.Join (10000));

			Assert.Equal (new string[] {"output", "MySQL", "False"}, shown);
		}

		[Fact]
		public void GenerateRunsToTheEndAndSaysSoTwiceIntoTheSameFolder ()
		{
			string folder = Generation.NewFolder ();

			using (ModelGeneratorForm form = Generation.Form (Generation.Shop, folder, false))
			{
				form.generate.PerformClick ();
				// After a full run, the last step event leaves the count equal to the total, which
				// is 8 for the shop model.
				Assert.Equal (8, form.progress.Maximum);
				Assert.Equal (8, form.progress.Value);
				Assert.Equal ("Done: " + Path.Combine (folder, "shop").Replace ('\\', '/'), form.outcome.Text.Replace ('\\', '/'));

				// A second run into the same folder must also succeed. Generate resets OutputDir
				// from the text box each time, so the model's subfolder is not appended twice.
				form.generate.PerformClick ();
				Assert.StartsWith ("Done", form.outcome.Text);
			}

			Assert.Equal (new string[] {Path.Combine (folder, "shop")}, Directory.GetDirectories (folder));
			Assert.False (Directory.Exists (Path.Combine (folder, "shop/shop")));
		}

		[Theory]
		[InlineData ("DatabaseType=\"MySQL\"", "DatabaseType=\"Oracle\"", "Unexpected dbtype: Oracle", false)]
		[InlineData ("</RELATIONS>", "<RELATION ID=\"3003\" RelationName=\"Buyer\" Kind=\"2\" SrcTable=\"1000\" DestTable=\"1100\" FKFields=\"ID=CUSTOMER_ID\\n\" /></RELATIONS>", "Colliding relation names", false)]
		[InlineData ("TypeName=\"FLOAT\"", "TypeName=\"GEOMETRY\"", "type GEOMETRY unsupported.", true)]
		public void ARefusedModelShowsTheReason (string text, string replacement, string message, bool writes)
		{
			string folder = Generation.NewFolder ();
			string model = Generation.ShopWith (folder, text, replacement);
			// The out folder does not exist beforehand, so its existence afterwards shows whether
			// the refused run had started writing.
			string output = Path.Combine (folder, "out");

			using (ModelGeneratorForm form = Generation.Form (model, output, false))
			{
				form.generate.PerformClick ();
				Assert.StartsWith (message, form.outcome.Text);

				// All of the message's lines fit in the label, and the label in the window.
				int lines = form.outcome.Text.TrimEnd ().Split ('\n').Length;
				// The auto-sized label must be tall enough for every line of the message, and the
				// auto-sized window must still contain it.
				Assert.True (form.outcome.Height >= lines * form.outcome.Font.Height, form.outcome.Height + " for " + lines + " lines");
				Assert.True (form.outcome.Bottom <= form.ClientSize.Height && form.outcome.Right <= form.ClientSize.Width);
			}

			Assert.Equal (writes, Directory.Exists (output));
		}
	}
}
