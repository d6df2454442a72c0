/*
 * Edits a ModelGenerator's output folder, database product and force flag, and runs the generator
 * when Generate is clicked. The constructor copies the generator's values into the controls once.
 * Each click copies them back into the generator and calls Execute synchronously inside the click
 * handler. While Execute runs, the generator's GenerationStepDone events move the progress bar.
 * Afterwards the outcome label shows either "Done: " with the generator's resulting OutputDir or
 * the message of whatever exception Execute threw.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DBDPlugin_ModelGenerator
{
	/// <summary>
	/// The main window: the generator's settings, a Generate button, the progress and the outcome.
	/// </summary>
	public class ModelGeneratorForm : Form
	{
		private ModelGenerator modelGenerator;

		internal TextBox outputDir = new TextBox ();
		internal ComboBox databaseProduct = new ComboBox ();
		internal CheckBox force = new CheckBox ();
		internal Button generate = new Button ();
		internal ProgressBar progress = new ProgressBar ();
		internal Label outcome = new Label ();

		public ModelGeneratorForm (ModelGenerator modelGenerator)
		{
			this.modelGenerator = modelGenerator;

			this.Text = "Model Generator";
			this.ClientSize = new Size (420, 170);

			// The rows sit 30 pixels apart, and the checkbox and the button row below them
			// continue that spacing.
			this.AddRow ("Output folder", this.outputDir, 10);
			this.AddRow ("Database", this.databaseProduct, 40);

			this.force.Text = "Force (rewrite entities and model)";
			this.force.SetBounds (110, 70, 300, 22);
			this.generate.Text = "Generate";
			this.generate.SetBounds (10, 100, 90, 25);
			this.progress.SetBounds (110, 100, 300, 25);
			this.outcome.Location = new Point (10, 135);
			// The outcome label grows with a message of several lines, and the window with it.
			this.outcome.AutoSize = true;
			this.AutoSize = true;
			this.Controls.AddRange (new Control[] {this.force, this.generate, this.progress, this.outcome});

			this.outputDir.Text = modelGenerator.OutputDir;
			this.databaseProduct.DropDownStyle = ComboBoxStyle.DropDownList;
			// The drop-down list only allows picking one of the products the generator offers.
			this.databaseProduct.Items.AddRange (modelGenerator.AvailableDatabaseProducts);
			this.databaseProduct.SelectedItem = modelGenerator.DatabaseProduct;
			this.force.Checked = modelGenerator.Force;

			this.generate.Click += new EventHandler (this.Generate);
			// Progress arrives through this event while Execute is still running inside Generate.
			this.modelGenerator.GenerationStepDone += new ModelGenerationEventHandler (this.GenerationStepDone);
		}

		private void AddRow (string caption, Control control, int top)
		{
			Label label = new Label ();
			label.Text = caption;
			// The label is moved down 3 pixels so its text lines up with the 22-pixel-high control
			// beside it, which starts 100 pixels to the right.
			label.SetBounds (10, top + 3, 100, 20);
			control.SetBounds (110, top, 300, 22);
			this.Controls.Add (label);
			this.Controls.Add (control);
		}

		private void Generate (object sender, EventArgs e)
		{
			// Execute replaces OutputDir with "<OutputDir>/<model>", so the window's values are
			// handed on before each run.
			this.modelGenerator.OutputDir = this.outputDir.Text;
			this.modelGenerator.DatabaseProduct = (string) this.databaseProduct.SelectedItem;
			this.modelGenerator.Force = this.force.Checked;
			// The outcome is cleared first so that a message from an earlier run does not stay on
			// screen during this one.
			this.outcome.Text = String.Empty;

			try
			{
				this.modelGenerator.Execute ();
				this.outcome.Text = "Done: " + this.modelGenerator.OutputDir;
			}
			catch (Exception ex)
			{
				this.outcome.Text = ex.Message;
			}
		}

		private void GenerationStepDone (object sender, ModelGenerationEventArgs e)
		{
			// Maximum is set before Value because a ProgressBar throws when Value falls outside
			// Minimum..Maximum. With the default Maximum of 100, a count of 150 would fail if
			// Value were set first.
			this.progress.Maximum = e.total;
			this.progress.Value = e.count;
		}
	}
}
