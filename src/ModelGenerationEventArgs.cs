using System;

namespace DBDPlugin_ModelGenerator
{
	internal delegate void ModelGenerationEventHandler (object sender, ModelGenerationEventArgs e);

	/// <summary>
	/// Progress of a generation: count steps done of total.
	/// </summary>
	internal class ModelGenerationEventArgs : EventArgs
	{
		public int count;
		public int total;

		public ModelGenerationEventArgs (int count, int total)
		{
			this.count = count;
			this.total = total;
		}
	}
}
