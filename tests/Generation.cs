using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DBDPlugin_ModelGenerator;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace DBDPlugin_ModelGenerator.Tests
{
	/// <summary>
	/// Runs generation as a user does: the main window on a generator of the model file, Generate
	/// pressed.
	/// </summary>
	internal static class Generation
	{
		internal static readonly string Shop = Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "shop.xml");

		internal static string NewFolder ()
		{
			string folder = Path.Combine (Path.GetTempPath (), "modelgenerator-" + Guid.NewGuid ().ToString ("N"));
			Directory.CreateDirectory (folder);
			return folder;
		}

		/// <summary>
		/// A copy of the example model with one piece of text replaced.
		/// </summary>
		internal static string ShopWith (string folder, string text, string replacement)
		{
			string model = Path.Combine (folder, "model.xml");
			File.WriteAllText (model, File.ReadAllText (Shop).Replace (text, replacement));
			return model;
		}

		internal static ModelGeneratorForm Form (string model, string outputDir, bool force)
		{
			ModelGenerator generator = new ModelGenerator ();
			typeof (ModelGenerator).GetField ("file", BindingFlags.NonPublic | BindingFlags.Instance).SetValue (generator, model);

			ModelGeneratorForm form = new ModelGeneratorForm (generator);
			form.Show ();
			form.outputDir.Text = outputDir;
			form.force.Checked = force;
			return form;
		}

		/// <summary>
		/// Generates into outputDir and returns what the window says.
		/// </summary>
		internal static string Generate (string model, string outputDir, bool force)
		{
			using (ModelGeneratorForm form = Form (model, outputDir, force))
			{
				form.generate.PerformClick ();
				return form.outcome.Text;
			}
		}
	}
}
